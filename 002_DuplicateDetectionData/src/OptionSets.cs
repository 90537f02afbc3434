namespace DuplicateDetection.Data {
	
	
	/// <summary>
	/// Select the types of entities for which duplicate detection will run.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum DuplicateRuleMatchingEntityTypeCode {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		UserEntityUISettings = 2500,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessageRequest = 4609,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Dependency = 7105,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WebWizardAccessPrivilege = 4803,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RoleTemplate = 1037,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		UserApplicationMetadata = 7001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PriceListItem = 1026,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CaseResolution = 4206,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ImportLog = 4423,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TransformationParameterMapping = 4427,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		AnnualFiscalCalendar = 2000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ReportLink = 9104,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DuplicateRuleCondition = 4416,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Attachment = 1002,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EmailHash = 4023,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Report = 9100,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CampaignActivity = 4402,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PostRole = 8001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Task = 4212,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		OpportunityProduct = 1083,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PartnerApplication = 1095,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ReplicationBacklog = 1140,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RollupQuery = 9602,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PublisherAddress = 7102,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TimeZoneLocalizedName = 4812,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		BusinessUnit = 10,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ArticleComment = 1082,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Email = 4202,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WebResource = 9333,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Trackinginformationfordeletedentities = 35,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EntitlementChannel = 9701,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DDMerge = 10010,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RuleItem = 8199,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		User = 8,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		StringMap = 1043,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SchedulingGroup = 4005,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EmailServerProfile = 9605,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		OrderClose = 4209,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		QuickCampaign = 4406,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		UserSettings = 150,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RelationshipRoleMap = 4501,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MetadataDifference = 4231,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Solution = 7100,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		InternalAddress = 1003,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PhoneCall = 4210,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Campaign = 4400,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Owner = 7,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		View = 1039,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Lead = 4,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ImportSourceFile = 4412,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Filter = 10004,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ConnectionRoleObjectTypeCode = 3233,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		OrderProduct = 1089,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ImportData = 4413,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ConnectionRole = 3231,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ResourceExpansion = 4010,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WorkflowWaitSubscription = 4702,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SalesProcessInstance = 32,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		FilterTemplate = 30,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Clientupdate = 36,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Announcement = 132,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		UnitGroup = 1056,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		License = 2027,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SubscriptionSynchronizationInformation = 33,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PostRegarding = 8002,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CampaignResponse = 4401,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		LookupMapping = 4419,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		OpportunityRelationship = 4503,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DuplicateDetectionRule = 4414,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessageProcessingStepSecureConfiguration = 4616,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		BulkDeleteFailure = 4425,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Organization = 1019,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Contract = 1010,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RibbonDifference = 1130,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessageFilter = 4607,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Activity = 4200,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EmailSearch = 4299,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessageResponse = 4610,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ImportJob = 9107,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		QuoteProduct = 1085,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RibbonContextGroup = 1115,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Like = 8006,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProcessConfiguration = 9650,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DDBulkResult = 10008,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DDBulkOperation = 10007,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		FieldPermission = 1201,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		FacilityEquipment = 4000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ActivityParty = 135,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ExchangeSyncIdMapping = 4120,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SolutionComponent = 7103,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ApplicationFile = 4707,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DisplayString = 4102,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CalendarRule = 4004,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ServiceActivity = 4214,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RoutingRuleSet = 8181,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TransformationMapping = 4426,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		OrganizationStatistic = 4708,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ISVConfig = 4705,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SharePointData = 9509,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MarketingList = 4300,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProcessDependency = 4704,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SystemJob = 4700,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessagePair = 4613,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Calendar = 4003,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DataMap = 4411,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Follow = 8003,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProductAssociation = 1025,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WizardPage = 4802,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Appointment = 4201,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Goal = 9600,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Fax = 4204,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Team = 9,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Letter = 4207,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Unit = 1055,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Opportunity = 3,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MailMergeTemplate = 9106,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		UserFiscalCalendar = 1086,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MarketingListMember = 4301,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		QueueItem = 2029,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EmailTemplate = 2010,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Account = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Case = 112,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RibbonTabToCommandMapping = 1113,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProcessSession = 4710,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WallView = 10003,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SavedView = 4230,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EntitlementTemplateChannel = 9703,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Order = 1088,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Subject = 129,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PluginAssembly = 4605,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Service = 4001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SiteMap = 4709,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SecurityRole = 1036,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ContractTemplate = 2011,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProductSubstitute = 1028,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Commitment = 4215,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PluginType = 4602,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DDOperation = 10011,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DDField = 10009,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Auditing = 4567,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ImageDescriptor = 1007,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SharePointSite = 9502,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ServiceEndpoint = 4618,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DependencyFeature = 7108,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ApplicationRibbons = 1120,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Connection = 3234,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		UserEntityInstanceData = 2501,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WebWizard = 4800,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SocialInsightsConfiguration = 1300,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CaseCreationRuleItem = 9301,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MultiEntitySearch = 9910,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ImportEntityMapping = 4428,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ReportVisibility = 9103,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Site = 4009,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Quote = 1084,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SystemUserPrincipal = 14,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		UserDashboard = 1031,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PrivilegeObjectTypeCode = 31,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DiscountList = 1080,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		UserChart = 1112,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SLA = 9750,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		IndexedArticle = 126,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EmailAttachment = 1001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DDBackgroundOperation = 10013,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RecurrenceRule = 4250,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CampaignItem = 4403,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TraceAssociation = 8051,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SystemApplicationMetadata = 7000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ReportRelatedEntity = 9101,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Subscription = 29,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		GoalMetric = 9603,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		QuoteClose = 4211,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SemiannualFiscalCalendar = 2001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Trace = 8050,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SLAItem = 9751,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TimeZoneRule = 4811,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CampaignActivityItem = 4404,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		OwnerMapping = 4420,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessage = 4606,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MonthlyFiscalCalendar = 2003,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ListValueMapping = 4418,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PostRuleConfiguration = 10002,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProcessLog = 4706,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessageRequestField = 4614,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProcessStage = 4724,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessageProcessingStepImage = 4615,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SubscriptionClients = 1072,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Mailbox = 9606,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EntityMap = 4600,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Currency = 9105,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SalesLiterature = 1038,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SocialActivity = 4216,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Entitlement = 9700,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RibbonRule = 1117,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProfileAlbum = 10000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		IntegrationStatus = 3000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Resource = 4002,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Post = 8000,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessageResponseField = 4611,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		EntitlementTemplate = 9702,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		UnresolvedAddress = 2012,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ProcessTrigger = 4712,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MailboxStatistics = 9607,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DataImport = 4410,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SystemUserBusinessUnitEntityMap = 42,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		QueueMemberCount = 2024,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ColumnMapping = 4417,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TimeZoneDefinition = 4810,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Product = 1024,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DuplicateRecord = 4415,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RollupField = 9604,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Publisher = 7101,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		AttributeMap = 4601,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		InvalidDependency = 7107,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Discount = 1013,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DependencyNode = 7106,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ResourceGroup = 4007,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CustomerRelationship = 4502,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SystemForm = 1030,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		BulkOperationLog = 4405,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TraceRegarding = 8052,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DDRule = 10012,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Note = 5,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		InvoiceProduct = 1091,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Territory = 2013,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		InterProcessLock = 4011,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ChildIncidentCount = 113,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		BusinessUnitMap = 6,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DisplayStringMap = 4101,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Article = 127,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Address = 1071,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ResourceSpecification = 4006,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Queue = 2020,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ArticleTemplate = 1016,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SalesAttachment = 1070,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		AuthorizationServer = 1094,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SharepointDocument = 9507,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ContractLine = 1011,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SdkMessageProcessingStep = 4608,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SubscriptionManuallyTrackedObject = 37,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		LeadAddress = 1017,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		FixedMonthlyFiscalCalendar = 2004,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RelationshipRole = 4500,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Invoice = 1090,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PostConfiguration = 10001,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CompetitorAddress = 1004,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		OpportunityClose = 4208,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CaseCreationRule = 9300,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PriceList = 1022,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		FieldSharing = 44,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Competitor = 123,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		StatusMap = 1075,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		FieldSecurityProfile = 1200,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RibbonCommand = 1116,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Notification = 4110,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Teamtemplate = 92,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		BulkDeleteOperation = 4424,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		OrganizationUI = 1021,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Process = 4703,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DocumentLocation = 9508,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		FendarelLicense = 10005,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TeamProfiles = 1203,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SystemChart = 1111,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Contact = 2,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		RecurringAppointment = 4251,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		PluginTypeStatistic = 4603,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CompetitorProduct = 1006,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Privilege = 1023,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		QuarterlyFiscalCalendar = 2002,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DDBulkDuplicate = 10006,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ReportRelatedCategory = 9102,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		BusinessProcessFlowInstance = 4725,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SocialProfile = 99,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Comment = 8005,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		QueueItemCount = 2023,
	}
	
	/// <summary>
	/// Indicates how an email is correlated to a record or records in Microsoft Dynamics CRM.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EmailCorrelationMethod {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		None = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Skipped = 1,
		
		/// <summary>
		/// Email was correlated by an X-MS-CRM-CorrelationKey header in the email.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		XHeader = 2,
		
		/// <summary>
		/// Email was correlated by the message ID that an In-Reply-To header in the email referenced.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		InReplyTo = 3,
		
		/// <summary>
		/// Email was correlated by the tracking token found in the subject of the email.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TrackingToken = 4,
		
		/// <summary>
		/// Email was correlated by a conversation index in the email that correlated to the conversation index another email that was correlated by a stronger method.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ConversationIndex = 5,
		
		/// <summary>
		/// Email was correlated by checking against a database of recent emails that were not correlated by a back end workflow process.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SmartMatching = 6,
		
		/// <summary>
		/// Email was correlated by matching a custom correlation attribute with a custom workflow.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CustomCorrelation = 7,
	}
	
	/// <summary>
	/// Type the desired notification enabled during email synchronization.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EmailNotifications {
		
		/// <summary>
		/// Do not sent any notifications to the user during email synchronization.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		None = 0,
		
		/// <summary>
		/// Sent a notification if the email was successfully converted to email activity but attachments might not have been converted.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ThemessagewassavedasaMicrosoftDynamicsCRMemailrecordbutnotalltheattachmentscouldbesavedwithitAnattachmentcannotbesavedifitisblockedorifitsfiletypeisinvalid = 1,
		
		/// <summary>
		/// Sent a notification if the email and the attachments where successfully converted to an email activity but some email content may be truncated during message processing.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Truncatedbody = 2,
	}
	
	/// <summary>
	/// Select the email priority. This field is referenced if the email is propagated to a queue and will be used to set up its priority in that queue.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EmailPriorityCode {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Low = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Normal = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		High = 2,
	}
	
	/// <summary>
	/// Select the server type for the email server that will be used in synchronizing an incoming and outgoing email.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EmailServerProfileExchangeVersion {
		
		/// <summary>
		/// Specifying you will use Microsoft Exchange 2007 for the email in Microsoft Dynamics CRM.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Exchange2007 = 0,
		
		/// <summary>
		/// Specifying you will use Microsoft Exchange 2007 SP1 for the email in Microsoft Dynamics CRM.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Exchange2007SP1 = 1,
		
		/// <summary>
		/// Specifying you will use Microsoft Exchange 2010 for the email in Microsoft Dynamics CRM.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Exchange2010 = 2,
		
		/// <summary>
		/// Specifying you will use Microsoft Exchange 2010 SP1 for the email in Microsoft Dynamics CRM.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Exchange2010SP1 = 3,
		
		/// <summary>
		/// Specifying you will use Microsoft Exchange 2010 SP2 for the email in Microsoft Dynamics CRM.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Exchange2010SP2 = 4,
		
		/// <summary>
		/// Specifying you will use Microsoft Exchange 2013 for the email in Microsoft Dynamics CRM.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Exchange2013 = 5,
	}
	
	/// <summary>
	/// Select an option to determine how to retrieve incoming credentials to access the mailbox during message processing.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EmailServerProfileIncomingCredentialRetrieval {
		
		/// <summary>
		/// User will specify in which credentials to use, either in the queue or for a specific user.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CredentialsSpecifiedbyaUserorQueue = 0,
		
		/// <summary>
		/// User will specify which credentials to use in the email server profile.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CredentialsSpecifiedinEmailServerProfile = 1,
		
		/// <summary>
		/// Email server will use impersonation to connect to the mailbox during message processing.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ServertoServerAuthentication = 2,
		
		/// <summary>
		/// Email server will use Windows authentication credentials of the user who is logged in to Microsoft Dynamics CRM to connect to the mailbox.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WindowsIntegratedAuthentication = 3,
		
		/// <summary>
		/// Email server will not use credentials to connect to the mailbox.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WithoutCredentials_Anonymous = 4,
	}
	
	/// <summary>
	/// Select an option to determine how to retrieve outgoing credentials to access the mailbox during message processing.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EmailServerProfileOutgoingCredentialRetrieval {
		
		/// <summary>
		/// User will specify in which credentials to use, either in the queue or for a specific user.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CredentialsSpecifiedbyaUserorQueue = 0,
		
		/// <summary>
		/// User will specify which credentials to use in the email server profile.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CredentialsSpecifiedinEmailServerProfile = 1,
		
		/// <summary>
		/// Email server will use impersonation to connect to the mailbox during message processing.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		ServertoServerAuthentication = 2,
		
		/// <summary>
		/// Email server will use Windows authentication credentials of the user who is logged in to Microsoft Dynamics CRM to connect to the mailbox.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WindowsIntegratedAuthentication = 3,
		
		/// <summary>
		/// Email server will not use credentials to connect to the mailbox.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		WithoutCredentials_Anonymous = 4,
	}
	
	/// <summary>
	/// Select the server type for the email server that will be used in synchronizing an incoming and outgoing email. The server type will determine whether Microsoft Exchange 2007 is available to select for the Exchange Version
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EmailServerProfileServerType {
		
		/// <summary>
		/// Specifying that Microsoft Exchange will be used as the email server.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Exchange = 0,
		
		/// <summary>
		/// Specifying that POP3 and SMTP will be used at the email server.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Other_POP3SMTP = 1,
	}
	
	/// <summary>
	/// Select the method for determining how entitlement tracks time.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EntitlementAllocationTypeCode {
		
		/// <summary>
		/// Tracks entitlement by the number of cases that are created or closed.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Numberofcases = 0,
		
		/// <summary>
		/// Tracks entitlement by the length of the cases that are created or closed.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Numberofhours = 1,
	}
	
	/// <summary>
	/// Select the method for calculating remaining entitlements.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EntitlementDecreaseRemainingOn {
		
		/// <summary>
		/// Calculates the remaining entitlement based on the resolution time of a case.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CaseResolution = 0,
		
		/// <summary>
		/// Calculates the remaining entitlement based on the creation time of a case.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CaseCreation = 1,
	}
	
	/// <summary>
	/// Select the type of access that the entitlement rights offers.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EntitlementKbAccessLevel {
		
		/// <summary>
		/// Access to Standard articles
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Standard = 0,
		
		/// <summary>
		/// Access to Premium articles
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Premium = 1,
		
		/// <summary>
		/// No access to knowledge base articles
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		None = 2,
	}
	
	/// <summary>
	/// Select the method to monitor the entitlement and determine its remaining balance.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EntitlementTemplateAllocationTypeCode {
		
		/// <summary>
		/// Tracks entitlement by the number of cases that are created or closed.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Numberofcases = 0,
		
		/// <summary>
		/// Tracks entitlement by the length of the cases that are created or closed.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Numberofhours = 1,
	}
	
	/// <summary>
	/// This value indicates how to update the balance of the entitlement.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EntitlementTemplateDecreaseRemainingOn {
		
		/// <summary>
		/// Indicates that the remaining balance is recalculated at case resolution time
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CaseResolution = 0,
		
		/// <summary>
		/// Indicates that the remaining balance is recalculated when case is created
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		CaseCreation = 1,
	}
	
	/// <summary>
	/// Select the type of access that the entitlement rights offers.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum EntitlementTemplateKbAccessLevel {
		
		/// <summary>
		/// Access to Standard knowledge base articles.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Standard = 0,
		
		/// <summary>
		/// Access to Premium knowledge base articles.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Premium = 1,
		
		/// <summary>
		/// No access to knowledge base articles.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		None = 2,
	}
	
	/// <summary>
	/// Select the priority for the fax to show the importance of the fax to the recipient.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum FaxPriorityCode {
		
		/// <summary>
		/// Low priority custom description to indicate the importance of the fax to the recipient.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Low = 0,
		
		/// <summary>
		/// Normal priority custom description to indicate the importance of the fax to the recipient.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Normal = 1,
		
		/// <summary>
		/// High priority custom description to indicate the importance of the fax to the recipient.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		High = 2,
	}
	
	/// <summary>
	/// Select how to handle the duplicate data in a file that will be imported.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum ImportEntityMappingDeDupe {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Ignore = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Eliminate = 2,
	}
	
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum ImportEntityMappingProcessCode {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Process = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Ignore = 2,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Internal = 3,
	}
	
	/// <summary>
	/// Select the type of delimiter used to determine the data in each file.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum ImportFileDataDelimiterCode {
		
		/// <summary>
		/// Shows that a double quote is the character used as a data delimiter.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		DoubleQuote = 1,
		
		/// <summary>
		/// Shows that no data delimiter was specified.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		None = 2,
		
		/// <summary>
		/// Shows that a single quote is the character used as a data delimiter.
		/// </summary>
		[System.Runtime.Serialization.EnumMemberAttribute()]
		SingleQuote = 3,
	}
}
