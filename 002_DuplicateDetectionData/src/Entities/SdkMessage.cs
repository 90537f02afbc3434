/*
 * Early-bound wrapper for "sdkmessage" records, exposing the key (mirrored into the entity Id) and
 * the name column.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("sdkmessage")]
	public partial class SdkMessage : Microsoft.Xrm.Sdk.Entity
	{
		public SdkMessage() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "sdkmessage";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageid")]
		public System.Nullable<System.Guid> SdkMessageId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("sdkmessageid"); }
			set
			{
				// Writes the attribute first, then copies the value into base.Id so the two never
				// diverge after this setter runs.
				this.SetAttributeValue("sdkmessageid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Assigning Id funnels into SdkMessageId.
			set { this.SdkMessageId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("name")]
		public string Name
		{
			// Null when the name column was not among the retrieved columns.
			get { return this.GetAttributeValue<string>("name"); }
			set { this.SetAttributeValue("name", value); }
		}
	}
}
#pragma warning restore CS1591
