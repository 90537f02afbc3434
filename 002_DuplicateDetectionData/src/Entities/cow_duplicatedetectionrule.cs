/*
 * Holds the configuration of one duplicate detection rule as typed properties over the SDK Entity.
 * The configuration covers source and target tables, filtering views and FetchXML text, numeric
 * bars, manual and automatic merge options, run-as settings, stored metadata and layout text, and
 * state. Every property is a thin wrapper that reads or writes the Attributes collection under a
 * fixed logical name, so assignments change only the in-memory record until a caller sends it to
 * the service. The key property and the overridden Id keep the key column and Entity.Id in step.
 * statecode converts between the stored option value and the cow_duplicatedetectionruleState enum.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_duplicatedetectionrule")]
	public partial class cow_duplicatedetectionrule : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Constant logical names for queries and column sets. Constant names and property names
		/// differ in places: Fields.cow_FilteringFetchXml and Fields.cow_FilteringView name the
		/// columns behind the properties cow_FilteringFetchXML and cow_filteringview, and
		/// Fields.cow_Name matches the property cow_name. Only the string values matter to the
		/// service, and each must stay equal to the name in the matching attribute.
		/// </summary>
		public static class Fields
		{
			public const string cow_AllowSaveDuplicate = "cow_allowsaveduplicate";
			public const string cow_AutoMergeBackgroundSettings = "cow_automergebackgroundsettings";
			public const string cow_EntityFilter = "cow_entityfilter";
			public const string cow_FilteringFetchXml = "cow_filteringfetchxml";
			public const string cow_FilteringView = "cow_filteringview";
			public const string cow_HighBar = "cow_highbar";
			public const string cow_ImportNote = "cow_importnote";
			public const string cow_IncludeInactive = "cow_includeinactive";
			public const string cow_Name = "cow_name";
			public const string cow_ResultView = "cow_resultview";
			public const string cow_ResultViewId = "cow_resultviewid";
			public const string cow_ReviewBar = "cow_reviewbar";
			public const string cow_RunAsSystem = "cow_runassystem";
			public const string cow_RunAsUserId = "cow_runasuserid";
			public const string cow_SourceEntity = "cow_sourceentity";
			public const string cow_TargetEntity = "cow_targetentity";
			public const string cow_TargetFilter = "cow_targetfilter";
			public const string cow_TargetFilteringFetchXml = "cow_targetfilteringfetchxml";
			public const string cow_TargetFilteringView = "cow_targetfilteringview";
			public const string cow_Trigger = "cow_trigger";
		}

		/// <summary>
		/// Passing EntityLogicalName sets LogicalName at construction. Without it, a new instance
		/// could not be sent to Create or used as a ToEntity target.
		/// </summary>
		public cow_duplicatedetectionrule() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_duplicatedetectionrule";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionruleid")]
		public System.Nullable<System.Guid> cow_duplicatedetectionruleId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_duplicatedetectionruleid"); }
			set
			{
				// Writes the key column, then mirrors it into base.Id. Assigning a Guid g makes
				// both the column and Id equal g. Assigning null stores a null column value and
				// sets Id to Guid.Empty.
				this.SetAttributeValue("cow_duplicatedetectionruleid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionruleid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// The setter routes through the typed key property so both stores change together. The
			// getter reads only base.Id, so writing the key column directly through Attributes
			// leaves Id unchanged.
			set { this.cow_duplicatedetectionruleId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_allowsaveduplicate")]
		public System.Nullable<bool> cow_AllowSaveDuplicate
		{
			// Nullable bool that reads null when unset. A check of == true treats unset like
			// false, while a check of == false does not match unset.
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_allowsaveduplicate"); }
			set { this.SetAttributeValue("cow_allowsaveduplicate", value); }
		}

		/// <summary>
		/// cow_AutoMergeBackgroundSettings and cow_AutoMergeSettings hold text that is not
		/// interpreted here. The flags cow_AutoMergeConfigured and
		/// cow_BackgroundAutoMergeConfigured are separate columns, and nothing in this class sets a
		/// flag from the text or the text from a flag.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_automergebackgroundsettings")]
		public string cow_AutoMergeBackgroundSettings
		{
			get { return this.GetAttributeValue<string>("cow_automergebackgroundsettings"); }
			set { this.SetAttributeValue("cow_automergebackgroundsettings", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_automergeconfigured")]
		public System.Nullable<bool> cow_AutoMergeConfigured
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_automergeconfigured"); }
			set { this.SetAttributeValue("cow_automergeconfigured", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_automergesettings")]
		public string cow_AutoMergeSettings
		{
			get { return this.GetAttributeValue<string>("cow_automergesettings"); }
			set { this.SetAttributeValue("cow_automergesettings", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_backgroundautomergeconfigured")]
		public System.Nullable<bool> cow_BackgroundAutoMergeConfigured
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_backgroundautomergeconfigured"); }
			set { this.SetAttributeValue("cow_backgroundautomergeconfigured", value); }
		}

		/// <summary>
		/// cow_EntityFilter and cow_TargetFilter come back as raw OptionSetValue with no enum
		/// mapping. Code compares .Value against numbers and gets null when the option is not set.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_entityfilter")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_EntityFilter
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_entityfilter"); }
			set { this.SetAttributeValue("cow_entityfilter", value); }
		}

		/// <summary>
		/// The FetchXML and view columns are stored as plain strings. Nothing here parses or
		/// validates the XML, so malformed text is not detected by this class.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_filteringfetchxml")]
		public string cow_FilteringFetchXML
		{
			get { return this.GetAttributeValue<string>("cow_filteringfetchxml"); }
			set { this.SetAttributeValue("cow_filteringfetchxml", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_filteringview")]
		public string cow_filteringview
		{
			get { return this.GetAttributeValue<string>("cow_filteringview"); }
			set { this.SetAttributeValue("cow_filteringview", value); }
		}

		/// <summary>
		/// cow_HighBar and cow_ReviewBar read as null rather than 0 when absent. No range, and no
		/// ordering between the two, is enforced here.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_highbar")]
		public System.Nullable<int> cow_HighBar
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_highbar"); }
			set { this.SetAttributeValue("cow_highbar", value); }
		}

		/// <summary>
		/// Held as one string. This class does not split it into separate entries.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_ignoreuserslist")]
		public string cow_Ignoreuserslist
		{
			get { return this.GetAttributeValue<string>("cow_ignoreuserslist"); }
			set { this.SetAttributeValue("cow_ignoreuserslist", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_includeinactive")]
		public System.Nullable<bool> cow_IncludeInactive
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_includeinactive"); }
			set { this.SetAttributeValue("cow_includeinactive", value); }
		}

		/// <summary>
		/// cow_LayoutXML and cow_MetadataXML are plain strings. cow_UpdateMetadata is a separate
		/// flag, and nothing here rewrites the metadata text when that flag is set.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_layoutxml")]
		public string cow_LayoutXML
		{
			get { return this.GetAttributeValue<string>("cow_layoutxml"); }
			set { this.SetAttributeValue("cow_layoutxml", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_manualmergeextralogging")]
		public System.Nullable<bool> cow_ManualMergeExtraLogging
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_manualmergeextralogging"); }
			set { this.SetAttributeValue("cow_manualmergeextralogging", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_manualmergefilterview")]
		public string cow_ManualMergeFilterView
		{
			get { return this.GetAttributeValue<string>("cow_manualmergefilterview"); }
			set { this.SetAttributeValue("cow_manualmergefilterview", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_manualmergefilterviewfetchxml")]
		public string cow_ManualMergeFilterViewFetchXML
		{
			get { return this.GetAttributeValue<string>("cow_manualmergefilterviewfetchxml"); }
			set { this.SetAttributeValue("cow_manualmergefilterviewfetchxml", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_manualmergefilterviewfields")]
		public string cow_ManualMergeFilterViewFields
		{
			get { return this.GetAttributeValue<string>("cow_manualmergefilterviewfields"); }
			set { this.SetAttributeValue("cow_manualmergefilterviewfields", value); }
		}

		/// <summary>
		/// The three cow_ManualMergeSkip flags and cow_ManualMergeExtraLogging are independent
		/// nullable columns. Each reads null when unset.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_manualmergeskipasyncplugins")]
		public System.Nullable<bool> cow_ManualMergeSkipAsyncPlugins
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_manualmergeskipasyncplugins"); }
			set { this.SetAttributeValue("cow_manualmergeskipasyncplugins", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_manualmergeskippowerautomate")]
		public System.Nullable<bool> cow_ManualMergeSkipPowerAutomate
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_manualmergeskippowerautomate"); }
			set { this.SetAttributeValue("cow_manualmergeskippowerautomate", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_manualmergeskipsyncplugins")]
		public System.Nullable<bool> cow_ManualMergeSkipSyncPlugins
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_manualmergeskipsyncplugins"); }
			set { this.SetAttributeValue("cow_manualmergeskipsyncplugins", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_metadataxml")]
		public string cow_MetadataXML
		{
			get { return this.GetAttributeValue<string>("cow_metadataxml"); }
			set { this.SetAttributeValue("cow_metadataxml", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_name")]
		public string cow_name
		{
			get { return this.GetAttributeValue<string>("cow_name"); }
			set { this.SetAttributeValue("cow_name", value); }
		}

		/// <summary>
		/// cow_PrimaryIdAttribute and cow_SourcePrimaryIdAttribute are distinct columns. Assigning
		/// one does not update the other.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_primaryidattribute")]
		public string cow_PrimaryIdAttribute
		{
			get { return this.GetAttributeValue<string>("cow_primaryidattribute"); }
			set { this.SetAttributeValue("cow_primaryidattribute", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_registerformscripts")]
		public System.Nullable<bool> cow_RegisterFormScripts
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_registerformscripts"); }
			set { this.SetAttributeValue("cow_registerformscripts", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_resultview")]
		public string cow_ResultView
		{
			get { return this.GetAttributeValue<string>("cow_resultview"); }
			set { this.SetAttributeValue("cow_resultview", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_resultviewid")]
		public string cow_ResultViewId
		{
			get { return this.GetAttributeValue<string>("cow_resultviewid"); }
			set { this.SetAttributeValue("cow_resultviewid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_reviewbar")]
		public System.Nullable<int> cow_ReviewBar
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_reviewbar"); }
			set { this.SetAttributeValue("cow_reviewbar", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_runassystem")]
		public System.Nullable<bool> cow_RunAsSystem
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_runassystem"); }
			set { this.SetAttributeValue("cow_runassystem", value); }
		}

		/// <summary>
		/// Lookup holding the user table's logical name and a record Guid. cow_RunAsSystem is a
		/// separate flag, and this class applies no precedence between the two.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_runasuserid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_RunAsUserId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_runasuserid"); }
			set { this.SetAttributeValue("cow_runasuserid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_sourceentity")]
		public string cow_SourceEntity
		{
			get { return this.GetAttributeValue<string>("cow_sourceentity"); }
			set { this.SetAttributeValue("cow_sourceentity", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_sourceorganizationowned")]
		public System.Nullable<bool> cow_SourceOrganizationOwned
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_sourceorganizationowned"); }
			set { this.SetAttributeValue("cow_sourceorganizationowned", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_sourceprimaryfield")]
		public string cow_SourcePrimaryField
		{
			get { return this.GetAttributeValue<string>("cow_sourceprimaryfield"); }
			set { this.SetAttributeValue("cow_sourceprimaryfield", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_sourceprimaryidattribute")]
		public string cow_SourcePrimaryIdAttribute
		{
			get { return this.GetAttributeValue<string>("cow_sourceprimaryidattribute"); }
			set { this.SetAttributeValue("cow_sourceprimaryidattribute", value); }
		}

		/// <summary>
		/// cow_SourceTypeCode and cow_TargetTypeCode are nullable ints, separate from the
		/// cow_SourceEntity and cow_TargetEntity name strings. Nothing here keeps a code and its
		/// name in agreement.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_sourcetypecode")]
		public System.Nullable<int> cow_SourceTypeCode
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_sourcetypecode"); }
			set { this.SetAttributeValue("cow_sourcetypecode", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_storemergedwithonmergedrecord")]
		public System.Nullable<bool> cow_StoreMergedWithOnMergedRecord
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_storemergedwithonmergedrecord"); }
			set { this.SetAttributeValue("cow_storemergedwithonmergedrecord", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_targetentity")]
		public string cow_TargetEntity
		{
			get { return this.GetAttributeValue<string>("cow_targetentity"); }
			set { this.SetAttributeValue("cow_targetentity", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_targetfilter")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_TargetFilter
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_targetfilter"); }
			set { this.SetAttributeValue("cow_targetfilter", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_targetfilteringfetchxml")]
		public string cow_TargetFilteringFetchXML
		{
			get { return this.GetAttributeValue<string>("cow_targetfilteringfetchxml"); }
			set { this.SetAttributeValue("cow_targetfilteringfetchxml", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_targetfilteringview")]
		public string cow_TargetFilteringView
		{
			get { return this.GetAttributeValue<string>("cow_targetfilteringview"); }
			set { this.SetAttributeValue("cow_targetfilteringview", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_targetprimaryfield")]
		public string cow_TargetPrimaryField
		{
			get { return this.GetAttributeValue<string>("cow_targetprimaryfield"); }
			set { this.SetAttributeValue("cow_targetprimaryfield", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_targettypecode")]
		public System.Nullable<int> cow_TargetTypeCode
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_targettypecode"); }
			set { this.SetAttributeValue("cow_targettypecode", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_updatemetadata")]
		public System.Nullable<bool> cow_UpdateMetadata
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_updatemetadata"); }
			set { this.SetAttributeValue("cow_updatemetadata", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("statecode")]
		public System.Nullable<DuplicateDetection.Data.cow_duplicatedetectionruleState> statecode
		{
			get
			{
				// Converts the raw option with Enum.ToObject, which does not reject numbers
				// outside the declared members. For example, a stored value of 5 yields an enum
				// instance with underlying value 5. A missing statecode yields null.
				Microsoft.Xrm.Sdk.OptionSetValue optionSet = this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("statecode");
				if ((optionSet != null))
				{
					return ((DuplicateDetection.Data.cow_duplicatedetectionruleState)(System.Enum.ToObject(typeof(DuplicateDetection.Data.cow_duplicatedetectionruleState), optionSet.Value)));
				}
				else
				{
					return null;
				}
			}
			set
			{
				// Null writes a null statecode value. Otherwise the enum is cast to its underlying
				// int and wrapped, so a value whose underlying number is 0 is stored as
				// OptionSetValue(0).
				if ((value == null))
				{
					this.SetAttributeValue("statecode", null);
				}
				else
				{
					this.SetAttributeValue("statecode", new Microsoft.Xrm.Sdk.OptionSetValue(((int)(value))));
				}
			}
		}
	}
}
#pragma warning restore CS1591
