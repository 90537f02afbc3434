/*
 * Early-bound wrapper for a pluginassembly record exposing only pluginassemblyid, kept equal to
 * base Id by the setters.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("pluginassembly")]
	public partial class PluginAssembly : Microsoft.Xrm.Sdk.Entity
	{
		public PluginAssembly() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "pluginassembly";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("pluginassemblyid")]
		public System.Nullable<System.Guid> PluginAssemblyId
		{
			// GetAttributeValue yields null for a nullable Guid when the column is missing, so an
			// unset id reads as null here while Id reads as Guid.Empty.
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("pluginassemblyid"); }
			set
			{
				this.SetAttributeValue("pluginassemblyid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("pluginassemblyid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.PluginAssemblyId = value; }
		}
	}
}
#pragma warning restore CS1591
