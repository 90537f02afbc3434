using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks for an estimate of what a rule would find, over a sample.
	/// </summary>
	[DataContract]
	public class DuplicateRuleEstimateRequest
	{
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		[DataMember(Name = "sample")]
		public int Sample { get; set; }
	}

	/// <summary>
	/// The estimate of a rule over a sample, with the rarity of each field.
	/// </summary>
	[DataContract]
	public class DuplicateRuleEstimateResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "read")]
		public int Read { get; set; }
		[DataMember(Name = "sampled")]
		public int Sampled { get; set; }
		[DataMember(Name = "withDuplicates")]
		public int WithDuplicates { get; set; }
		[DataMember(Name = "timedOut")]
		public bool TimedOut { get; set; }
		[DataMember(Name = "fields")]
		public EstimatedFieldRarity[] Fields { get; set; }
		[DataMember(Name = "total")]
		public long? Total { get; set; }
		[DataMember(Name = "elapsedMs")]
		public long ElapsedMs { get; set; }
	}

	/// <summary>
	/// How rare the values of one rule field are, and the weight that follows from it.
	/// </summary>
	[DataContract]
	public class EstimatedFieldRarity
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "sourceField")]
		public string SourceField { get; set; }
		[DataMember(Name = "matchGroup")]
		public int MatchGroup { get; set; }
		[DataMember(Name = "measurable")]
		public bool Measurable { get; set; }
		[DataMember(Name = "distinctValues")]
		public int DistinctValues { get; set; }
		[DataMember(Name = "valuesSeen")]
		public int ValuesSeen { get; set; }
		[DataMember(Name = "wholeTable")]
		public bool WholeTable { get; set; }
		[DataMember(Name = "derivedWeight")]
		public int DerivedWeight { get; set; }
		[DataMember(Name = "suggestedWeight")]
		public int SuggestedWeight { get; set; }
		[DataMember(Name = "storedWeight")]
		public int? StoredWeight { get; set; }
	}
}
