namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum SdkMessageProcessingStepInvocationSource
	{
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Internal = -1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Parent = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Child = 1,
	}
}
