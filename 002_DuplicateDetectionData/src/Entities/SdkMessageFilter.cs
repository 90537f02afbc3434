/*
 * Early-bound wrapper for "sdkmessagefilter" records: its own key is mirrored into the entity Id,
 * and it links to a message record and stores a primary object type code as text.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("sdkmessagefilter")]
	public partial class SdkMessageFilter : Microsoft.Xrm.Sdk.Entity
	{
		public SdkMessageFilter() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "sdkmessagefilter";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessagefilterid")]
		public System.Nullable<System.Guid> SdkMessageFilterId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("sdkmessagefilterid"); }
			set
			{
				this.SetAttributeValue("sdkmessagefilterid", value);
				// The nullable key is the single source for Id; null maps to Guid.Empty.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessagefilterid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.SdkMessageFilterId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("primaryobjecttypecode")]
		public string PrimaryObjectTypeCode
		{
			// Kept as a string, not as an option value.
			get { return this.GetAttributeValue<string>("primaryobjecttypecode"); }
			set { this.SetAttributeValue("primaryobjecttypecode", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("sdkmessageid")]
		public Microsoft.Xrm.Sdk.EntityReference SdkMessageId
		{
			// This EntityReference uses the same "sdkmessageid" logical name as the SdkMessage
			// key, so it holds the referenced message's table name and id, or null when unset.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("sdkmessageid"); }
			set { this.SetAttributeValue("sdkmessageid", value); }
		}
	}
}
#pragma warning restore CS1591
