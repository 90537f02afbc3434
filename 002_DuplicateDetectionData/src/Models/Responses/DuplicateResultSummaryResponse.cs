/*
 * Data contracts for reading the summary of one duplicate detection run. The request names the run
 * and may skip the counts. The response carries the run header with the latest merge job and the
 * counts nested inside it. Each DataMember Name fixes the JSON key, so a property can be renamed
 * freely, but changing a Name changes the wire format.
 */
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks for the header and counts of one duplicate detection run.
	/// </summary>
	[DataContract]
	public class DuplicateResultSummaryRequest
	{
		/// <summary>
		/// The run id is kept as a string on the wire, and nothing in this type checks that it
		/// holds a valid id.
		/// </summary>
		[DataMember(Name = "bulkOperationId")]
		public string BulkOperationId { get; set; }
		/// <summary>
		/// A bool member left out of the JSON stays false, so counts are included unless the caller
		/// sets this to true.
		/// </summary>
		[DataMember(Name = "skipCounts")]
		public bool SkipCounts { get; set; }
	}

	/// <summary>
	/// The header of a duplicate detection run: the run, its rule, the latest merge job, work-list notes and counts.
	/// </summary>
	[DataContract]
	public class DuplicateResultSummaryResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "entity")]
		public string Entity { get; set; }
		[DataMember(Name = "status")]
		public string Status { get; set; }
		[DataMember(Name = "reportUrl")]
		public string ReportUrl { get; set; }
		/// <summary>
		/// Dates here and in the merge job and counts travel as plain strings, so their format is
		/// whatever the writer puts in; nothing here parses or checks them.
		/// </summary>
		[DataMember(Name = "createdOn")]
		public string CreatedOn { get; set; }
		[DataMember(Name = "createdBy")]
		public string CreatedBy { get; set; }
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		[DataMember(Name = "ruleName")]
		public string RuleName { get; set; }
		[DataMember(Name = "autoMergeConfigured")]
		public bool AutoMergeConfigured { get; set; }
		[DataMember(Name = "backgroundAutoMergeConfigured")]
		public bool BackgroundAutoMergeConfigured { get; set; }
		[DataMember(Name = "highBar")]
		public int HighBar { get; set; }
		[DataMember(Name = "reviewBar")]
		public int ReviewBar { get; set; }
		[DataMember(Name = "mergeJob")]
		public DuplicateResultMergeJob MergeJob { get; set; }
		[DataMember(Name = "workListNotes")]
		public int WorkListNotes { get; set; }
		/// <summary>
		/// This is a long rather than an int, so a byte total above int's limit of about 2.1
		/// billion still fits.
		/// </summary>
		[DataMember(Name = "workListBytes")]
		public long WorkListBytes { get; set; }
		[DataMember(Name = "counts")]
		public DuplicateResultCounts Counts { get; set; }
		[DataMember(Name = "notes")]
		public string[] Notes { get; set; }
	}

	/// <summary>
	/// The latest merge job of a run.
	/// </summary>
	[DataContract]
	public class DuplicateResultMergeJob
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "status")]
		public string Status { get; set; }
		[DataMember(Name = "scheduledOn")]
		public string ScheduledOn { get; set; }
	}

	/// <summary>
	/// Counts of a run; -1 means unknown. Source says where they come from: folded, stored or none.
	/// </summary>
	[DataContract]
	public class DuplicateResultCounts
	{
		/// <summary>
		/// Each count is an int, so the -1 for unknown shares the field with real values; a
		/// consumer must test for it before summing or showing a count.
		/// </summary>
		[DataMember(Name = "sets")]
		public int Sets { get; set; }
		[DataMember(Name = "records")]
		public int Records { get; set; }
		[DataMember(Name = "merged")]
		public int Merged { get; set; }
		[DataMember(Name = "failed")]
		public int Failed { get; set; }
		[DataMember(Name = "open")]
		public int Open { get; set; }
		[DataMember(Name = "resultRows")]
		public int ResultRows { get; set; }
		[DataMember(Name = "folded")]
		public bool Folded { get; set; }
		[DataMember(Name = "scannedRecords")]
		public int ScannedRecords { get; set; }
		[DataMember(Name = "duplicatePairs")]
		public int DuplicatePairs { get; set; }
		[DataMember(Name = "source")]
		public string Source { get; set; }
		[DataMember(Name = "stale")]
		public bool Stale { get; set; }
		[DataMember(Name = "settledOn")]
		public string SettledOn { get; set; }
	}
}
