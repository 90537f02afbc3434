/*
 * Holds one cow_cow_dataqualityrule_ignore_systemuser row, which pairs a cow_dataqualityruleid
 * with a systemuserid, both stored as bare Guids rather than EntityReferences. The key property
 * and the Id override keep the row's id column and Entity.Id equal, with null mapping to
 * Guid.Empty.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_cow_dataqualityrule_ignore_systemuser")]
	public partial class cow_cow_dataqualityrule_ignore_systemuser : Microsoft.Xrm.Sdk.Entity
	{
		public cow_cow_dataqualityrule_ignore_systemuser() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_cow_dataqualityrule_ignore_systemuser";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_cow_dataqualityrule_ignore_systemuserid")]
		public System.Nullable<System.Guid> cow_cow_dataqualityrule_ignore_systemuserId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_cow_dataqualityrule_ignore_systemuserid"); }
			set
			{
				// Storing the column and then base.Id keeps both reads of the key the same; null
				// becomes Guid.Empty on Id.
				this.SetAttributeValue("cow_cow_dataqualityrule_ignore_systemuserid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_cow_dataqualityrule_ignore_systemuserid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.cow_cow_dataqualityrule_ignore_systemuserId = value; }
		}

		/// <summary>
		/// A bare Guid carries no table name, so whoever reads this or systemuserid must already
		/// know which table the id belongs to.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_dataqualityruleid")]
		public System.Nullable<System.Guid> cow_dataqualityruleid
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_dataqualityruleid"); }
			set { this.SetAttributeValue("cow_dataqualityruleid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("systemuserid")]
		public System.Nullable<System.Guid> systemuserid
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("systemuserid"); }
			set { this.SetAttributeValue("systemuserid", value); }
		}
	}
}
#pragma warning restore CS1591
