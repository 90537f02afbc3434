using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the request object for GetListEnabledRulesForEntityOperation
    /// </summary>
    [DataContract]
    public class GetListEnabledRulesForEntityRequest
    {
        /// <summary>
        /// the logical name of entity to get the rules for
        /// </summary>
        [DataMember]
        public string EntityLogicalName { get; set; }
    }
}
