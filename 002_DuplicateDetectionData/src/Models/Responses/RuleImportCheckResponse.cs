/*
 * Defines the data contracts for checking a rule bundle before it is imported. The request carries
 * the bundle's manifest and four item lists: duplicate rules, data-quality rules, match keys and
 * match synonyms. The response mirrors those four lists with one ImportVerdict per item. It also
 * adds a list of ImportMapping entries that spans items, a licence verdict, notes and an error
 * string. Each verdict can hold ImportIssue entries and ImportResolution entries for the
 * references it uses. The JSON keys come from the DataMember names, not the property names, so
 * renaming a property leaves the wire format unchanged, but editing a Name string breaks callers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// A rule bundle to check before it is imported.
	/// </summary>
	[DataContract]
	public class RuleImportCheckRequest
	{
		/// <summary>
		/// The four list keys match the keys of the verdict lists in RuleImportCheckResponse, so
		/// each request list has a verdict list of the same name in the reply.
		/// </summary>
		[DataMember(Name = "manifest")]
		public RuleBundleManifest Manifest { get; set; }
		[DataMember(Name = "duplicateRules")]
		public List<ExportedDuplicateRule> DuplicateRules { get; set; }
		[DataMember(Name = "dataQualityRules")]
		public List<ExportedDataQualityRule> DataQualityRules { get; set; }
		[DataMember(Name = "matchKeys")]
		public List<ExportedMatchKey> MatchKeys { get; set; }
		[DataMember(Name = "matchSynonyms")]
		public List<ExportedMatchSynonym> MatchSynonyms { get; set; }
	}

	/// <summary>
	/// What importing a rule bundle here would do, item by item.
	/// </summary>
	[DataContract]
	public class RuleImportCheckResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "notes")]
		public List<string> Notes { get; set; }
		[DataMember(Name = "targetOrganisationId")]
		public string TargetOrganisationId { get; set; }
		[DataMember(Name = "sameEnvironment")]
		public bool SameEnvironment { get; set; }
		[DataMember(Name = "duplicateRules")]
		public List<ImportVerdict> DuplicateRules { get; set; }
		[DataMember(Name = "dataQualityRules")]
		public List<ImportVerdict> DataQualityRules { get; set; }
		[DataMember(Name = "matchKeys")]
		public List<ImportVerdict> MatchKeys { get; set; }
		[DataMember(Name = "matchSynonyms")]
		public List<ImportVerdict> MatchSynonyms { get; set; }
		[DataMember(Name = "mappings")]
		public List<ImportMapping> Mappings { get; set; }
		[DataMember(Name = "licence")]
		public ImportLicenceVerdict Licence { get; set; }
	}

	/// <summary>
	/// What importing one item would do: create, update or skip; willImport, needsAttention or cannotImport.
	/// </summary>
	[DataContract]
	public class ImportVerdict
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "entity")]
		public string Entity { get; set; }
		/// <summary>
		/// Action and Verdict are plain strings, not enums, so the serializer accepts any text and
		/// consumers have to compare against the exact spellings the producer writes.
		/// </summary>
		[DataMember(Name = "action")]
		public string Action { get; set; }
		[DataMember(Name = "verdict")]
		public string Verdict { get; set; }
		[DataMember(Name = "matchedId")]
		public string MatchedId { get; set; }
		[DataMember(Name = "matchedName")]
		public string MatchedName { get; set; }
		[DataMember(Name = "matchedOn")]
		public string MatchedOn { get; set; }
		/// <summary>
		/// Neither list has an initialiser, so both are null until assigned or filled from JSON;
		/// code that reads them should expect null as well as an empty list.
		/// </summary>
		[DataMember(Name = "issues")]
		public List<ImportIssue> Issues { get; set; }
		[DataMember(Name = "resolutions")]
		public List<ImportResolution> Resolutions { get; set; }
		[DataMember(Name = "createsColumn")]
		public bool CreatesColumn { get; set; }
		[DataMember(Name = "columnName")]
		public string ColumnName { get; set; }
		[DataMember(Name = "columnTable")]
		public string ColumnTable { get; set; }
		[DataMember(Name = "alsoAddsScoreColumn")]
		public bool AlsoAddsScoreColumn { get; set; }
	}

	/// <summary>
	/// A problem with one item; a blocking one stops its import.
	/// </summary>
	[DataContract]
	public class ImportIssue
	{
		[DataMember(Name = "problem")]
		public string Problem { get; set; }
		[DataMember(Name = "detail")]
		public string Detail { get; set; }
		/// <summary>
		/// A bool member defaults to false, so an issue whose JSON omits this key counts as
		/// non-blocking.
		/// </summary>
		[DataMember(Name = "blocking")]
		public bool Blocking { get; set; }
	}

	/// <summary>
	/// How a reference of one item (user, team, view, column...) is found here.
	/// </summary>
	[DataContract]
	public class ImportResolution
	{
		[DataMember(Name = "kind")]
		public string Kind { get; set; }
		[DataMember(Name = "label")]
		public string Label { get; set; }
		[DataMember(Name = "fromId")]
		public string FromId { get; set; }
		[DataMember(Name = "fromName")]
		public string FromName { get; set; }
		[DataMember(Name = "status")]
		public string Status { get; set; }
		[DataMember(Name = "toId")]
		public string ToId { get; set; }
		[DataMember(Name = "toName")]
		public string ToName { get; set; }
		[DataMember(Name = "confirm")]
		public bool Confirm { get; set; }
		[DataMember(Name = "detail")]
		public string Detail { get; set; }
		[DataMember(Name = "options")]
		public List<RuleReference> Options { get; set; }
	}

	/// <summary>
	/// One reference to confirm, with the items that use it.
	/// </summary>
	[DataContract]
	public class ImportMapping
	{
		[DataMember(Name = "kind")]
		public string Kind { get; set; }
		[DataMember(Name = "label")]
		public string Label { get; set; }
		[DataMember(Name = "fromId")]
		public string FromId { get; set; }
		[DataMember(Name = "fromName")]
		public string FromName { get; set; }
		[DataMember(Name = "status")]
		public string Status { get; set; }
		/// <summary>
		/// Where ImportResolution carries toId and toName, a mapping carries suggestedId and
		/// suggestedName; the other keys the two classes share keep identical JSON names in both.
		/// </summary>
		[DataMember(Name = "suggestedId")]
		public string SuggestedId { get; set; }
		[DataMember(Name = "suggestedName")]
		public string SuggestedName { get; set; }
		[DataMember(Name = "detail")]
		public string Detail { get; set; }
		[DataMember(Name = "options")]
		public List<RuleReference> Options { get; set; }
		[DataMember(Name = "usedBy")]
		public List<string> UsedBy { get; set; }
	}

	/// <summary>
	/// Whether the licence lets the import through.
	/// </summary>
	[DataContract]
	public class ImportLicenceVerdict
	{
		[DataMember(Name = "willRefuse")]
		public bool WillRefuse { get; set; }
		/// <summary>
		/// An int reads 0 when the key is absent, and that cannot be told apart from an explicit
		/// allowance of zero.
		/// </summary>
		[DataMember(Name = "duplicateRulesAllowed")]
		public int DuplicateRulesAllowed { get; set; }
		[DataMember(Name = "detail")]
		public string Detail { get; set; }
	}
}
