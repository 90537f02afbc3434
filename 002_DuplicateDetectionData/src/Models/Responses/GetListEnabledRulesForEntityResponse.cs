using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
    /// <summary>
    /// the response from GetListEnabledRulesForEntityOperation
    /// </summary>
    [DataContract]
    public class GetListEnabledRulesForEntityResponse
    {
        /// <summary>
        /// the available rules
        /// </summary>
        [DataMember]
        public DuplicateDetectionRuleBase[] AvailableRules { get; set; }
    }
}
