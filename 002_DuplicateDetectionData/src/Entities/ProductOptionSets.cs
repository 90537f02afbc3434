/*
 * Choice and state values as enums whose integers are the ones stored in the server's choice
 * columns. Casting a member to int gives the stored value, and casting a stored integer back gives
 * the member, so each number must match its column's definition exactly. The DataContract and
 * EnumMember attributes let the enums serialize by member name.
 */
namespace DuplicateDetection.Data
{
	/// <summary>
	/// Choice cow_backgroundoperation.cow_type: the kind of background job.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_backgroundoperation_Type
	{
		/// <summary>
		/// Values rise by one from BulkDetection to MergeRest; an integer outside that run casts to
		/// an unnamed value rather than throwing, so a switch over the job type needs a default
		/// branch.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		BulkDetection = 181470000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		BulkMerge = 181470001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		FillPhoneticField = 181470002,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DataQualityRuleInitialCalculation = 181470003,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DataQualityScoreRecalculation = 181470004,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DataQualityEntityCalculation = 181470005,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		HealthSnapshot = 181470006,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MergeUndo = 181470007,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MergeRest = 181470008,
	}
	
	/// <summary>
	/// Status reason of cow_backgroundoperation. Queued is the only runnable status.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_backgroundoperation_statuscode
	{
		/// <summary>
		/// Queued and SucceededSuccessfullyCompleted use small numbers while Error, InProgress and
		/// Cancelled use the larger range, so comparing raw integers does not follow a job's
		/// progress.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Queued = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SucceededSuccessfullyCompleted = 2,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Error = 181470000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		InProgress = 181470001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Cancelled = 181470002,
	}
	
	/// <summary>
	/// State for the statecode column of cow_backgroundoperation; Active is 0 and Inactive 1,
	/// unlike the status reasons above.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_backgroundoperationState
	{
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Active = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Inactive = 1,
	}
	
	/// <summary>
	/// The same 0/1 pair recurs in the following state enums, but each is a distinct type, so a
	/// value must be cast to move between them.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_DataQualityRuleState
	{
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Active = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Inactive = 1,
	}
	
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_duplicatedetectionruleState
	{
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Active = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Inactive = 1,
	}
	
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_duplicatedetectionfieldState
	{
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Active = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Inactive = 1,
	}
	
	/// <summary>
	/// Active = 0 is also the value of an enum field that was never assigned, since C#
	/// zero-initialises enums.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_labelState
	{
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Active = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Inactive = 1,
	}
	
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_PhoneticMatchFieldState
	{
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Active = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Inactive = 1,
	}
	
	/// <summary>
	/// Choice cow_status of cow_duplicatedetectionbulkresult and cow_duplicatedetectionbulkduplicate; merged rows are Inactive.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_status
	{
		/// <summary>
		/// Active starts at 100000000, not 0, so this choice is not interchangeable with the 0/1
		/// state enums even though the member names match; default(cow_status) is 0, which names no
		/// member.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Active = 100000000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Inactive = 100000001,
	}
	
	/// <summary>
	/// Global choice cow_dataqualityruleresult: the value a data quality rule writes into its result column.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum cow_dataqualityruleresult
	{
		/// <summary>
		/// default(cow_dataqualityruleresult) is 0, which is none of these, so an unset enum field
		/// is not Compliant.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Compliant = 181470000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Warning = 181470001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Failed = 181470002,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		NotApplicable = 181470003,
	}
	
	/// <summary>
	/// Choice cow_duplicatedetectionfield.cow_textcomparison: how a text field is compared.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum WordComparisonMethod
	{
		/// <summary>
		/// EntireString through TwoWords are consecutive from 100000000; Similar breaks that run,
		/// so a range check from EntireString to TwoWords excludes it.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EntireString = 100000000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		FirstWord = 100000001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		LastWord = 100000002,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Contains = 100000003,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TwoWords = 100000004,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Similar = 181470001,
	}
	
	/// <summary>
	/// Choice cow_duplicatedetectionfield.cow_fieldtype.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum FieldTypes
	{
		/// <summary>
		/// Text, OptionSet, Money, Date and Lookup are the only named types; the integers between
		/// OptionSet and Money have no member, and a stored value there casts to an unnamed
		/// FieldTypes.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Text = 100000000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		OptionSet = 100000001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Money = 100000005,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Date = 100000006,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Lookup = 100000007,
	}
	
	/// <summary>
	/// State for the activitypointer statecode column, the column named in
	/// ActivityPointer.Fields.StateCode; Open is 0.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum ActivityPointerState
	{
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Open = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Completed = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Canceled = 2,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Scheduled = 3,
	}
	
	/// <summary>
	/// Choice systemform.type.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum FormType
	{
		/// <summary>
		/// Only the Main form type is named; any other type integer casts to an unnamed FormType.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Main = 2,
	}
	
	/// <summary>
	/// Choice systemform.formactivationstate.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum FormActivationState
	{
		/// <summary>
		/// Inactive is 0 and Active 1, the reverse of the record state enums above, so the two
		/// kinds of Active must not be compared as integers.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Inactive = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Active = 1,
	}
	
	/// <summary>
	/// Choice cow_cowialicense.cow_activationstatus.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum LicenseStatus
	{
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Activated = 181470000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ActivatedIndefinitely = 181470001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ExpiredOrInvalid = 181470002,
	}
	
	/// <summary>
	/// Choice cow_cowialicense.cow_type.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public enum LicenseType
	{
		/// <summary>
		/// Trial and Licenced are consecutive; default(LicenseType) is 0 and names neither.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Trial = 181470000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Licenced = 181470001,
	}
}
