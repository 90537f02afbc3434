/*
 * Exposes one cow_duplicatedetectionbulkduplicate row as a typed Microsoft.Xrm.Sdk.Entity in which
 * each property reads or writes a single logical column. A row points to its result row through
 * the cow_DuplicateDetectionResultId lookup. It carries its own match data: a group number, a
 * score, the cow_MatchedOn text, and the cow_Merged and cow_MergeFailed flags. Its creation,
 * modification, owner and creator values live in its own cow_ columns as plain values. Fields and
 * PrimaryIdAttribute give column names for queries, and the key pair keeps the id column and
 * Entity.Id equal.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_duplicatedetectionbulkduplicate")]
	public partial class cow_duplicatedetectionbulkduplicate : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Fields.Id and cow_duplicatedetectionbulkduplicateId hold the same primary key column
		/// name, so either one works in a query. Columns such as cow_matchscore have no constant
		/// here.
		/// </summary>
		public static class Fields
		{
			public const string Id = "cow_duplicatedetectionbulkduplicateid";
			public const string cow_CreatedOn = "cow_createdon";
			public const string cow_DuplicateDetectionResultId = "cow_duplicatedetectionresultid";
			public const string cow_ID = "cow_id";
			public const string cow_MergeFailed = "cow_mergefailed";
			public const string cow_Merged = "cow_merged";
			public const string cow_ModifiedOn = "cow_modifiedon";
			public const string cow_TypeName = "cow_typename";
			public const string cow_duplicatedetectionbulkduplicateId = "cow_duplicatedetectionbulkduplicateid";
			public const string cow_name = "cow_name";
		}

		public cow_duplicatedetectionbulkduplicate() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_duplicatedetectionbulkduplicate";
		/// <summary>
		/// Holds the same string as Fields.Id, for code that needs the key column by name, for
		/// example to filter or sort on the row id.
		/// </summary>
		public const string PrimaryIdAttribute = "cow_duplicatedetectionbulkduplicateid";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionbulkduplicateid")]
		public System.Nullable<System.Guid> cow_duplicatedetectionbulkduplicateId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_duplicatedetectionbulkduplicateid"); }
			set
			{
				// Writing the column and then base.Id keeps both forms of the key equal; a null id
				// leaves Id as Guid.Empty.
				this.SetAttributeValue("cow_duplicatedetectionbulkduplicateid", value);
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

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionbulkduplicateid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			// Setting Id routes through the typed key property, so the key column is written as
			// well.
			set { this.cow_duplicatedetectionbulkduplicateId = value; }
		}

		/// <summary>
		/// cow_CreatedBy and cow_Owner are plain strings rather than lookups, so they keep whatever
		/// text was written and are not linked to any user row.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_createdby")]
		public string cow_CreatedBy
		{
			get { return this.GetAttributeValue<string>("cow_createdby"); }
			set { this.SetAttributeValue("cow_createdby", value); }
		}

		/// <summary>
		/// cow_CreatedOn and cow_ModifiedOn are separate from the platform's createdon and
		/// modifiedon. Nothing in this class fills them in.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_createdon")]
		public System.Nullable<System.DateTime> cow_CreatedOn
		{
			get { return this.GetAttributeValue<System.Nullable<System.DateTime>>("cow_createdon"); }
			set { this.SetAttributeValue("cow_createdon", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionresultid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_DuplicateDetectionResultId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_duplicatedetectionresultid"); }
			set { this.SetAttributeValue("cow_duplicatedetectionresultid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_id")]
		public string cow_ID
		{
			get { return this.GetAttributeValue<string>("cow_id"); }
			set { this.SetAttributeValue("cow_id", value); }
		}

		/// <summary>
		/// cow_MatchedGroup and cow_MatchScore are nullable ints with no range check. A row without
		/// a score reads as null, not 0.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_matchedgroup")]
		public System.Nullable<int> cow_MatchedGroup
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_matchedgroup"); }
			set { this.SetAttributeValue("cow_matchedgroup", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_matchedon")]
		public string cow_MatchedOn
		{
			get { return this.GetAttributeValue<string>("cow_matchedon"); }
			set { this.SetAttributeValue("cow_matchedon", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_matchscore")]
		public System.Nullable<int> cow_MatchScore
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_matchscore"); }
			set { this.SetAttributeValue("cow_matchscore", value); }
		}

		/// <summary>
		/// cow_Merged and cow_MergeFailed are independent nullable flags. Nothing here stops both
		/// from being true, or both from being null.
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
		/// cow_Status is a raw OptionSetValue with no enum in this class, so compare its Value to
		/// the option numbers.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_status")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_Status
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_status"); }
			set { this.SetAttributeValue("cow_status", value); }
		}

		/// <summary>
		/// Free text; nothing here checks its content.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_typename")]
		public string cow_TypeName
		{
			get { return this.GetAttributeValue<string>("cow_typename"); }
			set { this.SetAttributeValue("cow_typename", value); }
		}
	}
}
#pragma warning restore CS1591
