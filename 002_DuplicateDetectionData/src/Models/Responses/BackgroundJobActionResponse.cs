using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks to cancel, retry or start one background job.
	/// </summary>
	[DataContract]
	public class BackgroundJobActionRequest
	{
		[DataMember(Name = "jobId")]
		public string JobId { get; set; }
		[DataMember(Name = "keepSchedule")]
		public bool KeepSchedule { get; set; }
	}

	/// <summary>
	/// The job's state after the action.
	/// </summary>
	[DataContract]
	public class BackgroundJobActionResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "jobId")]
		public string JobId { get; set; }
		[DataMember(Name = "status")]
		public int Status { get; set; }
		[DataMember(Name = "statusLabel")]
		public string StatusLabel { get; set; }
		[DataMember(Name = "message")]
		public string Message { get; set; }
	}
}
