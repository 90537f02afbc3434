/*
 * Carries one request for a page of background jobs and the reply to it, serialised by
 * DataContract under the names given in each DataMember. The request picks a page, its size, an
 * optional rule and a type. The reply sends the jobs as BackgroundJobRow items, together with
 * per-table automatic groups, counts by state, engine facts and a HasMore flag. BackgroundJobRow
 * is also the job type in the details reply, so a change to it changes both messages.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks for one page of background jobs.
	/// </summary>
	[DataContract]
	public class BackgroundJobListRequest
	{
		[DataMember(Name = "mine")]
		public bool Mine { get; set; }
		/// <summary>
		/// Page and PageSize are plain ints with no bounds checked here; a request that omits them
		/// reads both as 0.
		/// </summary>
		[DataMember(Name = "page")]
		public int Page { get; set; }
		[DataMember(Name = "pageSize")]
		public int PageSize { get; set; }
		/// <summary>
		/// RuleId is a string rather than a Guid, so its form is whatever the caller sends, and it
		/// is null when the key is absent.
		/// </summary>
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		[DataMember(Name = "type")]
		public int Type { get; set; }
	}

	/// <summary>
	/// One page of background jobs, with counts and the state of the engine.
	/// </summary>
	[DataContract]
	public class BackgroundJobListResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "jobs")]
		public List<BackgroundJobRow> Jobs { get; set; }
		[DataMember(Name = "automatic")]
		public List<BackgroundJobAutomaticGroup> Automatic { get; set; }
		[DataMember(Name = "counts")]
		public BackgroundJobCounts Counts { get; set; }
		[DataMember(Name = "engine")]
		public BackgroundJobEngine Engine { get; set; }
		[DataMember(Name = "hasMore")]
		public bool HasMore { get; set; }
		[DataMember(Name = "notes")]
		public List<string> Notes { get; set; }
		/// <summary>
		/// The reply carries its own ownOnly, page and pageSize values beside the request's mine,
		/// page and pageSize, so a client can read the scope and paging back from the reply itself.
		/// </summary>
		[DataMember(Name = "ownOnly")]
		public bool OwnOnly { get; set; }
		[DataMember(Name = "page")]
		public int Page { get; set; }
		[DataMember(Name = "pageSize")]
		public int PageSize { get; set; }
	}

	/// <summary>
	/// The number of jobs in each state.
	/// </summary>
	[DataContract]
	public class BackgroundJobCounts
	{
		/// <summary>
		/// Each count is a plain int, so a state that nobody filled is sent as 0 rather than left
		/// out of the JSON.
		/// </summary>
		[DataMember(Name = "running")]
		public int Running { get; set; }
		[DataMember(Name = "waiting")]
		public int Waiting { get; set; }
		[DataMember(Name = "attention")]
		public int Attention { get; set; }
		[DataMember(Name = "finished")]
		public int Finished { get; set; }
		[DataMember(Name = "automatic")]
		public int Automatic { get; set; }
	}

	/// <summary>
	/// The state of the engine that runs the jobs.
	/// </summary>
	[DataContract]
	public class BackgroundJobEngine
	{
		[DataMember(Name = "kind")]
		public string Kind { get; set; }
		[DataMember(Name = "queued")]
		public int Queued { get; set; }
		[DataMember(Name = "stalled")]
		public int Stalled { get; set; }
		/// <summary>
		/// Times in these types are strings, so their format is fixed by the code that fills them,
		/// not by the serialiser.
		/// </summary>
		[DataMember(Name = "lastActivityOn")]
		public string LastActivityOn { get; set; }
	}

	/// <summary>
	/// The automatic jobs of one table, summed up.
	/// </summary>
	[DataContract]
	public class BackgroundJobAutomaticGroup
	{
		[DataMember(Name = "entity")]
		public string Entity { get; set; }
		[DataMember(Name = "count")]
		public int Count { get; set; }
		[DataMember(Name = "errors")]
		public int Errors { get; set; }
		[DataMember(Name = "lastId")]
		public string LastId { get; set; }
		[DataMember(Name = "lastOn")]
		public string LastOn { get; set; }
		/// <summary>
		/// LastStatus is the number and LastStatusLabel its display text; the two are set
		/// separately and nothing here keeps them consistent.
		/// </summary>
		[DataMember(Name = "lastStatus")]
		public int LastStatus { get; set; }
		[DataMember(Name = "lastStatusLabel")]
		public string LastStatusLabel { get; set; }
	}

	/// <summary>
	/// One background job.
	/// </summary>
	[DataContract]
	public class BackgroundJobRow
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "type")]
		public int Type { get; set; }
		[DataMember(Name = "typeLabel")]
		public string TypeLabel { get; set; }
		/// <summary>
		/// Type and Status follow the same pattern: a number for the client to test and a label for
		/// display.
		/// </summary>
		[DataMember(Name = "status")]
		public int Status { get; set; }
		[DataMember(Name = "statusLabel")]
		public string StatusLabel { get; set; }
		[DataMember(Name = "group")]
		public string Group { get; set; }
		[DataMember(Name = "owner")]
		public string Owner { get; set; }
		[DataMember(Name = "runAsUser")]
		public bool RunAsUser { get; set; }
		[DataMember(Name = "createdOn")]
		public string CreatedOn { get; set; }
		[DataMember(Name = "modifiedOn")]
		public string ModifiedOn { get; set; }
		[DataMember(Name = "scheduledOn")]
		public string ScheduledOn { get; set; }
		[DataMember(Name = "dueOn")]
		public string DueOn { get; set; }
		[DataMember(Name = "startedOn")]
		public string StartedOn { get; set; }
		[DataMember(Name = "finishedOn")]
		public string FinishedOn { get; set; }
		[DataMember(Name = "due")]
		public bool Due { get; set; }
		[DataMember(Name = "runNext")]
		public bool RunNext { get; set; }
		/// <summary>
		/// The queue and timing figures are whole ints. A job that was never queued or timed
		/// reports 0, which this type cannot tell apart from a real 0.
		/// </summary>
		[DataMember(Name = "queuePosition")]
		public int QueuePosition { get; set; }
		[DataMember(Name = "overdueMinutes")]
		public int OverdueMinutes { get; set; }
		[DataMember(Name = "waitedSeconds")]
		public int WaitedSeconds { get; set; }
		[DataMember(Name = "durationSeconds")]
		public int DurationSeconds { get; set; }
		[DataMember(Name = "repeated")]
		public bool Repeated { get; set; }
		[DataMember(Name = "repetition")]
		public string Repetition { get; set; }
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		[DataMember(Name = "ruleName")]
		public string RuleName { get; set; }
		[DataMember(Name = "ruleKind")]
		public string RuleKind { get; set; }
		[DataMember(Name = "runId")]
		public string RunId { get; set; }
		[DataMember(Name = "runName")]
		public string RunName { get; set; }
		[DataMember(Name = "workingOn")]
		public string WorkingOn { get; set; }
		[DataMember(Name = "lastLine")]
		public string LastLine { get; set; }
		[DataMember(Name = "lastError")]
		public string LastError { get; set; }
		/// <summary>
		/// CanCancel and CanRetry are flags set by whoever builds the row; nothing in this type
		/// enforces them.
		/// </summary>
		[DataMember(Name = "canCancel")]
		public bool CanCancel { get; set; }
		[DataMember(Name = "canRetry")]
		public bool CanRetry { get; set; }
	}
}
