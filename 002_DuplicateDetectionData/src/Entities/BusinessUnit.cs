/*
 * Early-bound wrapper for a businessunit record with a typed id and name; Fields.Name gives the
 * name column for queries.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("businessunit")]
	public partial class BusinessUnit : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Constant column names for building queries or column sets without repeating string
		/// literals.
		/// </summary>
		public static class Fields
		{
			public const string Name = "name";
		}

		public BusinessUnit() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "businessunit";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("businessunitid")]
		public System.Nullable<System.Guid> BusinessUnitId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("businessunitid"); }
			set
			{
				// Writes the businessunitid column first, then mirrors it into base.Id; null maps
				// to Guid.Empty so Id is never left stale.
				this.SetAttributeValue("businessunitid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("businessunitid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.BusinessUnitId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("name")]
		public string Name
		{
			get { return this.GetAttributeValue<string>("name"); }
			set { this.SetAttributeValue("name", value); }
		}
	}
}
#pragma warning restore CS1591
