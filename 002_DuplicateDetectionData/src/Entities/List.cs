/*
 * Early-bound wrapper for a list record exposing only its listid; the constructor sets the logical
 * name, and the ListId and Id setters keep the column and base Id equal.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("list")]
	public partial class List : Microsoft.Xrm.Sdk.Entity
	{
		public List() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "list";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("listid")]
		public System.Nullable<System.Guid> ListId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("listid"); }
			set
			{
				this.SetAttributeValue("listid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("listid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Because this forwards through ListId, Id = Guid.Empty stores an empty Guid, not
			// null, in listid.
			set { this.ListId = value; }
		}
	}
}
#pragma warning restore CS1591
