#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_duplicatedetectionbulkoperation")]
	public partial class cow_duplicatedetectionbulkoperation : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Logical-name constants for building queries and column sets. Each string must equal the
		/// name used by the matching property, or a query and a typed read would address different
		/// columns.
		/// </summary>
		public static class Fields
		{
			public const string CreatedOn = "createdon";
			public const string cow_DuplicateDetectionRuleId = "cow_duplicatedetectionruleid";
		}

		/// <summary>
		/// Passing EntityLogicalName sets LogicalName at construction, so a new instance can go
		/// straight to Create, or serve as the target type of ToEntity, without setting it by hand.
		/// </summary>
		public cow_duplicatedetectionbulkoperation() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_duplicatedetectionbulkoperation";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionbulkoperationid")]
		public System.Nullable<System.Guid> cow_duplicatedetectionbulkoperationId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_duplicatedetectionbulkoperationid"); }
			set
			{
				this.SetAttributeValue("cow_duplicatedetectionbulkoperationid", value);
				// Mirrors the key into Entity.Id. Assigning a Guid g stores g under the key column
				// and in Id. Assigning null stores null under the column and resets Id to
				// Guid.Empty.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionbulkoperationid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.cow_duplicatedetectionbulkoperationId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionruleid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_DuplicateDetectionRuleId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_duplicatedetectionruleid"); }
			set { this.SetAttributeValue("cow_duplicatedetectionruleid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_filteringviewid")]
		public string cow_FilteringViewId
		{
			get { return this.GetAttributeValue<string>("cow_filteringviewid"); }
			set { this.SetAttributeValue("cow_filteringviewid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_name")]
		public string cow_name
		{
			get { return this.GetAttributeValue<string>("cow_name"); }
			set { this.SetAttributeValue("cow_name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_recordidsfilter")]
		public string cow_RecordIdsFilter
		{
			get { return this.GetAttributeValue<string>("cow_recordidsfilter"); }
			set { this.SetAttributeValue("cow_recordidsfilter", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_reporturl")]
		public string cow_ReportURL
		{
			get { return this.GetAttributeValue<string>("cow_reporturl"); }
			set { this.SetAttributeValue("cow_reporturl", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_typename")]
		public string cow_typename
		{
			get { return this.GetAttributeValue<string>("cow_typename"); }
			set { this.SetAttributeValue("cow_typename", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("ownerid")]
		public Microsoft.Xrm.Sdk.EntityReference OwnerId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("ownerid"); }
			set { this.SetAttributeValue("ownerid", value); }
		}
	}
}
#pragma warning restore CS1591
