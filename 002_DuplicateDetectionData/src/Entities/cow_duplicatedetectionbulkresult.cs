/*
 * Maps one cow_duplicatedetectionbulkresult record, apparently one row of a bulk run's output,
 * onto the SDK Entity class. The row links back to its bulk operation through a lookup and carries
 * a score, merge flags, a status option and its own text and date columns. Every property is a
 * thin wrapper over the Attributes collection. The key setter keeps Entity.Id equal to the key
 * column.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_duplicatedetectionbulkresult")]
	public partial class cow_duplicatedetectionbulkresult : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Only these four names are listed here. cow_CreatedOn names the custom column
		/// cow_createdon, which is not the platform createdon column that the bulk operation's
		/// Fields refers to.
		/// </summary>
		public static class Fields
		{
			public const string cow_CreatedOn = "cow_createdon";
			public const string cow_TypeName = "cow_typename";
			public const string cow_duplicatedetectionbulkresultId = "cow_duplicatedetectionbulkresultid";
			public const string cow_name = "cow_name";
		}

		/// <summary>
		/// Sets LogicalName to cow_duplicatedetectionbulkresult, so instances can be created or
		/// converted with ToEntity without further setup.
		/// </summary>
		public cow_duplicatedetectionbulkresult() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_duplicatedetectionbulkresult";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionbulkresultid")]
		public System.Nullable<System.Guid> cow_duplicatedetectionbulkresultId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_duplicatedetectionbulkresultid"); }
			set
			{
				this.SetAttributeValue("cow_duplicatedetectionbulkresultid", value);
				// Keeps base.Id equal to the key. A null key is stored as a null column value and
				// turns Id into Guid.Empty.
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionbulkresultid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Routes through the typed key property so the key column and base.Id change together.
			// The getter reads only base.Id, so writing the key straight into Attributes does not
			// change what Id returns.
			set { this.cow_duplicatedetectionbulkresultId = value; }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_createdby")]
		public string cow_CreatedBy
		{
			get { return this.GetAttributeValue<string>("cow_createdby"); }
			set { this.SetAttributeValue("cow_createdby", value); }
		}

		/// <summary>
		/// Reads null when the column is not among the retrieved attributes, for example when a
		/// column set left it out.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_createdon")]
		public System.Nullable<System.DateTime> cow_CreatedOn
		{
			get { return this.GetAttributeValue<System.Nullable<System.DateTime>>("cow_createdon"); }
			set { this.SetAttributeValue("cow_createdon", value); }
		}

		/// <summary>
		/// Lookup to the parent bulk operation. The EntityReference carries that table's logical
		/// name and the record's Guid, not the record itself.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionbulkoperationid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_DuplicateDetectionBulkOperationId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_duplicatedetectionbulkoperationid"); }
			set { this.SetAttributeValue("cow_duplicatedetectionbulkoperationid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_id")]
		public string cow_id
		{
			get { return this.GetAttributeValue<string>("cow_id"); }
			set { this.SetAttributeValue("cow_id", value); }
		}

		/// <summary>
		/// GetAttributeValue returns null rather than 0 when the score is absent, so a missing
		/// score and a score of zero stay distinguishable.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_maxmatchscore")]
		public System.Nullable<int> cow_MaxMatchScore
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_maxmatchscore"); }
			set { this.SetAttributeValue("cow_maxmatchscore", value); }
		}

		/// <summary>
		/// cow_Merged, cow_MergeFailed and cow_Truncated are separate nullable columns. Nothing
		/// here keeps them consistent with one another, and each reads null when unset.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_merged")]
		public System.Nullable<bool> cow_Merged
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_merged"); }
			set { this.SetAttributeValue("cow_merged", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_mergefailed")]
		public System.Nullable<bool> cow_MergeFailed
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_mergefailed"); }
			set { this.SetAttributeValue("cow_mergefailed", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_modifiedon")]
		public System.Nullable<System.DateTime> cow_ModifiedOn
		{
			get { return this.GetAttributeValue<System.Nullable<System.DateTime>>("cow_modifiedon"); }
			set { this.SetAttributeValue("cow_modifiedon", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_name")]
		public string cow_name
		{
			get { return this.GetAttributeValue<string>("cow_name"); }
			set { this.SetAttributeValue("cow_name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_owner")]
		public string cow_Owner
		{
			get { return this.GetAttributeValue<string>("cow_owner"); }
			set { this.SetAttributeValue("cow_owner", value); }
		}

		/// <summary>
		/// Raw option value with no enum mapping. Compare on OptionSetValue.Value, and treat null
		/// as not set.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_status")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_Status
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_status"); }
			set { this.SetAttributeValue("cow_status", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_truncated")]
		public System.Nullable<bool> cow_Truncated
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_truncated"); }
			set { this.SetAttributeValue("cow_truncated", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_typename")]
		public string cow_TypeName
		{
			get { return this.GetAttributeValue<string>("cow_typename"); }
			set { this.SetAttributeValue("cow_typename", value); }
		}
	}
}
#pragma warning restore CS1591
