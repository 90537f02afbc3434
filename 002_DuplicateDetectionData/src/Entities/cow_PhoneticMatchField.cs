#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_phoneticmatchfield")]
	public partial class cow_PhoneticMatchField : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Column names as constants, for building queries and column sets without retyping
		/// strings. Only the attributes listed here have a constant, so a column such as
		/// cow_bulkupdateprogress is named only in its property's literal.
		/// </summary>
		public static class Fields
		{
			public const string cow_AlternateFieldSchemaName = "cow_alternatefieldschemaname";
			public const string cow_EntitySchemaName = "cow_entityschemaname";
			public const string cow_ExistingDataUpdateRequired = "cow_existingdataupdaterequired";
			public const string cow_FieldSchemaName = "cow_fieldschemaname";
			public const string cow_KeyOptions = "cow_keyoptions";
			public const string cow_KeyRegion = "cow_keyregion";
			public const string cow_KeyType = "cow_keytype";
			public const string cow_Language = "cow_language";
			public const string cow_PhoneticFieldDisplayName = "cow_phoneticfielddisplayname";
			public const string cow_PhoneticFieldSchemaName = "cow_phoneticfieldschemaname";
			public const string cow_PrimaryIdAttribute = "cow_primaryidattribute";
			public const string cow_name = "cow_name";
			public const string statecode = "statecode";
		}

		/// <summary>
		/// Passing EntityLogicalName to the base sets LogicalName, so a new instance can go to
		/// Create or Update without naming the table again.
		/// </summary>
		public cow_PhoneticMatchField() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_phoneticmatchfield";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_phoneticmatchfieldid")]
		public System.Nullable<System.Guid> cow_PhoneticMatchFieldId
		{
			// A row without a cow_phoneticmatchfieldid attribute reads as null, because
			// GetAttributeValue returns the type's default for a missing key.
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_phoneticmatchfieldid"); }
			set
			{
				// The column is written first and then mirrored into Entity.Id, so both views of
				// the key agree. Assigning null stores null in the column and resets Id to
				// Guid.Empty.
				this.SetAttributeValue("cow_phoneticmatchfieldid", value);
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

		/// <summary>
		/// Overriding Id routes every assignment through cow_PhoneticMatchFieldId, so setting Id
		/// also writes the key column. The getter returns base.Id, which that setter keeps current.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_phoneticmatchfieldid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.cow_PhoneticMatchFieldId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_alternatefieldschemaname")]
		public string cow_AlternateFieldSchemaName
		{
			get { return this.GetAttributeValue<string>("cow_alternatefieldschemaname"); }
			set { this.SetAttributeValue("cow_alternatefieldschemaname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_bulkupdateprogress")]
		public string cow_BulkUpdateProgress
		{
			get { return this.GetAttributeValue<string>("cow_bulkupdateprogress"); }
			set { this.SetAttributeValue("cow_bulkupdateprogress", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_bulkupdatestatus")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_BulkUpdateStatus
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_bulkupdatestatus"); }
			set { this.SetAttributeValue("cow_bulkupdatestatus", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_entitydisplayname")]
		public string cow_EntityDisplayName
		{
			get { return this.GetAttributeValue<string>("cow_entitydisplayname"); }
			set { this.SetAttributeValue("cow_entitydisplayname", value); }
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
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_existingdataupdaterequired"); }
			set { this.SetAttributeValue("cow_existingdataupdaterequired", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_fielddisplayname")]
		public string cow_FieldDisplayName
		{
			get { return this.GetAttributeValue<string>("cow_fielddisplayname"); }
			set { this.SetAttributeValue("cow_fielddisplayname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_fieldschemaname")]
		public string cow_FieldSchemaName
		{
			get { return this.GetAttributeValue<string>("cow_fieldschemaname"); }
			set { this.SetAttributeValue("cow_fieldschemaname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_keyoptions")]
		public string cow_KeyOptions
		{
			get { return this.GetAttributeValue<string>("cow_keyoptions"); }
			set { this.SetAttributeValue("cow_keyoptions", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_keyregion")]
		public string cow_KeyRegion
		{
			get { return this.GetAttributeValue<string>("cow_keyregion"); }
			set { this.SetAttributeValue("cow_keyregion", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_keytype")]
		public System.Nullable<int> cow_KeyType
		{
			// The column holds an OptionSetValue but is exposed as its int. The null-conditional
			// gives null when the column is missing and otherwise its Value, so a stored
			// OptionSetValue(2) reads as 2.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_keytype")?.Value; }
			// The int is wrapped back into a new OptionSetValue: assigning 2 stores
			// OptionSetValue(2), while assigning null stores null rather than an empty option.
			set { this.SetAttributeValue("cow_keytype", value.HasValue ? new Microsoft.Xrm.Sdk.OptionSetValue(value.Value) : null); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_language")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_Language
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_language"); }
			set { this.SetAttributeValue("cow_language", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_name")]
		public string cow_name
		{
			get { return this.GetAttributeValue<string>("cow_name"); }
			set { this.SetAttributeValue("cow_name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_phoneticfielddisplayname")]
		public string cow_PhoneticFieldDisplayName
		{
			get { return this.GetAttributeValue<string>("cow_phoneticfielddisplayname"); }
			set { this.SetAttributeValue("cow_phoneticfielddisplayname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_phoneticfieldschemaname")]
		public string cow_PhoneticFieldSchemaName
		{
			get { return this.GetAttributeValue<string>("cow_phoneticfieldschemaname"); }
			set { this.SetAttributeValue("cow_phoneticfieldschemaname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_primaryidattribute")]
		public string cow_PrimaryIdAttribute
		{
			get { return this.GetAttributeValue<string>("cow_primaryidattribute"); }
			set { this.SetAttributeValue("cow_primaryidattribute", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_refillall")]
		public System.Nullable<bool> cow_RefillAll
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_refillall"); }
			set { this.SetAttributeValue("cow_refillall", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("statecode")]
		public System.Nullable<DuplicateDetection.Data.cow_PhoneticMatchFieldState> statecode
		{
			get
			{
				// A missing column gives null. Otherwise Enum.ToObject turns the stored number
				// into the state enum without checking that it is a defined member, so an unlisted
				// number still yields an enum value instead of throwing.
				Microsoft.Xrm.Sdk.OptionSetValue optionSet = this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("statecode");
				if ((optionSet != null))
				{
					return ((DuplicateDetection.Data.cow_PhoneticMatchFieldState)(System.Enum.ToObject(typeof(DuplicateDetection.Data.cow_PhoneticMatchFieldState), optionSet.Value)));
				}
				else
				{
					return null;
				}
			}
			set
			{
				// Null clears the column. Otherwise the enum's underlying int is wrapped in a new
				// OptionSetValue, the form the platform stores for state.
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
