/*
 * Carries the result of a health check over data quality rules: an error text, the issues found
 * and how many rules were checked, serialised under the DataMember names.
 */
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// The problems found in the data quality rules.
	/// </summary>
	[DataContract]
	public class DataQualityRuleHealthResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		/// <summary>
		/// DataQualityRuleHealthIssue is also the issue type of DuplicateRuleHealthResponse, so
		/// changing it changes both replies.
		/// </summary>
		[DataMember(Name = "issues")]
		public DataQualityRuleHealthIssue[] Issues { get; set; }
		[DataMember(Name = "checked")]
		public int Checked { get; set; }
	}

	/// <summary>
	/// One problem found in a rule.
	/// </summary>
	[DataContract]
	public class DataQualityRuleHealthIssue
	{
		[DataMember(Name = "group")]
		public string Group { get; set; }
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "entity")]
		public string Entity { get; set; }
		[DataMember(Name = "field")]
		public string Field { get; set; }
		[DataMember(Name = "active")]
		public bool Active { get; set; }
		[DataMember(Name = "problem")]
		public string Problem { get; set; }
		[DataMember(Name = "detail")]
		public string Detail { get; set; }
	}
}
