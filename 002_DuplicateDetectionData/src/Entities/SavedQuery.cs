/*
 * Early-bound wrapper for "savedquery" records: the savedqueryid key is mirrored into the entity
 * Id, and the query definition, layout, name and returned type are read or written as raw strings
 * in the attribute collection.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("savedquery")]
	public partial class SavedQuery : Microsoft.Xrm.Sdk.Entity
	{
		public SavedQuery() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "savedquery";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("savedqueryid")]
		public System.Nullable<System.Guid> SavedQueryId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("savedqueryid"); }
			set
			{
				this.SetAttributeValue("savedqueryid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("savedqueryid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Setting Id writes "savedqueryid" too, so either property can be used to target a
			// record.
			set { this.SavedQueryId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("fetchxml")]
		public string FetchXml
		{
			// The query is kept as unparsed XML text; null when the column was not retrieved.
			get { return this.GetAttributeValue<string>("fetchxml"); }
			set { this.SetAttributeValue("fetchxml", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("layoutxml")]
		public string LayoutXml
		{
			get { return this.GetAttributeValue<string>("layoutxml"); }
			set { this.SetAttributeValue("layoutxml", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("name")]
		public string Name
		{
			get { return this.GetAttributeValue<string>("name"); }
			set { this.SetAttributeValue("name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("returnedtypecode")]
		public string ReturnedTypeCode
		{
			// Read as a string; GetAttributeValue casts the stored object, so a value of another
			// type in the collection makes the getter throw.
			get { return this.GetAttributeValue<string>("returnedtypecode"); }
			set { this.SetAttributeValue("returnedtypecode", value); }
		}
	}
}
#pragma warning restore CS1591
