/*
 * Early-bound wrapper for a listmember record holding two EntityReference columns, listid and
 * entityid; the ListMemberId and Id setters keep the listmemberid column and base Id in step.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("listmember")]
	public partial class ListMember : Microsoft.Xrm.Sdk.Entity
	{
		public ListMember() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "listmember";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("listmemberid")]
		public System.Nullable<System.Guid> ListMemberId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("listmemberid"); }
			set
			{
				this.SetAttributeValue("listmemberid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("listmemberid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.ListMemberId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("entityid")]
		public Microsoft.Xrm.Sdk.EntityReference EntityId
		{
			// Reads null when entityid is absent from the attribute collection.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("entityid"); }
			set { this.SetAttributeValue("entityid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("listid")]
		public Microsoft.Xrm.Sdk.EntityReference ListId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("listid"); }
			set { this.SetAttributeValue("listid", value); }
		}
	}
}
#pragma warning restore CS1591
