namespace DuplicateDetection.Data
{
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum SalesLiteratureLiteratureTypeCode
	{
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Presentation = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProductSheet = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PoliciesAndProcedures = 2,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SalesLiterature = 3,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Spreadsheets = 4,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		News = 5,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Bulletins = 6,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PriceSheets = 7,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Manuals = 8,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CompanyBackground = 9,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MarketingCollateral = 100001,
	}
}
