namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum SdkMessageProcessingStepSupportedDeployment
	{
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ServerOnly = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MicrosoftDynamicsCRMClientforOutlookOnly = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Both = 2,
	}
}
