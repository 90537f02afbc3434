/*
 * Holds four serializable on/off flags for skipping kinds of processing; the class only carries
 * them and applies none of them itself.
 */
namespace DuplicateDetection.Data.Models
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public class BypassExecutionSettings
	{

		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool BypassSync { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool BypassAsync { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool BypassFlows { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool LegacyOnPremise { get; set; }
	}
}
