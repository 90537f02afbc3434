/*
 * Early-bound wrapper for a plugintype record with its id and name; the PluginTypeId and Id
 * setters keep the plugintypeid column and base Id in step.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("plugintype")]
	public partial class PluginType : Microsoft.Xrm.Sdk.Entity
	{
		public PluginType() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "plugintype";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("plugintypeid")]
		public System.Nullable<System.Guid> PluginTypeId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("plugintypeid"); }
			set
			{
				this.SetAttributeValue("plugintypeid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("plugintypeid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Forwards to PluginTypeId so both the column and base Id are updated by one
			// assignment.
			set { this.PluginTypeId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("name")]
		public string Name
		{
			// Reads null when the name column was not retrieved.
			get { return this.GetAttributeValue<string>("name"); }
			set { this.SetAttributeValue("name", value); }
		}
	}
}
#pragma warning restore CS1591
