using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Requests
{
    /// <summary>
    /// the reqeuest object for DataQualityRuleRecalcOperation
    /// </summary>
    [DataContract]
    public class DataQualityRuleRecalcRequest
    { 
        /// <summary>
        /// should the operation just recalculate the results, default - rules only
        /// </summary>
        [DataMember(Name = "recalculate")]
        public bool Recalculate { get; set; }
    }
}
