/*
 * Early-bound wrapper for an incidentresolution record with its id, subject and incidentid
 * reference; the id setters keep the activityid column and base Id in step.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("incidentresolution")]
	public partial class IncidentResolution : Microsoft.Xrm.Sdk.Entity
	{
		public IncidentResolution() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "incidentresolution";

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
			// The setter forwards to ActivityId, so writing Id also stores activityid in the
			// attribute collection.
			set { this.ActivityId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("incidentid")]
		public Microsoft.Xrm.Sdk.EntityReference IncidentId
		{
			// Returns null when incidentid is not in the attribute collection, for example when a
			// query did not select it.
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("incidentid"); }
			set { this.SetAttributeValue("incidentid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("subject")]
		public string Subject
		{
			get { return this.GetAttributeValue<string>("subject"); }
			// Plain string column; reads null when subject is absent.
			set { this.SetAttributeValue("subject", value); }
		}
	}
}
#pragma warning restore CS1591
