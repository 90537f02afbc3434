/*
 * Bundles a rule configuration, its computed result and two flags into one data contract object so
 * they serialize together; SingleRecordDataQualityCheckAndUpdateOperationResponse.Results holds an
 * array of these.
 */
using DuplicateDetection.Data.Models.Configuration;

namespace DuplicateDetection.Data.Models
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public class DataQualityRuleConfigWithResult
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public DataQualityRuleConfig DataQualityRuleConfig { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public cow_dataqualityruleresult Result { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool DoNotUpdate { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool CanOpenRule { get; set; }
	}
}
