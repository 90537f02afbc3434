using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// What the duplicate detection rules led to since a date.
	/// </summary>
	[DataContract]
	public class DuplicateRuleOutcomesResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "days")]
		public int Days { get; set; }
		[DataMember(Name = "since")]
		public DateTime Since { get; set; }
		[DataMember(Name = "dismissedWithoutARule")]
		public int DismissedWithoutARule { get; set; }
		[DataMember(Name = "rules")]
		public RuleOutcome[] Rules { get; set; }
	}

	/// <summary>
	/// What one rule led to: sets surfaced, merged and dismissed.
	/// </summary>
	[DataContract]
	public class RuleOutcome
	{
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "active")]
		public bool Active { get; set; }
		[DataMember(Name = "surfaced")]
		public int Surfaced { get; set; }
		[DataMember(Name = "merged")]
		public int Merged { get; set; }
		[DataMember(Name = "dismissed")]
		public int Dismissed { get; set; }
		[DataMember(Name = "countsAreFloors")]
		public bool CountsAreFloors { get; set; }
	}
}
