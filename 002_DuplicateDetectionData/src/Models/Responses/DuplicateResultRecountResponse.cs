using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// One step of recounting a run's stored counts; the next step carries the page, cookie and counts so far.
	/// </summary>
	[DataContract]
	public class DuplicateResultRecountRequest
	{
		[DataMember(Name = "bulkOperationId")]
		public string BulkOperationId { get; set; }
		[DataMember(Name = "page")]
		public int Page { get; set; }
		[DataMember(Name = "cookie")]
		public string Cookie { get; set; }
		[DataMember(Name = "rows")]
		public int Rows { get; set; }
		[DataMember(Name = "merged")]
		public int Merged { get; set; }
		[DataMember(Name = "failed")]
		public int Failed { get; set; }
		[DataMember(Name = "maxModifiedOn")]
		public string MaxModifiedOn { get; set; }
	}

	/// <summary>
	/// The counts so far; Done when the whole run has been counted.
	/// </summary>
	[DataContract]
	public class DuplicateResultRecountResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "done")]
		public bool Done { get; set; }
		[DataMember(Name = "page")]
		public int Page { get; set; }
		[DataMember(Name = "cookie")]
		public string Cookie { get; set; }
		[DataMember(Name = "rows")]
		public int Rows { get; set; }
		[DataMember(Name = "merged")]
		public int Merged { get; set; }
		[DataMember(Name = "failed")]
		public int Failed { get; set; }
		[DataMember(Name = "maxModifiedOn")]
		public string MaxModifiedOn { get; set; }
	}
}
