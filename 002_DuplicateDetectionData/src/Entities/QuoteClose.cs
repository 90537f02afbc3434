/*
 * Early-bound wrapper for "quoteclose" records: each property reads or writes the inherited
 * attribute collection by logical name, and the activityid key and the entity Id are kept equal
 * through two linked setters.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("quoteclose")]
	public partial class QuoteClose : Microsoft.Xrm.Sdk.Entity
	{
		public QuoteClose() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "quoteclose";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("activityid")]
		public System.Nullable<System.Guid> ActivityId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("activityid"); }
			set
			{
				this.SetAttributeValue("activityid", value);
				// A null key resets Id to Guid.Empty, so clearing the key never leaves a stale Id
				// behind.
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
			// Setting Id also writes "activityid"; the getter reads only base.Id.
			set { this.ActivityId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("quoteid")]
		public Microsoft.Xrm.Sdk.EntityReference QuoteId
		{
			// Null when no quote reference is held in the collection.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("quoteid"); }
			set { this.SetAttributeValue("quoteid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("subject")]
		public string Subject
		{
			get { return this.GetAttributeValue<string>("subject"); }
			set { this.SetAttributeValue("subject", value); }
		}
	}
}
#pragma warning restore CS1591
