/*
 * Early-bound wrapper for an activitypointer record: the constructor fixes the logical name, and
 * the ActivityId and Id setters keep the activityid column and base Id in step.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("activitypointer")]
	public partial class ActivityPointer : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Column names as constants for building queries; each must match the server's logical
		/// name exactly.
		/// </summary>
		public static class Fields
		{
			public const string ActivityId = "activityid";
			public const string CreatedOn = "createdon";
			public const string DirectionCode = "directioncode";
			public const string RegardingObjectId = "regardingobjectid";
			public const string StateCode = "statecode";
		}

		public ActivityPointer() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "activitypointer";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("activityid")]
		public System.Nullable<System.Guid> ActivityId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("activityid"); }
			set
			{
				this.SetAttributeValue("activityid", value);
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
			// Forwards to ActivityId so the activityid column is written too, not only base Id.
			set { this.ActivityId = value; }
		}
	}
}
#pragma warning restore CS1591
