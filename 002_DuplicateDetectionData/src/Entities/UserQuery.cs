/*
 * Early-bound wrapper for "userquery" records that mirrors the userqueryid key into the entity Id
 * and exposes the stored query as text.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("userquery")]
	public partial class UserQuery : Microsoft.Xrm.Sdk.Entity
	{
		public UserQuery() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "userquery";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("userqueryid")]
		public System.Nullable<System.Guid> UserQueryId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("userqueryid"); }
			set
			{
				this.SetAttributeValue("userqueryid", value);
				// Without this branch, clearing the key would leave the old Id on the entity.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("userqueryid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Writes through UserQueryId, keeping both copies equal.
			set { this.UserQueryId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("fetchxml")]
		public string FetchXml
		{
			// Raw FetchXML string; nothing here parses or checks it.
			get { return this.GetAttributeValue<string>("fetchxml"); }
			set { this.SetAttributeValue("fetchxml", value); }
		}
	}
}
#pragma warning restore CS1591
