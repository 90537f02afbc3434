using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks for one page of the duplicate sets of a run.
	/// </summary>
	[DataContract]
	public class DuplicateResultSetsRequest
	{
		[DataMember(Name = "bulkOperationId")]
		public string BulkOperationId { get; set; }
		[DataMember(Name = "filter")]
		public string Filter { get; set; }
		[DataMember(Name = "search")]
		public string Search { get; set; }
		[DataMember(Name = "page")]
		public int Page { get; set; }
		[DataMember(Name = "pageSize")]
		public int PageSize { get; set; }
	}

	/// <summary>
	/// One page of the duplicate sets of a run.
	/// </summary>
	[DataContract]
	public class DuplicateResultSetsResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "sets")]
		public DuplicateSet[] Sets { get; set; }
		[DataMember(Name = "total")]
		public int Total { get; set; }
		[DataMember(Name = "totalApproximate")]
		public bool TotalApproximate { get; set; }
		[DataMember(Name = "page")]
		public int Page { get; set; }
		[DataMember(Name = "pageSize")]
		public int PageSize { get; set; }
		[DataMember(Name = "hasMore")]
		public bool HasMore { get; set; }
		[DataMember(Name = "folded")]
		public bool Folded { get; set; }
		[DataMember(Name = "counts")]
		public DuplicateResultCounts Counts { get; set; }
		[DataMember(Name = "notes")]
		public string[] Notes { get; set; }
	}

	/// <summary>
	/// One duplicate set: the anchor record and its members.
	/// </summary>
	[DataContract]
	public class DuplicateSet
	{
		[DataMember(Name = "resultId")]
		public string ResultId { get; set; }
		[DataMember(Name = "recordId")]
		public string RecordId { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "active")]
		public bool Active { get; set; }
		[DataMember(Name = "outcome")]
		public string Outcome { get; set; }
		[DataMember(Name = "createdOn")]
		public string CreatedOn { get; set; }
		[DataMember(Name = "modifiedOn")]
		public string ModifiedOn { get; set; }
		[DataMember(Name = "matchScore")]
		public int? MatchScore { get; set; }
		[DataMember(Name = "truncated")]
		public bool Truncated { get; set; }
		[DataMember(Name = "members")]
		public DuplicateSetMember[] Members { get; set; }
	}

	/// <summary>
	/// One member of a duplicate set.
	/// </summary>
	[DataContract]
	public class DuplicateSetMember
	{
		[DataMember(Name = "recordId")]
		public string RecordId { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "active")]
		public bool Active { get; set; }
		[DataMember(Name = "merged")]
		public bool Merged { get; set; }
		[DataMember(Name = "failed")]
		public bool Failed { get; set; }
		[DataMember(Name = "resultId")]
		public string ResultId { get; set; }
		[DataMember(Name = "matchedOn")]
		public string MatchedOn { get; set; }
		[DataMember(Name = "matchScore")]
		public int? MatchScore { get; set; }
		/// <summary>
		/// The duplicate row the member was read from; used to attach its breakdown, not sent.
		/// </summary>
		public Guid RowId { get; set; }
		[DataMember(Name = "breakdown")]
		public MatchBreakdown Breakdown { get; set; }
	}
}
