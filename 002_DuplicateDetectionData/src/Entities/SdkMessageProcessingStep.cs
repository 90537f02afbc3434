/*
 * Early-bound wrapper for "sdkmessageprocessingstep" records. The step key is mirrored into the
 * entity Id through linked setters, while the other properties read and write the attribute
 * collection directly: lookups as EntityReference values pointing at a plugin type, a message
 * filter and a message, choice columns as raw OptionSetValue integers, and text such as
 * configuration and filtering attributes as plain strings. Nothing here validates or converts
 * values; whatever is set is stored as is.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("sdkmessageprocessingstep")]
	public partial class SdkMessageProcessingStep : Microsoft.Xrm.Sdk.Entity
	{
		public SdkMessageProcessingStep() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "sdkmessageprocessingstep";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageprocessingstepid")]
		public System.Nullable<System.Guid> SdkMessageProcessingStepId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("sdkmessageprocessingstepid"); }
			set
			{
				this.SetAttributeValue("sdkmessageprocessingstepid", value);
				// Both branches assign base.Id, so after this setter Id always equals the key or
				// Guid.Empty.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageprocessingstepid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.SdkMessageProcessingStepId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("asyncautodelete")]
		public System.Nullable<bool> AsyncAutoDelete
		{
			// Null means the column is absent from the collection, not that it is false.
			get { return this.GetAttributeValue<System.Nullable<bool>>("asyncautodelete"); }
			set { this.SetAttributeValue("asyncautodelete", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("configuration")]
		public string Configuration
		{
			get { return this.GetAttributeValue<string>("configuration"); }
			set { this.SetAttributeValue("configuration", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("description")]
		public string Description
		{
			get { return this.GetAttributeValue<string>("description"); }
			set { this.SetAttributeValue("description", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("filteringattributes")]
		public string FilteringAttributes
		{
			// Held as one unparsed string; any splitting into attribute names is left to the
			// caller.
			get { return this.GetAttributeValue<string>("filteringattributes"); }
			set { this.SetAttributeValue("filteringattributes", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("iscustomizable")]
		public Microsoft.Xrm.Sdk.BooleanManagedProperty IsCustomizable
		{
			// BooleanManagedProperty carries the flag value together with whether it can be
			// changed, so read its Value rather than treating the property itself as a bool.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.BooleanManagedProperty>("iscustomizable"); }
			set { this.SetAttributeValue("iscustomizable", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("mode")]
		public Microsoft.Xrm.Sdk.OptionSetValue Mode
		{
			// Exposed as a bare OptionSetValue; its integer is not mapped to an enum here, so
			// callers must supply the number themselves.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("mode"); }
			set { this.SetAttributeValue("mode", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("name")]
		public string Name
		{
			get { return this.GetAttributeValue<string>("name"); }
			set { this.SetAttributeValue("name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("plugintypeid")]
		public Microsoft.Xrm.Sdk.EntityReference PluginTypeId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("plugintypeid"); }
			set { this.SetAttributeValue("plugintypeid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("rank")]
		public System.Nullable<int> Rank
		{
			// Nullable so an unset rank stays distinguishable from zero.
			get { return this.GetAttributeValue<System.Nullable<int>>("rank"); }
			set { this.SetAttributeValue("rank", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessagefilterid")]
		public Microsoft.Xrm.Sdk.EntityReference SdkMessageFilterId
		{
			// EntityReference lookups return null when unset and carry both the target table name
			// and id.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("sdkmessagefilterid"); }
			set { this.SetAttributeValue("sdkmessagefilterid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageid")]
		public Microsoft.Xrm.Sdk.EntityReference SdkMessageId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("sdkmessageid"); }
			set { this.SetAttributeValue("sdkmessageid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("stage")]
		public Microsoft.Xrm.Sdk.OptionSetValue Stage
		{
			// Like Mode, the raw integer is stored without range checks.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("stage"); }
			set { this.SetAttributeValue("stage", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("supporteddeployment")]
		public Microsoft.Xrm.Sdk.OptionSetValue SupportedDeployment
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("supporteddeployment"); }
			set { this.SetAttributeValue("supporteddeployment", value); }
		}
	}
}
#pragma warning restore CS1591
