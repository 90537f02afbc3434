/*
 * Serializable rule preview outcome with camelCase wire names: an error text, counts of sampled,
 * passing, failing, skipped and unevaluated values, a total record count, and example entries.
 */
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	[DataContract]
	public class DataQualityRulePreviewResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "sampled")]
		public int Sampled { get; set; }
		[DataMember(Name = "ok")]
		public int Ok { get; set; }
		[DataMember(Name = "failed")]
		public int Failed { get; set; }
		[DataMember(Name = "skipped")]
		public int Skipped { get; set; }
		[DataMember(Name = "notEvaluated")]
		public int NotEvaluated { get; set; }
		[DataMember(Name = "totalRecords")]
		public int TotalRecords { get; set; }
		/// <summary>
		/// Marks TotalRecords as an estimate rather than an exact count.
		/// </summary>
		[DataMember(Name = "totalIsApproximate")]
		public bool TotalIsApproximate { get; set; }
		[DataMember(Name = "examples")]
		public DataQualityRulePreviewExample[] Examples { get; set; }
	}
}
