/*
 * Early-bound wrapper for an email record that exposes only its id; setting ActivityId or Id
 * updates both the activityid column and the base Id.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("email")]
	public partial class Email : Microsoft.Xrm.Sdk.Entity
	{
		public Email() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "email";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("activityid")]
		public System.Nullable<System.Guid> ActivityId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("activityid"); }
			set
			{
				this.SetAttributeValue("activityid", value);
				// Example: assigning null stores null in activityid and sets Id to Guid.Empty, so
				// Id reads as empty afterwards.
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
	}
}
#pragma warning restore CS1591
