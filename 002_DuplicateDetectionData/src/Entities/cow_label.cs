/*
 * Wraps the Dataverse table cow_label as a typed entity. Each property reads or writes the base
 * Entity's attribute collection under its logical name, so what is set here is what the SDK sends.
 * The key property and the overridden Id stay in step, because setting either one passes through
 * cow_labelId, which stores the attribute and copies it to the base Id. The state property
 * converts between the stored OptionSetValue and the cow_labelState enum in both directions.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_label")]
	public partial class cow_label : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Passing the logical name to the base constructor ties the entity to its table before any
		/// attribute is set.
		/// </summary>
		public cow_label() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_label";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_labelid")]
		public System.Nullable<System.Guid> cow_labelId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_labelid"); }
			set
			{
				this.SetAttributeValue("cow_labelid", value);
				// A null key resets the base Id to Guid.Empty, so Id never keeps an old value
				// after the attribute has been cleared.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_labelid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Routes through cow_labelId, so assigning Id also writes the cow_labelid attribute.
			// Setting Id to Guid.Empty stores Guid.Empty in the attribute, not null, because the
			// Guid converts to a Guid? that has a value.
			set { this.cow_labelId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_area")]
		public string cow_Area
		{
			get { return this.GetAttributeValue<string>("cow_area"); }
			set { this.SetAttributeValue("cow_area", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_identifier")]
		public string cow_Identifier
		{
			get { return this.GetAttributeValue<string>("cow_identifier"); }
			set { this.SetAttributeValue("cow_identifier", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_label")]
		public string cow_Label
		{
			get { return this.GetAttributeValue<string>("cow_label"); }
			set { this.SetAttributeValue("cow_label", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_localeid")]
		public System.Nullable<int> cow_LocaleID
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_localeid"); }
			set { this.SetAttributeValue("cow_localeid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_name")]
		public string cow_name
		{
			get { return this.GetAttributeValue<string>("cow_name"); }
			set { this.SetAttributeValue("cow_name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("statecode")]
		public System.Nullable<DuplicateDetection.Data.cow_labelState> statecode
		{
			get
			{
				Microsoft.Xrm.Sdk.OptionSetValue optionSet = this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("statecode");
				if ((optionSet != null))
				{
					// Enum.ToObject does not check that the number is a defined member, so an
					// unknown option value comes back as an undefined enum value instead of
					// throwing.
					return ((DuplicateDetection.Data.cow_labelState)(System.Enum.ToObject(typeof(DuplicateDetection.Data.cow_labelState), optionSet.Value)));
				}
				else
				{
					return null;
				}
			}
			set
			{
				// A null state is stored as a null attribute, not as option 0.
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
