using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// A rule bundle to import, with the administrator's choices.
	/// </summary>
	[DataContract]
	public class RuleImportRequest
	{
		[DataMember(Name = "duplicateRules")]
		public List<ExportedDuplicateRule> DuplicateRules { get; set; }
		[DataMember(Name = "dataQualityRules")]
		public List<ExportedDataQualityRule> DataQualityRules { get; set; }
		[DataMember(Name = "matchKeys")]
		public List<ExportedMatchKey> MatchKeys { get; set; }
		[DataMember(Name = "matchSynonyms")]
		public List<ExportedMatchSynonym> MatchSynonyms { get; set; }
		[DataMember(Name = "choices")]
		public List<ImportChoice> Choices { get; set; }
		[DataMember(Name = "rebuildRegistration")]
		public bool RebuildRegistration { get; set; }
	}

	/// <summary>
	/// The administrator's choice for one item.
	/// </summary>
	[DataContract]
	public class ImportChoice
	{
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		[DataMember(Name = "skip")]
		public bool Skip { get; set; }
		[DataMember(Name = "acceptNewColumn")]
		public bool AcceptNewColumn { get; set; }
		[DataMember(Name = "use")]
		public List<ImportUse> Use { get; set; }
	}

	/// <summary>
	/// The value chosen for one reference; "" means none was chosen.
	/// </summary>
	[DataContract]
	public class ImportUse
	{
		[DataMember(Name = "kind")]
		public string Kind { get; set; }
		[DataMember(Name = "value")]
		public string Value { get; set; }
	}

	/// <summary>
	/// What the import did, item by item.
	/// </summary>
	[DataContract]
	public class RuleImportResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "results")]
		public List<ImportResult> Results { get; set; }
		[DataMember(Name = "notes")]
		public List<string> Notes { get; set; }
		[DataMember(Name = "registrationRebuilt")]
		public bool RegistrationRebuilt { get; set; }
	}

	/// <summary>
	/// What the import did with one item.
	/// </summary>
	[DataContract]
	public class ImportResult
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "kind")]
		public string Kind { get; set; }
		[DataMember(Name = "outcome")]
		public string Outcome { get; set; }
		[DataMember(Name = "newId")]
		public string NewId { get; set; }
		[DataMember(Name = "message")]
		public string Message { get; set; }
		[DataMember(Name = "notes")]
		public List<string> Notes { get; set; }
	}
}
