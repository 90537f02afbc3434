/*
 * Early-bound wrapper for an organization record exposing only its id, with OrganizationId and Id
 * kept equal through the setters.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("organization")]
	public partial class Organization : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Passing the logical name to the base means instances carry organization as their logical
		/// name without the caller supplying it.
		/// </summary>
		public Organization() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "organization";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("organizationid")]
		public System.Nullable<System.Guid> OrganizationId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("organizationid"); }
			set
			{
				this.SetAttributeValue("organizationid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("organizationid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Example: Id = g sets OrganizationId = g, which writes organizationid = g and then
			// base.Id = g.
			set { this.OrganizationId = value; }
		}
	}
}
#pragma warning restore CS1591
