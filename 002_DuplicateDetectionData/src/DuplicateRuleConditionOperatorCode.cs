namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum DuplicateRuleConditionOperatorCode
	{
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ExactMatch = 0,

		[System.Runtime.Serialization.EnumMemberAttribute()]
		SameFirstCharacters = 1,

		[System.Runtime.Serialization.EnumMemberAttribute()]
		SameLastCharacters = 2,

		[System.Runtime.Serialization.EnumMemberAttribute()]
		SameDate = 3,

		[System.Runtime.Serialization.EnumMemberAttribute()]
		SameDateandTime = 4,

		[System.Runtime.Serialization.EnumMemberAttribute()]
		ExactMatch_PickListLabel = 5,

		[System.Runtime.Serialization.EnumMemberAttribute()]
		ExactMatch_PickListValue = 6,
	}
}
