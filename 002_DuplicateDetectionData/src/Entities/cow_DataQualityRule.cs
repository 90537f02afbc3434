/*
 * Early-bound wrapper for "cow_dataqualityrule" records whose columns name a target entity and
 * field, a rule type, severity, blocking settings, scope filters (business unit, team, a field and
 * value), limits such as a regex, a minimum value and a number of days, and bulk-update progress.
 * The key is mirrored into the entity Id through linked setters; every other property reads or
 * writes the attribute collection directly, and statecode alone converts between the stored
 * OptionSetValue and the cow_DataQualityRuleState enum. The nested Fields class gives column-name
 * constants for building queries.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_dataqualityrule")]
	public partial class cow_DataQualityRule : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Covers only some columns; the rest are reached through the property attributes or
		/// literal names, and every constant must match the string used by the matching property.
		/// </summary>
		public static class Fields
		{
			public const string cow_BlockOnError = "cow_blockonerror";
			/// <summary>
			/// cow_BlockingConfirmed is a Nullable&lt;bool&gt; while cow_BlockOnError is an
			/// OptionSetValue, so the two are read with different types despite similar names.
			/// </summary>
			public const string cow_BlockingConfirmed = "cow_blockingconfirmed";
			public const string cow_EntitySchemaName = "cow_entityschemaname";
			public const string cow_FieldSchemaName = "cow_fieldschemaname";
			public const string cow_RuleType = "cow_ruletype";
			public const string cow_Severity = "cow_severity";
			public const string cow_name = "cow_name";
		}

		public cow_DataQualityRule() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_dataqualityrule";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_dataqualityruleid")]
		public System.Nullable<System.Guid> cow_DataQualityRuleId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_dataqualityruleid"); }
			set
			{
				// Writing the key updates base.Id as well; a null key sets Id to Guid.Empty so no
				// earlier Id survives.
				this.SetAttributeValue("cow_dataqualityruleid", value);
				if (value.HasValue)
				{
					base.Id = value.Value;
				}
				else
				{
					base.Id = System.Guid.Empty;
				}
			}
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_dataqualityruleid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Setting Id stores "cow_dataqualityruleid" too; reading returns base.Id.
			set { this.cow_DataQualityRuleId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_activitydirection")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_ActivityDirection
		{
			// Option values in this class are stored as bare integers; none except statecode is
			// mapped to an enum.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_activitydirection"); }
			set { this.SetAttributeValue("cow_activitydirection", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_activitystate")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_ActivityState
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_activitystate"); }
			set { this.SetAttributeValue("cow_activitystate", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_activitytypeschemaname")]
		public string cow_ActivityTypeSchemaName
		{
			get { return this.GetAttributeValue<string>("cow_activitytypeschemaname"); }
			set { this.SetAttributeValue("cow_activitytypeschemaname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_blockingconfirmed")]
		public System.Nullable<bool> cow_BlockingConfirmed
		{
			// Null means the column is absent or empty, which callers must not read as false.
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_blockingconfirmed"); }
			set { this.SetAttributeValue("cow_blockingconfirmed", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_blockonerror")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_BlockOnError
		{
			// Unlike cow_BlockingConfirmed, this is a choice column, so its integer must be
			// compared rather than a bool.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_blockonerror"); }
			set { this.SetAttributeValue("cow_blockonerror", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_bulkupdateprogress")]
		public string cow_BulkUpdateProgress
		{
			// Progress is stored as free text with no format enforced here.
			get { return this.GetAttributeValue<string>("cow_bulkupdateprogress"); }
			set { this.SetAttributeValue("cow_bulkupdateprogress", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_bulkupdatestatus")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_BulkUpdateStatus
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_bulkupdatestatus"); }
			set { this.SetAttributeValue("cow_bulkupdatestatus", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_entityschemaname")]
		public string cow_EntitySchemaName
		{
			get { return this.GetAttributeValue<string>("cow_entityschemaname"); }
			set { this.SetAttributeValue("cow_entityschemaname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_existingdataupdaterequired")]
		public System.Nullable<bool> cow_ExistingDataUpdateRequired
		{
			// Three-state: true, false, or null when the column is not in the collection.
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_existingdataupdaterequired"); }
			set { this.SetAttributeValue("cow_existingdataupdaterequired", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_fieldschemaname")]
		public string cow_FieldSchemaName
		{
			get { return this.GetAttributeValue<string>("cow_fieldschemaname"); }
			set { this.SetAttributeValue("cow_fieldschemaname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_minimumvalue")]
		public System.Nullable<int> cow_MinimumValue
		{
			// Nullable so an unset limit differs from zero; no range check is made.
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_minimumvalue"); }
			set { this.SetAttributeValue("cow_minimumvalue", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_name")]
		public string cow_name
		{
			get { return this.GetAttributeValue<string>("cow_name"); }
			set { this.SetAttributeValue("cow_name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_notolderthanxdays")]
		public System.Nullable<int> cow_NotOlderThanXDays
		{
			// Nullable int; zero and null are distinct values, and negative numbers are stored
			// unchanged.
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_notolderthanxdays"); }
			set { this.SetAttributeValue("cow_notolderthanxdays", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_onlyforbusinessunitid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_OnlyForBusinessUnitId
		{
			// Scope lookups return null when unset, carrying the target table name and id when
			// present.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_onlyforbusinessunitid"); }
			set { this.SetAttributeValue("cow_onlyforbusinessunitid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_onlyforfieldrule")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_OnlyForFieldRule
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_onlyforfieldrule"); }
			set { this.SetAttributeValue("cow_onlyforfieldrule", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_onlyforfieldschemaname")]
		public string cow_OnlyForFieldSchemaName
		{
			// Together with cow_OnlyForFieldValue, names a column and a value as plain strings;
			// neither is checked against the entity's columns here.
			get { return this.GetAttributeValue<string>("cow_onlyforfieldschemaname"); }
			set { this.SetAttributeValue("cow_onlyforfieldschemaname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_onlyforfieldvalue")]
		public string cow_OnlyForFieldValue
		{
			get { return this.GetAttributeValue<string>("cow_onlyforfieldvalue"); }
			set { this.SetAttributeValue("cow_onlyforfieldvalue", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_onlyforteamid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_OnlyForTeamId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_onlyforteamid"); }
			set { this.SetAttributeValue("cow_onlyforteamid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_parameters")]
		public string cow_Parameters
		{
			// Kept as one unparsed string; any structure inside it is left to the reader.
			get { return this.GetAttributeValue<string>("cow_parameters"); }
			set { this.SetAttributeValue("cow_parameters", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_primaryidattribute")]
		public string cow_PrimaryIdAttribute
		{
			get { return this.GetAttributeValue<string>("cow_primaryidattribute"); }
			set { this.SetAttributeValue("cow_primaryidattribute", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_regex")]
		public string cow_Regex
		{
			// The pattern is stored as text and is not compiled or validated when set.
			get { return this.GetAttributeValue<string>("cow_regex"); }
			set { this.SetAttributeValue("cow_regex", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_ruleresultfielddisplayname")]
		public string cow_RuleResultFieldDisplayName
		{
			get { return this.GetAttributeValue<string>("cow_ruleresultfielddisplayname"); }
			set { this.SetAttributeValue("cow_ruleresultfielddisplayname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_ruleresultfieldschemaname")]
		public string cow_RuleResultFieldSchemaName
		{
			get { return this.GetAttributeValue<string>("cow_ruleresultfieldschemaname"); }
			// Only a schema name string; nothing here confirms such a column exists.
			set { this.SetAttributeValue("cow_ruleresultfieldschemaname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_ruletype")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_RuleType
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_ruletype"); }
			// Raw option integer with no enum mapping in this class.
			set { this.SetAttributeValue("cow_ruletype", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_severity")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_Severity
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_severity"); }
			set { this.SetAttributeValue("cow_severity", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("statecode")]
		public System.Nullable<DuplicateDetection.Data.cow_DataQualityRuleState> statecode
		{
			get
			{
				// Read as OptionSetValue first because that is how the choice sits in the
				// attribute collection; the enum is built from its Value.
				Microsoft.Xrm.Sdk.OptionSetValue optionSet = this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("statecode");
				if ((optionSet != null))
				{
					// Enum.ToObject does not check that the integer is a defined member, so an
					// unknown value such as 7 yields (cow_DataQualityRuleState)7 instead of an
					// exception.
					return ((DuplicateDetection.Data.cow_DataQualityRuleState)(System.Enum.ToObject(typeof(DuplicateDetection.Data.cow_DataQualityRuleState), optionSet.Value)));
				}
				else
				{
					// A missing column gives null, not a default enum member.
					return null;
				}
			}
			set
			{
				if ((value == null))
				{
					// Stores an explicit null under "statecode" rather than removing the key, so
					// the column stays in the collection.
					this.SetAttributeValue("statecode", null);
				}
				else
				{
					// Casts the enum to its integer and wraps it, so a member with value 1 is
					// stored as OptionSetValue(1).
					this.SetAttributeValue("statecode", new Microsoft.Xrm.Sdk.OptionSetValue(((int)(value))));
				}
			}
		}
	}
}
#pragma warning restore CS1591
