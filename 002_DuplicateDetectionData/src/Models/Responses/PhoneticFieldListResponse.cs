/*
 * Carries the list of match keys to a client. Each PhoneticFieldItem names its table, field, key
 * field and alternate field with labels. It also gives how many rules use the key, its fill state,
 * sample counts and a list of PhoneticFieldIssue problems, all serialised under the DataMember
 * names.
 */
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// The match keys with their fill state and problems.
	/// </summary>
	[DataContract]
	public class PhoneticFieldListResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "fields")]
		public PhoneticFieldItem[] Fields { get; set; }
		[DataMember(Name = "notes")]
		public string[] Notes { get; set; }
	}

	/// <summary>
	/// One match key.
	/// </summary>
	[DataContract]
	public class PhoneticFieldItem
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "entity")]
		public string Entity { get; set; }
		[DataMember(Name = "entityLabel")]
		public string EntityLabel { get; set; }
		[DataMember(Name = "field")]
		public string Field { get; set; }
		[DataMember(Name = "fieldLabel")]
		public string FieldLabel { get; set; }
		[DataMember(Name = "phoneticField")]
		public string PhoneticField { get; set; }
		[DataMember(Name = "phoneticFieldLabel")]
		public string PhoneticFieldLabel { get; set; }
		[DataMember(Name = "alternateField")]
		public string AlternateField { get; set; }
		[DataMember(Name = "active")]
		public bool Active { get; set; }
		[DataMember(Name = "language")]
		public string Language { get; set; }
		/// <summary>
		/// UsedBy is a plain int, so a key that no rule uses and a key whose count was never filled
		/// both send 0.
		/// </summary>
		[DataMember(Name = "usedBy")]
		public int UsedBy { get; set; }
		/// <summary>
		/// Fill and FillDetail are free strings; their values are set by the code that fills them.
		/// </summary>
		[DataMember(Name = "fill")]
		public string Fill { get; set; }
		[DataMember(Name = "fillDetail")]
		public string FillDetail { get; set; }
		/// <summary>
		/// Sampled, Stale and Missing are nullable. A key that was not sampled sends null for each,
		/// which stays distinct from a sampled key with 0 found.
		/// </summary>
		[DataMember(Name = "sampled")]
		public int? Sampled { get; set; }
		[DataMember(Name = "stale")]
		public int? Stale { get; set; }
		[DataMember(Name = "missing")]
		public int? Missing { get; set; }
		[DataMember(Name = "issues")]
		public PhoneticFieldIssue[] Issues { get; set; }
	}

	/// <summary>
	/// One problem found with a match key or a translation.
	/// </summary>
	[DataContract]
	public class PhoneticFieldIssue
	{
		[DataMember(Name = "problem")]
		public string Problem { get; set; }
		[DataMember(Name = "detail")]
		public string Detail { get; set; }
	}
}
