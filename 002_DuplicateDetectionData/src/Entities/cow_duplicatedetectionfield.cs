/*
 * Describes one comparison field of a duplicate detection rule as a typed
 * cow_duplicatedetectionfield entity. It names a source and a target column and holds
 * text-normalising flags, comparison options, a match group and weight, and a lookup to the owning
 * rule. Every property reads or writes the Attributes collection by logical name. statecode is
 * exposed as the cow_duplicatedetectionfieldState enum, which is converted to and from the stored
 * option value on each access.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_duplicatedetectionfield")]
	public partial class cow_duplicatedetectionfield : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Lists every column this class maps except the key and cow_datetimebahavior. Some
		/// constant names differ in letter case from the property names, but only the string values
		/// reach the service.
		/// </summary>
		public static class Fields
		{
			public const string cow_CompareBlankValues = "cow_compareblankvalues";
			public const string cow_CompareLookupsAsText = "cow_comparelookupsastext";
			public const string cow_DuplicateDetectionRuleId = "cow_duplicatedetectionruleid";
			public const string cow_FieldType = "cow_fieldtype";
			public const string cow_IgnoreWords = "cow_ignorewords";
			public const string cow_MatchGroup = "cow_matchgroup";
			public const string cow_MatchWeight = "cow_matchweight";
			public const string cow_RemoveWhiteSpace = "cow_removewhitespace";
			public const string cow_SourceField = "cow_sourcefield";
			public const string cow_TargetField = "cow_targetfield";
			public const string cow_TextComparison = "cow_textcomparison";
			public const string cow_TextComparisonN = "cow_textcomparisonn";
			public const string cow_TrimText = "cow_trimtext";
			public const string statecode = "statecode";
		}

		/// <summary>
		/// Passing EntityLogicalName sets LogicalName up front, so the instance is valid for Create
		/// or as a ToEntity target.
		/// </summary>
		public cow_duplicatedetectionfield() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_duplicatedetectionfield";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionfieldid")]
		public System.Nullable<System.Guid> cow_duplicatedetectionfieldId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_duplicatedetectionfieldid"); }
			set
			{
				this.SetAttributeValue("cow_duplicatedetectionfieldid", value);
				// Keeps base.Id equal to the key column. For example, assigning null writes a null
				// column value and resets Id to Guid.Empty.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionfieldid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Assigning Id goes through the typed key setter, so both the column and base.Id are
			// updated. Reading Id returns base.Id only.
			set { this.cow_duplicatedetectionfieldId = value; }
		}

		/// <summary>
		/// Each flag here is a nullable bool that reads null when the column is absent. A test of
		/// == true therefore treats unset like false, while a test of == false does not match
		/// unset.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_compareblankvalues")]
		public System.Nullable<bool> cow_CompareBlankValues
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_compareblankvalues"); }
			set { this.SetAttributeValue("cow_compareblankvalues", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_comparelookupsastext")]
		public System.Nullable<bool> cow_CompareLookupsAsText
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_comparelookupsastext"); }
			set { this.SetAttributeValue("cow_comparelookupsastext", value); }
		}

		/// <summary>
		/// Held as plain text. This class does not parse or validate its content.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_datetimebahavior")]
		public string cow_DateTimeBahavior
		{
			get { return this.GetAttributeValue<string>("cow_datetimebahavior"); }
			set { this.SetAttributeValue("cow_datetimebahavior", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionruleid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_DuplicateDetectionRuleId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_duplicatedetectionruleid"); }
			set { this.SetAttributeValue("cow_duplicatedetectionruleid", value); }
		}

		/// <summary>
		/// cow_FieldType and cow_TextComparison come back as raw OptionSetValue with no enum
		/// mapping. Callers compare .Value against numbers and must handle null.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_fieldtype")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_FieldType
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_fieldtype"); }
			set { this.SetAttributeValue("cow_fieldtype", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_ignorewords")]
		public string cow_IgnoreWords
		{
			get { return this.GetAttributeValue<string>("cow_ignorewords"); }
			set { this.SetAttributeValue("cow_ignorewords", value); }
		}

		/// <summary>
		/// cow_MatchGroup and cow_MatchWeight read as null, not 0, when the column is absent. No
		/// range is enforced here.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_matchgroup")]
		public System.Nullable<int> cow_MatchGroup
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_matchgroup"); }
			set { this.SetAttributeValue("cow_matchgroup", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_matchweight")]
		public System.Nullable<int> cow_MatchWeight
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_matchweight"); }
			set { this.SetAttributeValue("cow_matchweight", value); }
		}

		/// <summary>
		/// The property name cow_RemoveWhitespace differs in case from Fields.cow_RemoveWhiteSpace,
		/// but both address the column cow_removewhitespace.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_removewhitespace")]
		public System.Nullable<bool> cow_RemoveWhitespace
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_removewhitespace"); }
			set { this.SetAttributeValue("cow_removewhitespace", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_sourcefield")]
		public string cow_SourceField
		{
			get { return this.GetAttributeValue<string>("cow_sourcefield"); }
			set { this.SetAttributeValue("cow_sourcefield", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_targetfield")]
		public string cow_TargetField
		{
			get { return this.GetAttributeValue<string>("cow_targetfield"); }
			set { this.SetAttributeValue("cow_targetfield", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_textcomparison")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_TextComparison
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_textcomparison"); }
			set { this.SetAttributeValue("cow_textcomparison", value); }
		}

		/// <summary>
		/// A nullable int kept apart from the cow_TextComparison option. Nothing here ties the two
		/// values together.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_textcomparisonn")]
		public System.Nullable<int> cow_TextComparisonN
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_textcomparisonn"); }
			set { this.SetAttributeValue("cow_textcomparisonn", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_trimtext")]
		public System.Nullable<bool> cow_TrimText
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_trimtext"); }
			set { this.SetAttributeValue("cow_trimtext", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("statecode")]
		public System.Nullable<DuplicateDetection.Data.cow_duplicatedetectionfieldState> statecode
		{
			get
			{
				// Reads the raw option value and converts it with Enum.ToObject, which does not
				// check the number against the declared members. For example, a stored value of 7
				// yields an enum instance with underlying value 7 even when no member has it. An
				// absent column yields null.
				Microsoft.Xrm.Sdk.OptionSetValue optionSet = this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("statecode");
				if ((optionSet != null))
				{
					return ((DuplicateDetection.Data.cow_duplicatedetectionfieldState)(System.Enum.ToObject(typeof(DuplicateDetection.Data.cow_duplicatedetectionfieldState), optionSet.Value)));
				}
				else
				{
					return null;
				}
			}
			set
			{
				// Null stores a null statecode value. Any other value is cast to its underlying
				// int and wrapped, so an enum value whose underlying number is 1 is written as
				// OptionSetValue(1).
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
