using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks to delete the work-list notes of a run, or of all runs.
	/// </summary>
	[DataContract]
	public class DuplicateRunTidyRequest
	{
		[DataMember(Name = "bulkOperationId")]
		public string BulkOperationId { get; set; }
		[DataMember(Name = "max")]
		public int Max { get; set; }
		[DataMember(Name = "scan")]
		public bool Scan { get; set; }
	}

	/// <summary>
	/// What a tidy removed, or would remove when only scanning.
	/// </summary>
	[DataContract]
	public class DuplicateRunTidyResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "notes")]
		public int Notes { get; set; }
		[DataMember(Name = "runs")]
		public int Runs { get; set; }
		[DataMember(Name = "bytes")]
		public long Bytes { get; set; }
		[DataMember(Name = "hasMore")]
		public bool HasMore { get; set; }
	}
}
