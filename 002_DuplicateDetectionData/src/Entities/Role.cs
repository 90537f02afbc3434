/*
 * Early-bound wrapper for "role" records that exposes only the roleid key, kept equal to the
 * entity Id.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("role")]
	public partial class Role : Microsoft.Xrm.Sdk.Entity
	{
		public Role() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "role";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("roleid")]
		public System.Nullable<System.Guid> RoleId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("roleid"); }
			set
			{
				this.SetAttributeValue("roleid", value);
				// With no value, Id becomes Guid.Empty rather than keeping the previous key.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("roleid")]
		public override System.Guid Id
		{
			// Returns base.Id, which reflects writes made through RoleId or Id only.
			get { return base.Id; }
			set { this.RoleId = value; }
		}
	}
}
#pragma warning restore CS1591
