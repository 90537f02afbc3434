using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks for the match alternatives (groups) of a run's rule.
	/// </summary>
	[DataContract]
	public class MatchAlternativesRequest
	{
		[DataMember(Name = "bulkOperationId")]
		public string BulkOperationId { get; set; }
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
	}

	/// <summary>
	/// The match alternatives of a rule with its bars.
	/// </summary>
	[DataContract]
	public class MatchAlternativesResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "alternatives")]
		public MatchAlternative[] Alternatives { get; set; }
		[DataMember(Name = "highBar")]
		public int HighBar { get; set; }
		[DataMember(Name = "reviewBar")]
		public int ReviewBar { get; set; }
	}

	/// <summary>
	/// One match group and what it compares.
	/// </summary>
	[DataContract]
	public class MatchAlternative
	{
		[DataMember(Name = "group")]
		public int Group { get; set; }
		[DataMember(Name = "description")]
		public string Description { get; set; }
	}
}
