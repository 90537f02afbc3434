/*
 * Early-bound wrapper for "sdkmessageprocessingstepsecureconfig" records that exposes only the
 * key, kept equal to the entity Id; every other column must be read by logical name through the
 * inherited attribute collection.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("sdkmessageprocessingstepsecureconfig")]
	public partial class SdkMessageProcessingStepSecureConfig : Microsoft.Xrm.Sdk.Entity
	{
		public SdkMessageProcessingStepSecureConfig() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "sdkmessageprocessingstepsecureconfig";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageprocessingstepsecureconfigid")]
		public System.Nullable<System.Guid> SdkMessageProcessingStepSecureConfigId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("sdkmessageprocessingstepsecureconfigid"); }
			set
			{
				// Attribute first, then base.Id, so both hold the same value once this returns.
				this.SetAttributeValue("sdkmessageprocessingstepsecureconfigid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageprocessingstepsecureconfigid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Assigning Id writes the key attribute as well.
			set { this.SdkMessageProcessingStepSecureConfigId = value; }
		}
	}
}
#pragma warning restore CS1591
