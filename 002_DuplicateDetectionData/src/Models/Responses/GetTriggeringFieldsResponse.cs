using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// holds a list of fields that can affect matching logic
    /// </summary>
    [DataContract]
    public class GetTriggeringFieldsResponse
    {
        /// <summary>
        /// all fields on the entity (including used in related & advanced)
        /// that can affect the matching logic
        /// </summary>
        [DataMember]
        public string[] Fields { get; set; }
    }
}
