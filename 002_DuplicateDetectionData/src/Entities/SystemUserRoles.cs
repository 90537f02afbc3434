/*
 * Early-bound wrapper for "systemuserroles" records exposing only the "systemuserroleid" key,
 * which is mirrored into the entity Id.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("systemuserroles")]
	public partial class SystemUserRoles : Microsoft.Xrm.Sdk.Entity
	{
		public SystemUserRoles() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "systemuserroles";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("systemuserroleid")]
		public System.Nullable<System.Guid> SystemUserRoleId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("systemuserroleid"); }
			set
			{
				// The key name is singular while the table name is plural; both strings must be
				// used exactly as written.
				this.SetAttributeValue("systemuserroleid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("systemuserroleid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Routes through the typed key so a single write updates both places.
			set { this.SystemUserRoleId = value; }
		}
	}
}
#pragma warning restore CS1591
