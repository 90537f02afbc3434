/*
 * Carries the result of a health check over duplicate detection rules. It reuses
 * DataQualityRuleHealthIssue for its issues and adds one DuplicateRuleSummary per rule, notes and
 * a list of orphan field ids.
 */
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// The problems found in the duplicate detection rules.
	/// </summary>
	[DataContract]
	public class DuplicateRuleHealthResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "checked")]
		public int Checked { get; set; }
		[DataMember(Name = "issues")]
		public DataQualityRuleHealthIssue[] Issues { get; set; }
		[DataMember(Name = "rules")]
		public DuplicateRuleSummary[] Rules { get; set; }
		[DataMember(Name = "notes")]
		public string[] Notes { get; set; }
		[DataMember(Name = "orphanFieldIds")]
		public string[] OrphanFieldIds { get; set; }
	}

	/// <summary>
	/// Facts about one duplicate detection rule.
	/// </summary>
	[DataContract]
	public class DuplicateRuleSummary
	{
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		/// <summary>
		/// FieldCount is a plain int, so a summary without it is sent as 0.
		/// </summary>
		[DataMember(Name = "fieldCount")]
		public int FieldCount { get; set; }
		[DataMember(Name = "lastRunOn")]
		public string LastRunOn { get; set; }
	}
}
