using DuplicateDetection.Data.Operations;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request object for <see cref="GetTriggeringFieldsOperation"/>
    /// </summary>
    [DataContract]
    public class GetTriggeringFieldsRequest
    {
        /// <summary>
        /// the name of the entity to search fields for
        /// </summary>
        [DataMember]
        public string EntityName { get; set; }
    }
}
