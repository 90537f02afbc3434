/*
 * Gathers data contract types used around merging and data quality checks. MergeDataCache keeps
 * per-record activity counts, filled-field counts and quality scores keyed by record Guid, along
 * with source entity info and a list of next targets. MergeProcessingRecord holds the same figures
 * for one record and its related record. DataQualityRulePreviewRequest carries a rule definition
 * and sample values under explicit camelCase wire names. The single-record response wraps a
 * license flag with per-rule results. TwoWordCombination is a plain immutable pair and is not
 * serialized as a contract.
 */
using System.Collections.Generic;

namespace DuplicateDetection.Data.Models
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public class MergeDataCache
	{
		/// <summary>
		/// Set to int.MinValue, so it compares below every other int score.
		/// </summary>
		public const int NoScore = int.MinValue;
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool? TableHasQualityScoreColumn;
		[System.Runtime.Serialization.DataMemberAttribute()]
		public SourceEntityInfo SourceEntityInfo;
		/// <summary>
		/// Public fields rather than properties. DataContractSerializer does not run field
		/// initializers when deserializing, so a payload without this member leaves the dictionary
		/// null.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Dictionary<System.Guid, int> ActivityCountCache = new Dictionary<System.Guid, int>();
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Dictionary<System.Guid, int> FilledFieldCountCache = new Dictionary<System.Guid, int>();
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Dictionary<System.Guid, int> QualityScoreCache = new Dictionary<System.Guid, int>();
		/// <summary>
		/// A list, so order is kept and duplicate Guids are allowed.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public List<System.Guid> NextTargets = new List<System.Guid>();
	}

	[System.Runtime.Serialization.DataContractAttribute()]
	public class MergeProcessingRecord
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Guid RecordId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Guid RelatedId { get; set; }
		/// <summary>
		/// Renaming this property changes its serialized name, because DataMember falls back to the
		/// member name when no Name is given.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ReleatedType { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int FilledFieldCount { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int QualityScore { get; set; }
		/// <summary>
		/// QualityScore alone reads 0 both for a real zero and for an unset value, so this flag is
		/// kept alongside it.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool HasQualityScore { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int ActivityCount { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string RelatedName { get; set; }
	}

	[System.Runtime.Serialization.DataContractAttribute()]
	public class OneToManyRelationship
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ReferencingEntity { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ReferencingAttribute { get; set; }
	}

	[System.Runtime.Serialization.DataContractAttribute()]
	public class DataQualityRulePreviewRequest
	{
		/// <summary>
		/// Explicit names fix the wire format independently of the property names. The nullable
		/// ints deserialize as null when absent rather than 0.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "entity")]
		public string Entity { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "field")]
		public string Field { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "ruleType")]
		public int? RuleType { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "severity")]
		public int? Severity { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "parameters")]
		public string Parameters { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "regex")]
		public string Regex { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "minimumValue")]
		public int? MinimumValue { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "notOlderThanXDays")]
		public int? NotOlderThanXDays { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "onlyForFieldSchemaName")]
		public string OnlyForFieldSchemaName { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "onlyForFieldRule")]
		public int? OnlyForFieldRule { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "onlyForFieldValue")]
		public string OnlyForFieldValue { get; set; }
		/// <summary>
		/// Not nullable, so a request without it reads as 0.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute(Name = "sampleSize")]
		public int SampleSize { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute(Name = "sampleValues")]
		public string[] SampleValues { get; set; }
	}

	[System.Runtime.Serialization.DataContractAttribute()]
	public class SingleRecordDataQualityCheckAndUpdateOperationResponse
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool LicenseInvalid { get; set; } = false;
		[System.Runtime.Serialization.DataMemberAttribute()]
		public DataQualityRuleConfigWithResult[] Results { get; set; }
	}

	[System.Runtime.Serialization.DataContractAttribute()]
	public class SourceEntityInfo
	{
		/// <summary>
		/// Logical name of the entity that owns the source record's primary ID column.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string SourceEntity { get; set; }
		/// <summary>
		/// Name of the primary ID column on the SourceEntity (e.g. "contactid").
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string SourcePrimaryIdAttribute { get; set; }
	}

	/// <summary>
	/// An ordered pair of adjacent words.
	/// </summary>
	public class TwoWordCombination
	{
		public string Word1 { get; }
		public string Word2 { get; }

		/// <summary>
		/// Both words are set only here. The class does not override equality, so two instances
		/// holding the same words are not equal.
		/// </summary>
		public TwoWordCombination(string word1, string word2)
		{
			Word1 = word1;
			Word2 = word2;
		}
	}
}
