/*
 * Early-bound wrapper for a privilege record exposing only privilegeid, which the setters mirror
 * into base Id.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("privilege")]
	public partial class Privilege : Microsoft.Xrm.Sdk.Entity
	{
		public Privilege() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "privilege";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("privilegeid")]
		public System.Nullable<System.Guid> PrivilegeId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("privilegeid"); }
			set
			{
				// Column first, then Id: null sets Id to Guid.Empty and any value is copied, so
				// the two match after every set through this property or Id.
				this.SetAttributeValue("privilegeid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("privilegeid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.PrivilegeId = value; }
		}
	}
}
#pragma warning restore CS1591
