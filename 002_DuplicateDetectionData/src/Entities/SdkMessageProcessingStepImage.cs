/*
 * Early-bound wrapper for "sdkmessageprocessingstepimage" records: the image key is mirrored into
 * the entity Id, a lookup ties the image to a processing step, and the remaining columns
 * (attribute list, alias, image type, message property name, name, description, customizable flag)
 * are plain reads and writes on the attribute collection.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("sdkmessageprocessingstepimage")]
	public partial class SdkMessageProcessingStepImage : Microsoft.Xrm.Sdk.Entity
	{
		public SdkMessageProcessingStepImage() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "sdkmessageprocessingstepimage";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageprocessingstepimageid")]
		public System.Nullable<System.Guid> SdkMessageProcessingStepImageId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("sdkmessageprocessingstepimageid"); }
			set
			{
				this.SetAttributeValue("sdkmessageprocessingstepimageid", value);
				// Keeps base.Id in step with the key; a null key yields Guid.Empty.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageprocessingstepimageid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.SdkMessageProcessingStepImageId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("attributes")]
		public string Attributes1
		{
			get { return this.GetAttributeValue<string>("attributes"); }
			set { this.SetAttributeValue("attributes", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("description")]
		public string Description
		{
			get { return this.GetAttributeValue<string>("description"); }
			set { this.SetAttributeValue("description", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("entityalias")]
		public string EntityAlias
		{
			// Stored as free text with no format check.
			get { return this.GetAttributeValue<string>("entityalias"); }
			set { this.SetAttributeValue("entityalias", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("imagetype")]
		public Microsoft.Xrm.Sdk.OptionSetValue ImageType
		{
			// Raw OptionSetValue; the integer is not range-checked before being stored.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("imagetype"); }
			set { this.SetAttributeValue("imagetype", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("iscustomizable")]
		public Microsoft.Xrm.Sdk.BooleanManagedProperty IsCustomizable
		{
			// Read Value on the returned object; the property itself is null when the column was
			// not loaded.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.BooleanManagedProperty>("iscustomizable"); }
			set { this.SetAttributeValue("iscustomizable", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("messagepropertyname")]
		public string MessagePropertyName
		{
			// A plain string, not validated against any message's property names.
			get { return this.GetAttributeValue<string>("messagepropertyname"); }
			set { this.SetAttributeValue("messagepropertyname", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("name")]
		public string Name
		{
			get { return this.GetAttributeValue<string>("name"); }
			set { this.SetAttributeValue("name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageprocessingstepid")]
		public Microsoft.Xrm.Sdk.EntityReference SdkMessageProcessingStepId
		{
			// Reference to the owning step; it uses the same logical name as the key column of
			// SdkMessageProcessingStep.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("sdkmessageprocessingstepid"); }
			set { this.SetAttributeValue("sdkmessageprocessingstepid", value); }
		}
	}
}
#pragma warning restore CS1591
