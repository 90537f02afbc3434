using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DuplicateDetection.Data.Models.Configuration
{
	[DataContract]
	public class DataQualityRuleConfig
	{
		/// <summary>
		/// Values are stored as the int RuleType and cast back by RuleTypeEnum, so renumbering a
		/// member changes the meaning of already-stored rules.
		/// </summary>
		public enum RuleTypes
		{
			// REGEX can be combined with any value rule type to match both having a value as well as a Regex
			REGEX = 181470000,
			// MinLength must always tbe combined with a minimum value
			MinLength = 181470001,
			// LastModified must always be combined with a Not Older Than X Days value
			LastModified = 181470002,
			// NumberOfActivities must always be combined with a minimum value of how many activities there must be related to the record
			NumberOfActivities = 181470003,
			// LastActivity must always be combined with a Not Older Than X Days value
			LastActivity = 181470004,
			// Flow must always have a flow specified, and will call the flow after checking for required parameters
			Flow = 181470005,
			// Required - field must have a non-empty value (text non-whitespace, lookup/option set populated)
			Required = 181470006,
			// MustBeEmpty - field must be empty (inverse of Required)
			MustBeEmpty = 181470007,
			// AllowedValues - JSON string[] in Parameters; value must match one entry
			AllowedValues = 181470008,
			// DisallowedValues - JSON string[] in Parameters; value must not match any entry
			DisallowedValues = 181470009,
			// NumberRange - Min / Max optional in Parameters (JSON)
			NumberRange = 181470010,
			// DateWindow - Parameters.dateRule is outsideDays | within | future | notFuture | notPast; Days when applicable
			DateWindow = 181470011,
			// MaxLength - Parameters.maxLength
			MaxLength = 181470012,
			// MustNotContain - Parameters.mustNotContain string array
			MustNotContain = 181470013,
			// TextFormat - Parameters.format: email | phone | url
			TextFormat = 181470014,
			// NoSurroundingWhitespace - value must equal trimmed form
			NoSurroundingWhitespace = 181470015,
			// SelectionCount - number of selected values
			SelectionCount = 181470016,
			// LookupTargetActive - lookup target must still be active
			LookupTargetActive = 181470017,

			// ---- Cross-field rules (use RuleParameters.compareField or RuleParameters.anyOfFields) ----

			// FieldsMatch - value must equal the value of the other field
			FieldsMatch = 181470018,
			// FieldsDiffer - value must not equal the value of the other field
			FieldsDiffer = 181470019,
			// DateOrder - both fields must be dates in the order given by Parameters.dateOrder
			DateOrder = 181470020,
			// AtLeastOneOf - at least one of the Parameters.anyOfFields must have a value
			AtLeastOneOf = 181470021,
		}

		// True for rules driven by a field's value; these require Field to be set.
		public bool IsFieldValueBasedRule => RuleTypeEnum == RuleTypes.MinLength
			|| RuleTypeEnum == RuleTypes.REGEX
			|| RuleTypeEnum == RuleTypes.Required
			|| RuleTypeEnum == RuleTypes.MustBeEmpty
			|| RuleTypeEnum == RuleTypes.AllowedValues
			|| RuleTypeEnum == RuleTypes.DisallowedValues
			|| RuleTypeEnum == RuleTypes.NumberRange
			|| RuleTypeEnum == RuleTypes.DateWindow
			|| RuleTypeEnum == RuleTypes.MaxLength
			|| RuleTypeEnum == RuleTypes.MustNotContain
			|| RuleTypeEnum == RuleTypes.TextFormat
			|| RuleTypeEnum == RuleTypes.NoSurroundingWhitespace
			|| RuleTypeEnum == RuleTypes.SelectionCount
			|| RuleTypeEnum == RuleTypes.LookupTargetActive
			|| RuleTypeEnum == RuleTypes.FieldsMatch
			|| RuleTypeEnum == RuleTypes.FieldsDiffer
			|| RuleTypeEnum == RuleTypes.DateOrder
			|| RuleTypeEnum == RuleTypes.AtLeastOneOf;

		// Additional field names a cross-field rule reads besides Field:
		// Parameters.compareField and Parameters.anyOfFields, trimmed and without duplicates.
		public string[] ExtraFields
		{
			get
			{
				// Only the cross-field types read extra fields; every other type gets an empty
				// array, never null.
				if (RuleTypeEnum != RuleTypes.FieldsMatch
					&& RuleTypeEnum != RuleTypes.FieldsDiffer
					&& RuleTypeEnum != RuleTypes.DateOrder
					&& RuleTypeEnum != RuleTypes.AtLeastOneOf) return new string[0];

				// ParametersParsed never returns null, so no null check is needed here.
				var p = ParametersParsed;
				var fields = new System.Collections.Generic.List<string>();

				if (p.HasCompareField) fields.Add(p.CompareField);
				if (p.HasAnyOfFields) fields.AddRange(p.AnyOfFields);

				// Drops blank entries, trims, then removes duplicates ignoring case and keeping
				// the first spelling, e.g. ["name", " Name ", ""] gives ["name"].
				return fields.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
			}
		}

		// The second comparison field for FieldsMatch/FieldsDiffer/DateOrder, stored in Parameters.
		public string SecondField => ParametersParsed.CompareField;
		
		[DataMember]
		public Guid RuleId { get; set; }
		
		[DataMember]
		public string Name { get; set; }

		[DataMember]
		public string Entity { get; set; }
		
		[DataMember]
		public string Field { get; set; }
		
		[DataMember]
		public string PrimaryIdAttribute { get; set; }
		
		[DataMember]
		public string RuleResultField { get; set; }
		
		[DataMember]
		public int RuleType { get; set; }
		/// <summary>
		/// The cast does not validate, so an unknown int passes through here; only IsValid rejects
		/// it with Enum.IsDefined.
		/// </summary>
		public RuleTypes RuleTypeEnum => (RuleTypes)RuleType;

		[DataMember]
		public int? MinimumValue { get; set; }

		[DataMember]
		public int? NotOlderThanXDays { get; set; }
		
		[DataMember]
		public string Regex { get; set; }
		
		// JSON blob of rule configuration (used by the newer value-validation rule types).
		[DataMember]
		public string Parameters { get; set; }

		[DataMember]
		public int Severity { get; set; }
		/// <summary>
		/// Unchecked cast; IsValid does not check Severity, so an undefined value can reach
		/// callers.
		/// </summary>
		public Severities SeverityEnum => (Severities)Severity;

		// Optional override for how the record-save block treats this error.
		// Stored as int (nullable = "inherit the existing severity rules").
		[DataMember]
		public int? BlockOnError { get; set; }
		/// <summary>
		/// Null means no override; a non-null value is cast without a range check.
		/// </summary>
		public BlockOnErrorTypes? BlockOnErrorEnum => BlockOnError.HasValue ? (BlockOnErrorTypes)BlockOnError.Value : (BlockOnErrorTypes?)null;

		public enum Severities
		{
			Warning = 181470000,
			Error = 181470001,
		}

		// Mirrors dq_blockonerror; nullable int on the rule so "unset" = use the severity default
		public enum BlockOnErrorTypes
		{
			None        = 181470000, // never blocks the save (audit only)
			CreateOnly  = 181470001, // block when adding, allow edits to existing records
			UpdateOnly  = 181470002, // block when editing, allow creating new records
			CreateAndUpdate = 181470003, // block in both cases
		}

		/// <summary>
		/// Field is required only for value-based types, so LastModified, NumberOfActivities,
		/// LastActivity and Flow may leave it empty. Because &amp;&amp; binds tighter than ||, each
		/// type clause holds together: REGEX needs a pattern, MinLength and NumberOfActivities need
		/// MinimumValue &gt;= 0, and LastModified and LastActivity need NotOlderThanXDays &gt;= 0.
		/// All other types pass without any check of Parameters. A scope filter needs a schema name
		/// and an operator, plus a value unless the operator is IsEmpty or IsNotEmpty.
		/// </summary>
		public bool IsValid() => !String.IsNullOrWhiteSpace(Entity)
			&& (!IsFieldValueBasedRule || !String.IsNullOrWhiteSpace(Field))
			&& !String.IsNullOrWhiteSpace(RuleResultField)
			&& Enum.IsDefined(typeof(RuleTypes), RuleType)
			&& (RuleTypeEnum == RuleTypes.REGEX && !String.IsNullOrWhiteSpace(Regex)
				|| RuleTypeEnum == RuleTypes.MinLength && MinimumValue.HasValue && MinimumValue.Value >= 0
				|| RuleTypeEnum == RuleTypes.LastModified && NotOlderThanXDays.HasValue && NotOlderThanXDays.Value >= 0
				|| RuleTypeEnum == RuleTypes.NumberOfActivities && MinimumValue.HasValue && MinimumValue.Value >= 0
				|| RuleTypeEnum == RuleTypes.LastActivity && NotOlderThanXDays.HasValue && NotOlderThanXDays.Value >= 0
				|| RuleTypeEnum == RuleTypes.Flow
				|| RuleTypeEnum == RuleTypes.Required
				|| RuleTypeEnum == RuleTypes.MustBeEmpty
				|| RuleTypeEnum == RuleTypes.AllowedValues
				|| RuleTypeEnum == RuleTypes.DisallowedValues
				|| RuleTypeEnum == RuleTypes.NumberRange
				|| RuleTypeEnum == RuleTypes.DateWindow
				|| RuleTypeEnum == RuleTypes.MaxLength
				|| RuleTypeEnum == RuleTypes.MustNotContain
				|| RuleTypeEnum == RuleTypes.TextFormat
				|| RuleTypeEnum == RuleTypes.NoSurroundingWhitespace
				|| RuleTypeEnum == RuleTypes.SelectionCount
				|| RuleTypeEnum == RuleTypes.LookupTargetActive
				|| RuleTypeEnum == RuleTypes.FieldsMatch
				|| RuleTypeEnum == RuleTypes.FieldsDiffer
				|| RuleTypeEnum == RuleTypes.DateOrder
				|| RuleTypeEnum == RuleTypes.AtLeastOneOf)
			&& (!HasOnlyForFieldFilter
				|| OnlyForFieldSchemaName != null
					&& OnlyForFieldRule != null
					&& (OnlyForFieldValue != null
						|| OnlyForFieldRule == (int)OnlyForFieldRules.IsEmpty
						|| OnlyForFieldRule == (int)OnlyForFieldRules.IsNotEmpty));

		// Operators that compare against a typed (ordered or set) value rather than plain text.
		public static bool IsTypedScopeOperator(OnlyForFieldRules? rule) => rule == OnlyForFieldRules.NotEqual
			|| rule == OnlyForFieldRules.GreaterThan
			|| rule == OnlyForFieldRules.GreaterOrEqual
			|| rule == OnlyForFieldRules.LessThan
			|| rule == OnlyForFieldRules.LessOrEqual
			|| rule == OnlyForFieldRules.InSet
			|| rule == OnlyForFieldRules.NotInSet;

		[DataMember]
		public decimal WarningCredit { get; set; } = 0.5M;
		
		[DataMember]
		public bool PartOfScore { get; set; } = true;
		
		[DataMember]
		public decimal Weight { get; set; } = 1M;

		[DataMember]
		public bool BlockingConfirmed { get; set; } = true;

		/// <summary>
		/// DataContract deserialization runs no constructor or property initializer, so without
		/// this method PartOfScore, Weight and WarningCredit would come back false, 0 and 0 when
		/// the stored data omits them. It runs before any member is read, so values that are
		/// present still overwrite these.
		/// </summary>
		[OnDeserializing]
		void SetSerializationDefaults(StreamingContext context) {
			PartOfScore = true;
			Weight = 1M;
			WarningCredit = 0.5M;
		}

		[DataMember]
		public string ActivityTypeSchemaName { get; set; }
		
		[DataMember]
		public int? ActivityDirection { get; set; }
		
		public enum ActivityDirections
		{
			Both = 181470000,
			Incoming = 181470001,
			Outgoing = 181470002
		}
		
		[DataMember]
		public int? ActivityState { get; set; }
		
		public enum ActivityStates
		{
			Any = 181470000,
			OnlyActive = 181470001,
			OnlyInactive = 181470002
		}
		
		[DataMember]
		public Guid? OnlyForBusinessUnitId { get; set; }
		
		[DataMember]
		public Guid? OnlyForTeamId { get; set; }

		// Set whenever one of the "Only for records where..." options is present - including the
		// Is Empty / Is Not Empty variants, which need no OnlyForFieldValue.
		[DataMember]
		public bool HasOnlyForFieldFilter { get; set; }

		[DataMember]
		public string OnlyForFieldSchemaName { get; set; }
		
		[DataMember]
		public int? OnlyForFieldRule { get; set; }
		public OnlyForFieldRules? OnlyForFieldRuleEnum => OnlyForFieldRule.HasValue ? (OnlyForFieldRules)OnlyForFieldRule.Value : (OnlyForFieldRules?)null;
		
		public enum OnlyForFieldRules
		{
			ExactMatch = 181470000,
			Contains = 181470001,
			IsEmpty = 181470002,
			IsNotEmpty = 181470003,
			NotEqual = 181470004,
			GreaterThan = 181470005,
			GreaterOrEqual = 181470006,
			LessThan = 181470007,
			LessOrEqual = 181470008,
			InSet = 181470009,
			NotInSet = 181470010
		}
		
		[DataMember]
		public string OnlyForFieldValue { get; set; }
		
		[DataMember]
		public Guid[] IgnoreUsers { get; set; }
		
		[DataMember]
		public string ScoreField { get; set; }
		
		public bool HasScoreField() => !String.IsNullOrWhiteSpace(this.ScoreField);
		
		/// <summary>
		/// Filled on the first read of ParametersParsed; changing Parameters afterwards has no
		/// effect on this instance.
		/// </summary>
		private RuleParameters parsedParameters;

		public RuleParameters ParametersParsed {
			get {
				if (this.parsedParameters != null) return this.parsedParameters;

				if (!String.IsNullOrWhiteSpace(this.Parameters)) {
					// Malformed JSON is swallowed and ends up as an empty RuleParameters, so a bad
					// blob behaves like no parameters and never throws here.
					try {
						this.parsedParameters = DeserializeParameters(this.Parameters);
					} catch {
						this.parsedParameters = null;
					}
				}

				// The empty fallback is cached too, so later reads neither reparse nor return
				// null.
				return this.parsedParameters ?? (this.parsedParameters = new RuleParameters());
			}
		}

		// DataContractJsonSerializer (not Newtonsoft.Json) so the assembly needs no extra references.
		private static RuleParameters DeserializeParameters(string json) {
			using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
				// JSON keys are matched against the DataMember names on RuleParameters, for
				// example "maxLength" and not "MaxLength".
				return (RuleParameters)new DataContractJsonSerializer(typeof(RuleParameters)).ReadObject(stream);
			}
		}
	}

	// Typed wrapper around a raw attribute value, distinguishing "the attribute is absent"
	// from "the attribute is present but empty".
	public class RuleValue
	{
		// Raw SDK value: string (text/choice), EntityReference (lookup), bool (boolean), number (int/decimal/money), or an attribute collection object.
		public object Raw { get; private set; }
		public string Text { get; private set; }
		// True when the attribute itself was not found (null / absent) rather than being present-but-empty - rules can then fail open consistently.
		public bool IsAbsent { get; private set; }

		/// <summary>
		/// A null Raw is empty both for absent attributes and for present ones that are null;
		/// IsAbsent tells the two apart.
		/// </summary>
		public bool IsEmpty {
			get {
				if (Raw == null) return true;

				// Strings must be checked before IEnumerable, because a string enumerates its
				// characters and "   " would otherwise count as non-empty.
				var s = Raw as string;
				if (s != null) return String.IsNullOrWhiteSpace(s);

				if (Raw is Guid) return (Guid)Raw == Guid.Empty;

				var er = Raw as Microsoft.Xrm.Sdk.EntityReference;
				if (er != null) return er.Id == Guid.Empty;

				var ec = Raw as Microsoft.Xrm.Sdk.EntityCollection;
				if (ec != null) return ec.Entities == null || ec.Entities.Count == 0;

				var enumerable = Raw as System.Collections.IEnumerable;
				if (enumerable != null) {
					foreach (var _ in enumerable) return false; // has at least one entry
					return true;
				}

				// Numbers and booleans are never empty, so 0 and false count as values.
				return false;
			}
		}

		public RuleValue(object raw, string text, bool isAbsent = false) {
			this.Raw = raw;
			// Text is never null; callers can use it without a check.
			this.Text = text ?? String.Empty;
			this.IsAbsent = isAbsent;
		}

		public static RuleValue Absent() => new RuleValue(null, String.Empty, isAbsent: true);

		/// <summary>
		/// Not marked absent even for null text; then Raw is null, IsEmpty is true and IsAbsent is
		/// false.
		/// </summary>
		public static RuleValue FromText(string text) => new RuleValue(text, text, isAbsent: false);
	}

	// JSON-serialized bag of per-rule parameters, stored in the rule's Parameters field.
	// Keys are the camel-cased property names.
	[DataContract]
	public class RuleParameters
	{
		[DataMember(Name="allowedValues")]
		public string[] AllowedValues { get; set; } // AllowedValues / DisallowedValues

		[DataMember(Name="disallowedValues")]
		public string[] DisallowedValues { get; set; }

		[DataMember(Name="min")]
		public decimal? Min { get; set; } // NumberRange

		[DataMember(Name="max")]
		public decimal? Max { get; set; } // NumberRange

		[DataMember(Name="maxLength")]
		public int? MaxLength { get; set; } // MaxLength

		[DataMember(Name="mustNotContain")]
		public string[] MustNotContain { get; set; } // MustNotContain

		[DataMember(Name="format")]
		public string Format { get; set; } // TextFormat: email, phone, url

		[DataMember(Name="dateRule")]
		public string DateRule { get; set; } // DateWindow: outsideDays, within, future, notFuture, notPast

		[DataMember(Name="days")]
		public int? Days { get; set; } // DateWindow

		/// <summary>
		/// Missing in JSON means false, which gives OrdinalIgnoreCase comparisons.
		/// </summary>
		[DataMember(Name="caseSensitive")]
		public bool CaseSensitive { get; set; } // membership comparisons (allowed/disallowed values)

		// Cross-field rules (FieldsMatch, FieldsDiffer, DateOrder, AtLeastOneOf)

		// The second field compared against Field for FieldsMatch / FieldsDiffer / DateOrder
		[DataMember(Name="compareField")]
		public string CompareField { get; set; }

		// DateOrder only: the required order of Field relative to CompareField
		[DataMember(Name="dateOrder")]
		public string DateOrder { get; set; }

		// AtLeastOneOf only: require at least one of these fields to have a value
		[DataMember(Name="anyOfFields")]
		public string[] AnyOfFields { get; set; }


		public bool HasAllowedValues => this.AllowedValues != null && this.AllowedValues.Length > 0;
		public bool HasDisallowedValues => this.DisallowedValues != null && this.DisallowedValues.Length > 0;
		public bool HasMustNotContain => this.MustNotContain != null && this.MustNotContain.Length > 0;
		public bool HasCompareField => !String.IsNullOrWhiteSpace(this.CompareField);
		public bool HasAnyOfFields => this.AnyOfFields != null && this.AnyOfFields.Length > 0;

		public StringComparison Comparison => this.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

		/// <summary>
		/// Runs after all members are read. Null entries stay in AnyOfFields and whitespace-only
		/// ones become "", so readers still have to skip blanks.
		/// </summary>
		[OnDeserialized]
		void TrimFieldNames(StreamingContext context) {
			if (this.CompareField != null) {
				this.CompareField = this.CompareField.Trim();
			}

			if (this.AnyOfFields != null) {
				for (var i = 0; i < this.AnyOfFields.Length; i++) {
					if (this.AnyOfFields[i] != null) {
						this.AnyOfFields[i] = this.AnyOfFields[i].Trim();
					}
				}
			}
		}
	}

	// A plugin-maintained alternate representation of a phonetic field, stored as its OWN
	// column alongside the existing one instead of replacing it.
	//
	// An empty string is never stored: when no alternate value can be determined, nothing
	// is stored at all.
	public static class AlternatePhoneticColumn
	{
		// Builds the alternate column name from the primary field name: lower-cased and
		// suffixed with "_alt". If the result would be longer than MaxSchemaNameLength, the
		// base name is shortened so that the suffix still fits.
		public static string NameFor(string primaryPhoneticField)
		{
			// Blank input yields null, not a column name.
			if (String.IsNullOrWhiteSpace(primaryPhoneticField))
				return null;

			string baseName = primaryPhoneticField.Trim().ToLowerInvariant();
			// Length is measured after trimming and lower-casing. A 48-character name plus the
			// 4-character suffix gives 52, which is over 50, so the name is cut to 46 characters
			// and the result is exactly 50.
			if (baseName.Length + AlternatePhoneticColumn.Suffix.Length > AlternatePhoneticColumn.MaxSchemaNameLength)
				baseName = baseName.Substring(0, AlternatePhoneticColumn.MaxSchemaNameLength - AlternatePhoneticColumn.Suffix.Length);

			return baseName + AlternatePhoneticColumn.Suffix;
		}
		private const string Suffix = "_alt";

		public const int MaxSchemaNameLength = 50;

		// Given a row's (possibly empty) primary conversion and alternate conversion, returns what
		// should actually be stored in that row's alternate column: the alternate when present,
		// otherwise the primary. Never an empty string.
		//
		// Returns null when neither value is present.
		public static string ValueToStore(string primary, string alternate)
		{
			// IsNullOrEmpty and not IsNullOrWhiteSpace, so a whitespace-only alternate is stored
			// as it is. For example, ("SMT", "XMT") gives "XMT", ("SMT", "") gives "SMT", and ("",
			// null) gives null.
			if (!String.IsNullOrEmpty(alternate)) return alternate;
			if (!String.IsNullOrEmpty(primary)) return primary;
			return null;
		}
	}
}
