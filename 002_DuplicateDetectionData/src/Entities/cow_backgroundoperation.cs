/*
 * Presents one cow_backgroundoperation row as a typed Microsoft.Xrm.Sdk.Entity in which each
 * property reads or writes its own logical column. A row links to other rows through
 * EntityReference lookups, carries nullable date and repetition columns, and keeps text columns
 * such as cow_Log, cow_Parameters and cow_SavedState. The key pair keeps the
 * cow_backgroundoperationid column and Entity.Id equal. statecode converts to and from a state
 * enum, while statuscode stays a raw OptionSetValue. Nothing here fills in dates, state or logs;
 * callers assign them.
 */
#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[Microsoft.Xrm.Sdk.Client.EntityLogicalNameAttribute("cow_backgroundoperation")]
	public partial class cow_backgroundoperation : Microsoft.Xrm.Sdk.Entity
	{
		/// <summary>
		/// Column names for queries and column sets. CreatedBy has a constant but no property in
		/// this class, so it has to be read from Attributes by that name.
		/// </summary>
		public static class Fields
		{
			public const string CreatedBy = "createdby";
			public const string OwnerId = "ownerid";
			public const string cow_BulkOperationId = "cow_bulkoperationid";
			public const string cow_DuplicateDetectionRuleId = "cow_duplicatedetectionruleid";
			public const string cow_FilteringViewId = "cow_filteringviewid";
			public const string cow_Log = "cow_log";
			public const string cow_RecordIdsFilter = "cow_recordidsfilter";
			public const string cow_SavedState = "cow_savedstate";
			public const string cow_Type = "cow_type";
			public const string cow_backgroundoperationId = "cow_backgroundoperationid";
			public const string cow_name = "cow_name";
			public const string statecode = "statecode";
			public const string statuscode = "statuscode";
		}

		/// <summary>
		/// Passing EntityLogicalName to the base sets LogicalName, so a new instance is ready for
		/// Create without further setup.
		/// </summary>
		public cow_backgroundoperation() : base(EntityLogicalName)
		{
		}

		public const string EntityLogicalName = "cow_backgroundoperation";

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_backgroundoperationid")]
		public System.Nullable<System.Guid> cow_backgroundoperationId
		{
			get { return this.GetAttributeValue<System.Nullable<System.Guid>>("cow_backgroundoperationid"); }
			set
			{
				// Writing the column and then base.Id keeps both reads of the key the same; null
				// becomes Guid.Empty on Id.
				this.SetAttributeValue("cow_backgroundoperationid", value);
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

		/// <summary>
		/// Setting Id goes through cow_backgroundoperationId, so the key column is written too. The
		/// getter returns base.Id.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_backgroundoperationid")]
		public override System.Guid Id
		{
			get { return base.Id; }
			set { this.cow_backgroundoperationId = value; }
		}

		/// <summary>
		/// Each lookup is an EntityReference carrying the target's table name and id. Assigning
		/// null and then updating clears the link.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_bulkoperationid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_BulkOperationId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_bulkoperationid"); }
			set { this.SetAttributeValue("cow_bulkoperationid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_dataqualityruleid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_DataQualityRuleId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_dataqualityruleid"); }
			set { this.SetAttributeValue("cow_dataqualityruleid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_ddphoneticmatchid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_DDPhoneticMatchId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_ddphoneticmatchid"); }
			set { this.SetAttributeValue("cow_ddphoneticmatchid", value); }
		}

		/// <summary>
		/// The date columns are nullable and unset ones read as null. No time-zone conversion
		/// happens in these properties.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_dueon")]
		public System.Nullable<System.DateTime> cow_DueOn
		{
			get { return this.GetAttributeValue<System.Nullable<System.DateTime>>("cow_dueon"); }
			set { this.SetAttributeValue("cow_dueon", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_duplicatedetectionruleid")]
		public Microsoft.Xrm.Sdk.EntityReference cow_DuplicateDetectionRuleId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("cow_duplicatedetectionruleid"); }
			set { this.SetAttributeValue("cow_duplicatedetectionruleid", value); }
		}

		/// <summary>
		/// The view id is kept as text rather than a Guid or EntityReference, so a Guid has to be
		/// formatted into a string here and parsed back out when read.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_filteringviewid")]
		public string cow_FilteringViewId
		{
			get { return this.GetAttributeValue<string>("cow_filteringviewid"); }
			set { this.SetAttributeValue("cow_filteringviewid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_finishedon")]
		public System.Nullable<System.DateTime> cow_FinishedOn
		{
			get { return this.GetAttributeValue<System.Nullable<System.DateTime>>("cow_finishedon"); }
			set { this.SetAttributeValue("cow_finishedon", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_log")]
		public string cow_Log
		{
			get { return this.GetAttributeValue<string>("cow_log"); }
			set { this.SetAttributeValue("cow_log", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_name")]
		public string cow_name
		{
			get { return this.GetAttributeValue<string>("cow_name"); }
			set { this.SetAttributeValue("cow_name", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_parameters")]
		public string cow_Parameters
		{
			get { return this.GetAttributeValue<string>("cow_parameters"); }
			set { this.SetAttributeValue("cow_parameters", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_recordidsfilter")]
		public string cow_RecordIdsFilter
		{
			get { return this.GetAttributeValue<string>("cow_recordidsfilter"); }
			set { this.SetAttributeValue("cow_recordidsfilter", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_repeated")]
		public System.Nullable<bool> cow_Repeated
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_repeated"); }
			set { this.SetAttributeValue("cow_repeated", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_repetitiontype")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_RepetitionType
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_repetitiontype"); }
			set { this.SetAttributeValue("cow_repetitiontype", value); }
		}

		/// <summary>
		/// A plain nullable whole number beside cow_RepetitionType. Nothing here ties the two
		/// together or limits the range.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_repetitionvalue")]
		public System.Nullable<int> cow_RepetitionValue
		{
			get { return this.GetAttributeValue<System.Nullable<int>>("cow_repetitionvalue"); }
			set { this.SetAttributeValue("cow_repetitionvalue", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_runascurrentuser")]
		public System.Nullable<bool> cow_RunAsCurrentUser
		{
			get { return this.GetAttributeValue<System.Nullable<bool>>("cow_runascurrentuser"); }
			set { this.SetAttributeValue("cow_runascurrentuser", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_savedstate")]
		public string cow_SavedState
		{
			get { return this.GetAttributeValue<string>("cow_savedstate"); }
			set { this.SetAttributeValue("cow_savedstate", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_scheduledon")]
		public System.Nullable<System.DateTime> cow_ScheduledOn
		{
			get { return this.GetAttributeValue<System.Nullable<System.DateTime>>("cow_scheduledon"); }
			set { this.SetAttributeValue("cow_scheduledon", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_startedon")]
		public System.Nullable<System.DateTime> cow_StartedOn
		{
			get { return this.GetAttributeValue<System.Nullable<System.DateTime>>("cow_startedon"); }
			set { this.SetAttributeValue("cow_startedon", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_type")]
		public Microsoft.Xrm.Sdk.OptionSetValue cow_Type
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("cow_type"); }
			set { this.SetAttributeValue("cow_type", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("cow_workingon")]
		public string cow_WorkingOn
		{
			get { return this.GetAttributeValue<string>("cow_workingon"); }
			set { this.SetAttributeValue("cow_workingon", value); }
		}

		/// <summary>
		/// The owner is an EntityReference, so its LogicalName tells a user owner from a team
		/// owner.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("ownerid")]
		public Microsoft.Xrm.Sdk.EntityReference OwnerId
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.EntityReference>("ownerid"); }
			set { this.SetAttributeValue("ownerid", value); }
		}

		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("statecode")]
		public System.Nullable<DuplicateDetection.Data.cow_backgroundoperationState> statecode
		{
			get
			{
				// A missing column gives null. Otherwise Enum.ToObject maps the number to the
				// state enum without rejecting undefined values.
				Microsoft.Xrm.Sdk.OptionSetValue optionSet = this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("statecode");
				if ((optionSet != null))
				{
					return ((DuplicateDetection.Data.cow_backgroundoperationState)(System.Enum.ToObject(typeof(DuplicateDetection.Data.cow_backgroundoperationState), optionSet.Value)));
				}
				else
				{
					return null;
				}
			}
			set
			{
				// Null clears the column; otherwise the enum is cast to int and stored as a new
				// OptionSetValue.
				if ((value == null))
				{
					this.SetAttributeValue("statecode", null);
				}
				else
				{
					this.SetAttributeValue("statecode", new Microsoft.Xrm.Sdk.OptionSetValue(((int)(value))));
				}
			}
		}

		/// <summary>
		/// Unlike statecode, the status reason has no enum wrapper, so callers compare its Value as
		/// a plain number.
		/// </summary>
		[Microsoft.Xrm.Sdk.AttributeLogicalNameAttribute("statuscode")]
		public Microsoft.Xrm.Sdk.OptionSetValue statuscode
		{
			get { return this.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("statuscode"); }
			set { this.SetAttributeValue("statuscode", value); }
		}
	}
}
#pragma warning restore CS1591
