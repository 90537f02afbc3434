/*
 * Early-bound wrapper for "systemform" records: its key is "formid" (not "systemformid"), mirrored
 * into the entity Id, and the form definition, type, activation state, customizable flag and
 * object type code are read and written in the attribute collection.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("systemform")]
	public partial class SystemForm : Microsoft.Xrm.Sdk.Entity
	{
		public SystemForm() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "systemform";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("formid")]
		public System.Nullable<System.Guid> FormId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("formid"); }
			set
			{
				// The key's logical name differs from the table name, so queries and column sets
				// must use "formid".
				this.SetAttributeValue("formid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("formid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Writing Id stores "formid" too; reading it returns only base.Id.
			set { this.FormId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("formactivationstate")]
		public Microsoft.Xrm.Sdk.OptionSetValue FormActivationState
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("formactivationstate"); }
			set { this.SetAttributeValue("formactivationstate", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("formxml")]
		public string FormXml
		{
			// The whole form layout as unparsed XML text; null when not retrieved.
			get { return this.GetAttributeValue<string>("formxml"); }
			set { this.SetAttributeValue("formxml", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("iscustomizable")]
		public Microsoft.Xrm.Sdk.BooleanManagedProperty IsCustomizable
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.BooleanManagedProperty>("iscustomizable"); }
			set { this.SetAttributeValue("iscustomizable", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("objecttypecode")]
		public string ObjectTypeCode
		{
			get { return this.GetAttributeValue<string>("objecttypecode"); }
			// Held as a string here, so GetAttributeValue throws if the stored object is of
			// another type.
			set { this.SetAttributeValue("objecttypecode", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("type")]
		public Microsoft.Xrm.Sdk.OptionSetValue Type
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("type"); }
			// Raw option integer, with no enum mapping in this class.
			set { this.SetAttributeValue("type", value); }
		}
	}
}
#pragma warning restore CS1591
