namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum SdkMessageProcessingStepImageImageType
	{
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PreImage = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PostImage = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Both = 2,
	}
}
