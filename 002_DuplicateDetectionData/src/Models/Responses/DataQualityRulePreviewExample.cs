using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// One sampled record and its result in a preview.
	/// </summary>
	[DataContract]
	public class DataQualityRulePreviewExample
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "value")]
		public string Value { get; set; }
		[DataMember(Name = "result")]
		public int Result { get; set; }
	}
}
