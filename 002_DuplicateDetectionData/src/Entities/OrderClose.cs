/*
 * Early-bound wrapper for an orderclose record with its id, subject and a salesorderid reference;
 * the id setters store the value in activityid and mirror it into base Id.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("orderclose")]
	public partial class OrderClose : Microsoft.Xrm.Sdk.Entity
	{
		public OrderClose() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "orderclose";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("activityid")]
		public System.Nullable<System.Guid> ActivityId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("activityid"); }
			set
			{
				// Setting null still writes the activityid column, as null, and resets Id to
				// Guid.Empty.
				this.SetAttributeValue("activityid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("activityid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.ActivityId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("salesorderid")]
		public Microsoft.Xrm.Sdk.EntityReference SalesOrderId
		{
			// Reference column named salesorderid; the property is SalesOrderId and reads null
			// when the column is absent.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("salesorderid"); }
			set { this.SetAttributeValue("salesorderid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("subject")]
		public string Subject
		{
			// Plain string column; reads null when absent.
			get { return this.GetAttributeValue<string>("subject"); }
			set { this.SetAttributeValue("subject", value); }
		}
	}
}
#pragma warning restore CS1591
