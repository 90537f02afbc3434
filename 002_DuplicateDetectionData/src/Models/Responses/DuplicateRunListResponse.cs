/*
 * Carries one request for a page of duplicate detection runs, with search text, filter, table and
 * page number. The reply holds the runs, a total, a HasMore flag, notes and table names, all
 * serialised under the DataMember names.
 */
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks for one page of duplicate detection runs.
	/// </summary>
	[DataContract]
	public class DuplicateRunListRequest
	{
		[DataMember(Name = "search")]
		public string Search { get; set; }
		[DataMember(Name = "filter")]
		public string Filter { get; set; }
		[DataMember(Name = "entity")]
		public string Entity { get; set; }
		/// <summary>
		/// The request has no page size, so the size is left to the code that answers it.
		/// </summary>
		[DataMember(Name = "page")]
		public int Page { get; set; }
	}

	/// <summary>
	/// One page of duplicate detection runs.
	/// </summary>
	[DataContract]
	public class DuplicateRunListResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "runs")]
		public DuplicateRunListItem[] Runs { get; set; }
		/// <summary>
		/// Total is separate from the Runs array and need not equal Runs.Length.
		/// </summary>
		[DataMember(Name = "total")]
		public int Total { get; set; }
		[DataMember(Name = "hasMore")]
		public bool HasMore { get; set; }
		[DataMember(Name = "notes")]
		public string[] Notes { get; set; }
		[DataMember(Name = "tables")]
		public string[] Tables { get; set; }
	}

	/// <summary>
	/// One duplicate detection run in the list.
	/// </summary>
	[DataContract]
	public class DuplicateRunListItem
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		[DataMember(Name = "ruleName")]
		public string RuleName { get; set; }
		[DataMember(Name = "entity")]
		public string Entity { get; set; }
		[DataMember(Name = "status")]
		public string Status { get; set; }
		[DataMember(Name = "createdOn")]
		public string CreatedOn { get; set; }
		[DataMember(Name = "createdBy")]
		public string CreatedBy { get; set; }
		/// <summary>
		/// The run counts are plain ints, so a count that was not filled is sent as 0. The Counted
		/// and Approximate flags travel beside them as separate booleans.
		/// </summary>
		[DataMember(Name = "duplicates")]
		public int Duplicates { get; set; }
		[DataMember(Name = "scanned")]
		public int Scanned { get; set; }
		[DataMember(Name = "open")]
		public int Open { get; set; }
		[DataMember(Name = "merged")]
		public int Merged { get; set; }
		[DataMember(Name = "failed")]
		public int Failed { get; set; }
		[DataMember(Name = "counted")]
		public bool Counted { get; set; }
		[DataMember(Name = "approximate")]
		public bool Approximate { get; set; }
	}
}
