/*
 * Early-bound wrapper for "webresource" records: the key is mirrored into the entity Id, and the
 * content and name columns are plain strings in the attribute collection.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("webresource")]
	public partial class WebResource : Microsoft.Xrm.Sdk.Entity
	{
		public WebResource() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "webresource";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("webresourceid")]
		public System.Nullable<System.Guid> WebResourceId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("webresourceid"); }
			set
			{
				this.SetAttributeValue("webresourceid", value);
				// Key first, Id second: both always match after this setter, with Guid.Empty for a
				// null key.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("webresourceid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.WebResourceId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("content")]
		public string Content
		{
			// Passes through whatever string is stored; no decoding happens here.
			get { return this.GetAttributeValue<string>("content"); }
			set { this.SetAttributeValue("content", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("name")]
		public string Name
		{
			// Null when the name column was not retrieved.
			get { return this.GetAttributeValue<string>("name"); }
			set { this.SetAttributeValue("name", value); }
		}
	}
}
#pragma warning restore CS1591
