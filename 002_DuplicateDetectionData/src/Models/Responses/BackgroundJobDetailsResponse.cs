/*
 * Carries one request for a background job's details and the reply to it, serialised by
 * DataContract under the names given in each DataMember, which form the wire format. The reply
 * reuses BackgroundJobRow from the job list and adds the job's parameters, log lines, counts and
 * settings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks for the details of one background job.
	/// </summary>
	[DataContract]
	public class BackgroundJobDetailsRequest
	{
		[DataMember(Name = "jobId")]
		public string JobId { get; set; }
		/// <summary>
		/// LogLimit is a plain int, so a request that leaves out logLimit reads as 0 when
		/// deserialised.
		/// </summary>
		[DataMember(Name = "logLimit")]
		public int LogLimit { get; set; }
	}

	/// <summary>
	/// One background job with its parameters and log.
	/// </summary>
	[DataContract]
	public class BackgroundJobDetailsResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "job")]
		public BackgroundJobRow Job { get; set; }
		[DataMember(Name = "parameters")]
		public List<BackgroundJobParameter> Parameters { get; set; }
		[DataMember(Name = "log")]
		public List<BackgroundJobLogLine> Log { get; set; }
		/// <summary>
		/// LogTotal and LogErrors are counts of their own, separate from the Log list, and nothing
		/// here makes them equal Log.Count.
		/// </summary>
		[DataMember(Name = "logTotal")]
		public int LogTotal { get; set; }
		[DataMember(Name = "logErrors")]
		public int LogErrors { get; set; }
		[DataMember(Name = "notes")]
		public List<string> Notes { get; set; }
		[DataMember(Name = "editable")]
		public bool Editable { get; set; }
		[DataMember(Name = "engineBusy")]
		public bool EngineBusy { get; set; }
		[DataMember(Name = "filteringViewId")]
		public string FilteringViewId { get; set; }
		[DataMember(Name = "recordFilterCount")]
		public int RecordFilterCount { get; set; }
		/// <summary>
		/// Repetition settings travel as raw ints; their meaning is set by the code that fills
		/// them.
		/// </summary>
		[DataMember(Name = "repetitionType")]
		public int RepetitionType { get; set; }
		[DataMember(Name = "repetitionValue")]
		public int RepetitionValue { get; set; }
	}

	/// <summary>
	/// One parameter of a job.
	/// </summary>
	[DataContract]
	public class BackgroundJobParameter
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "value")]
		public string Value { get; set; }
		[DataMember(Name = "technical")]
		public bool Technical { get; set; }
	}

	/// <summary>
	/// One line of a job's log.
	/// </summary>
	[DataContract]
	public class BackgroundJobLogLine
	{
		[DataMember(Name = "time")]
		public string Time { get; set; }
		[DataMember(Name = "level")]
		public string Level { get; set; }
		[DataMember(Name = "message")]
		public string Message { get; set; }
	}
}
