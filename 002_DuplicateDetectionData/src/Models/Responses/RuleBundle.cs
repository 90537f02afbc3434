/*
 * Defines the shapes of a rule bundle: a manifest with source, product and counts, plus match
 * keys, match synonyms, duplicate detection rules with their fields, and data quality rules.
 * ExportedDuplicateRule nests a list of ExportedDuplicateField and RuleReference entries for
 * users. ExportedDataQualityRule uses RuleReference for business unit, team and ignored users. A
 * referenced record therefore travels as an id plus a name rather than as a bare id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// The manifest of a rule bundle file. The DataMember names of the bundle classes are the file
	/// format, shared by export, the starter bundles, the import check and the import.
	/// </summary>
	[DataContract]
	public class RuleBundleManifest
	{
		[DataMember(Name = "format")]
		public string Format { get; set; }
		/// <summary>
		/// Version is a plain int, so a manifest whose file lacks it reads as version 0 when
		/// deserialised.
		/// </summary>
		[DataMember(Name = "version")]
		public int Version { get; set; }
		[DataMember(Name = "sourceOrganisationId")]
		public string SourceOrganisationId { get; set; }
		[DataMember(Name = "sourceOrganisationName")]
		public string SourceOrganisationName { get; set; }
		[DataMember(Name = "productVersion")]
		public string ProductVersion { get; set; }
		[DataMember(Name = "exportedOn")]
		public string ExportedOn { get; set; }
		[DataMember(Name = "exportedBy")]
		public string ExportedBy { get; set; }
		/// <summary>
		/// The three counts are stored in the manifest next to the lists; nothing in these types
		/// keeps them equal to the list lengths.
		/// </summary>
		[DataMember(Name = "duplicateRuleCount")]
		public int DuplicateRuleCount { get; set; }
		[DataMember(Name = "dataQualityRuleCount")]
		public int DataQualityRuleCount { get; set; }
		[DataMember(Name = "matchKeyCount")]
		public int MatchKeyCount { get; set; }
	}

	/// <summary>
	/// A record named in a bundle by id and name.
	/// </summary>
	[DataContract]
	public class RuleReference
	{
		/// <summary>
		/// Ids throughout the bundle are strings, not Guids, so the serialiser does not check that
		/// they are valid Guids.
		/// </summary>
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
	}

	/// <summary>
	/// A match key in a rule bundle.
	/// </summary>
	[DataContract]
	public class ExportedMatchKey
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "entity")]
		public string Entity { get; set; }
		[DataMember(Name = "entityDisplayName")]
		public string EntityDisplayName { get; set; }
		[DataMember(Name = "field")]
		public string Field { get; set; }
		[DataMember(Name = "fieldDisplayName")]
		public string FieldDisplayName { get; set; }
		[DataMember(Name = "keyColumn")]
		public string KeyColumn { get; set; }
		[DataMember(Name = "keyColumnDisplayName")]
		public string KeyColumnDisplayName { get; set; }
		[DataMember(Name = "alternateColumn")]
		public string AlternateColumn { get; set; }
		/// <summary>
		/// Nullable settings such as KeyType and Language read as null when the file lacks them,
		/// which stays distinct from 0.
		/// </summary>
		[DataMember(Name = "keyType")]
		public int? KeyType { get; set; }
		[DataMember(Name = "language")]
		public int? Language { get; set; }
		[DataMember(Name = "region")]
		public string Region { get; set; }
		/// <summary>
		/// Options is a single string, so any structure in it is opaque to the serialiser.
		/// </summary>
		[DataMember(Name = "options")]
		public string Options { get; set; }
	}

	/// <summary>
	/// A match synonym in a rule bundle.
	/// </summary>
	[DataContract]
	public class ExportedMatchSynonym
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		/// <summary>
		/// Kind is a plain int, unlike most bundle settings, so a synonym without it reads as 0,
		/// not null.
		/// </summary>
		[DataMember(Name = "kind")]
		public int Kind { get; set; }
		[DataMember(Name = "from")]
		public string From { get; set; }
		[DataMember(Name = "to")]
		public string To { get; set; }
		[DataMember(Name = "region")]
		public string Region { get; set; }
	}

	/// <summary>
	/// A duplicate detection rule in a rule bundle.
	/// </summary>
	[DataContract]
	public class ExportedDuplicateRule
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		/// <summary>
		/// Active is a plain bool here and in the other bundle types, so a file that omits it
		/// deserialises as false rather than null.
		/// </summary>
		[DataMember(Name = "active")]
		public bool Active { get; set; }
		[DataMember(Name = "sourceEntity")]
		public string SourceEntity { get; set; }
		[DataMember(Name = "targetEntity")]
		public string TargetEntity { get; set; }
		[DataMember(Name = "trigger")]
		public int? Trigger { get; set; }
		[DataMember(Name = "resultView")]
		public string ResultView { get; set; }
		[DataMember(Name = "entityFilter")]
		public int? EntityFilter { get; set; }
		[DataMember(Name = "filteringView")]
		public string FilteringView { get; set; }
		/// <summary>
		/// Filtering FetchXml is kept as a string, so the XML is carried as escaped text inside the
		/// file and is not checked by the serialiser.
		/// </summary>
		[DataMember(Name = "filteringFetchXml")]
		public string FilteringFetchXml { get; set; }
		[DataMember(Name = "targetFilter")]
		public int? TargetFilter { get; set; }
		[DataMember(Name = "targetFilteringView")]
		public string TargetFilteringView { get; set; }
		[DataMember(Name = "targetFilteringFetchXml")]
		public string TargetFilteringFetchXml { get; set; }
		/// <summary>
		/// The many bool? switches let a bundle leave a setting out; the value is then null,
		/// distinct from an explicit false.
		/// </summary>
		[DataMember(Name = "allowSaveDuplicate")]
		public bool? AllowSaveDuplicate { get; set; }
		[DataMember(Name = "includeInactive")]
		public bool? IncludeInactive { get; set; }
		[DataMember(Name = "enableForListView")]
		public bool? EnableForListView { get; set; }
		[DataMember(Name = "storeMergedWithOnMergedRecord")]
		public bool? StoreMergedWithOnMergedRecord { get; set; }
		/// <summary>
		/// HighBar and ReviewBar are nullable ints with no range checked here.
		/// </summary>
		[DataMember(Name = "highBar")]
		public int? HighBar { get; set; }
		[DataMember(Name = "reviewBar")]
		public int? ReviewBar { get; set; }
		[DataMember(Name = "manualMergeFilterView")]
		public string ManualMergeFilterView { get; set; }
		[DataMember(Name = "manualMergeSkipSyncPlugins")]
		public bool? ManualMergeSkipSyncPlugins { get; set; }
		[DataMember(Name = "manualMergeSkipAsyncPlugins")]
		public bool? ManualMergeSkipAsyncPlugins { get; set; }
		[DataMember(Name = "manualMergeSkipPowerAutomate")]
		public bool? ManualMergeSkipPowerAutomate { get; set; }
		[DataMember(Name = "manualMergeExtraLogging")]
		public bool? ManualMergeExtraLogging { get; set; }
		[DataMember(Name = "registerFormScripts")]
		public bool? RegisterFormScripts { get; set; }
		[DataMember(Name = "runAsSystem")]
		public bool? RunAsSystem { get; set; }
		/// <summary>
		/// Users are exported as RuleReference, so each one carries its name beside its id.
		/// </summary>
		[DataMember(Name = "runAsUser")]
		public RuleReference RunAsUser { get; set; }
		[DataMember(Name = "ignoreUsers")]
		public List<RuleReference> IgnoreUsers { get; set; }
		[DataMember(Name = "autoMergeConfigured")]
		public bool? AutoMergeConfigured { get; set; }
		[DataMember(Name = "backgroundAutoMergeConfigured")]
		public bool? BackgroundAutoMergeConfigured { get; set; }
		/// <summary>
		/// Fields are nested in their rule, so a rule's fields move with it. A rule with no fields
		/// may carry null or an empty list, and code reading it must allow for both.
		/// </summary>
		[DataMember(Name = "fields")]
		public List<ExportedDuplicateField> Fields { get; set; }
	}

	/// <summary>
	/// A field of a duplicate detection rule in a rule bundle.
	/// </summary>
	[DataContract]
	public class ExportedDuplicateField
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "sourceField")]
		public string SourceField { get; set; }
		[DataMember(Name = "targetField")]
		public string TargetField { get; set; }
		[DataMember(Name = "fieldType")]
		public int? FieldType { get; set; }
		[DataMember(Name = "textComparison")]
		public int? TextComparison { get; set; }
		/// <summary>
		/// TextComparisonN is a separate nullable int next to TextComparison; nothing here ties a
		/// value of one to the other.
		/// </summary>
		[DataMember(Name = "textComparisonN")]
		public int? TextComparisonN { get; set; }
		[DataMember(Name = "ignoreWords")]
		public string IgnoreWords { get; set; }
		[DataMember(Name = "compareLookupsAsText")]
		public bool? CompareLookupsAsText { get; set; }
		/// <summary>
		/// DateTimeBehaviour is a string while the other comparison settings are ints, so it is
		/// carried as text, not as a number.
		/// </summary>
		[DataMember(Name = "dateTimeBehaviour")]
		public string DateTimeBehaviour { get; set; }
		[DataMember(Name = "compareBlankValues")]
		public bool? CompareBlankValues { get; set; }
		[DataMember(Name = "removeWhitespace")]
		public bool? RemoveWhitespace { get; set; }
		[DataMember(Name = "trimText")]
		public bool? TrimText { get; set; }
		/// <summary>
		/// MatchGroup and MatchWeight are nullable ints; no range is enforced here.
		/// </summary>
		[DataMember(Name = "matchGroup")]
		public int? MatchGroup { get; set; }
		[DataMember(Name = "matchWeight")]
		public int? MatchWeight { get; set; }
		[DataMember(Name = "active")]
		public bool Active { get; set; }
	}

	/// <summary>
	/// A data quality rule in a rule bundle.
	/// </summary>
	[DataContract]
	public class ExportedDataQualityRule
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "description")]
		public string Description { get; set; }
		[DataMember(Name = "active")]
		public bool Active { get; set; }
		[DataMember(Name = "entitySchemaName")]
		public string EntitySchemaName { get; set; }
		[DataMember(Name = "entityDisplayName")]
		public string EntityDisplayName { get; set; }
		[DataMember(Name = "fieldSchemaName")]
		public string FieldSchemaName { get; set; }
		[DataMember(Name = "fieldDisplayName")]
		public string FieldDisplayName { get; set; }
		/// <summary>
		/// RuleType, Severity and BlockOnError are nullable ints, so an absent value is null rather
		/// than 0.
		/// </summary>
		[DataMember(Name = "ruleType")]
		public int? RuleType { get; set; }
		[DataMember(Name = "severity")]
		public int? Severity { get; set; }
		[DataMember(Name = "blockOnError")]
		public int? BlockOnError { get; set; }
		[DataMember(Name = "parameters")]
		public string Parameters { get; set; }
		[DataMember(Name = "regex")]
		public string Regex { get; set; }
		/// <summary>
		/// MinimumValue and NotOlderThanXDays are nullable ints with no bounds checked here.
		/// </summary>
		[DataMember(Name = "minimumValue")]
		public int? MinimumValue { get; set; }
		[DataMember(Name = "notOlderThanXDays")]
		public int? NotOlderThanXDays { get; set; }
		[DataMember(Name = "activityTypeSchemaName")]
		public string ActivityTypeSchemaName { get; set; }
		[DataMember(Name = "activityTypeDisplayName")]
		public string ActivityTypeDisplayName { get; set; }
		[DataMember(Name = "activityState")]
		public int? ActivityState { get; set; }
		[DataMember(Name = "activityDirection")]
		public int? ActivityDirection { get; set; }
		/// <summary>
		/// Schema names are stored next to display names throughout, so a reader has both the
		/// technical name and the label for tables, fields and activity types.
		/// </summary>
		[DataMember(Name = "onlyForFieldSchemaName")]
		public string OnlyForFieldSchemaName { get; set; }
		[DataMember(Name = "onlyForFieldDisplayName")]
		public string OnlyForFieldDisplayName { get; set; }
		[DataMember(Name = "onlyForFieldRule")]
		public int? OnlyForFieldRule { get; set; }
		[DataMember(Name = "onlyForFieldValue")]
		public string OnlyForFieldValue { get; set; }
		[DataMember(Name = "resultFieldSchemaName")]
		public string ResultFieldSchemaName { get; set; }
		[DataMember(Name = "resultFieldDisplayName")]
		public string ResultFieldDisplayName { get; set; }
		[DataMember(Name = "partOfScore")]
		public bool? PartOfScore { get; set; }
		/// <summary>
		/// ScoreWeight is the only decimal among these types; every other number in the bundle is
		/// an int.
		/// </summary>
		[DataMember(Name = "scoreWeight")]
		public decimal? ScoreWeight { get; set; }
		/// <summary>
		/// The webhook addresses are plain strings, so the serialiser does not check that they are
		/// well-formed URLs.
		/// </summary>
		[DataMember(Name = "webhookUrl")]
		public string WebhookUrl { get; set; }
		[DataMember(Name = "webhookUrlOnOpen")]
		public string WebhookUrlOnOpen { get; set; }
		[DataMember(Name = "aiSuggestionWebhookUrl")]
		public string AISuggestionWebhookUrl { get; set; }
		[DataMember(Name = "triggerWebhookWhenRecordOpened")]
		public bool? TriggerWebhookWhenRecordOpened { get; set; }
		/// <summary>
		/// BusinessUnit and Team are single RuleReference objects and read as null when the file
		/// omits them.
		/// </summary>
		[DataMember(Name = "businessUnit")]
		public RuleReference BusinessUnit { get; set; }
		[DataMember(Name = "team")]
		public RuleReference Team { get; set; }
		[DataMember(Name = "ignoreUsers")]
		public List<RuleReference> IgnoreUsers { get; set; }
	}
}
