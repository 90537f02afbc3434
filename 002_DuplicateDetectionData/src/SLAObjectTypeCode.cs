namespace DuplicateDetection.Data
{
	/// <summary>
	/// 'SLA'.<br />
	/// Service Level Agreement. Describes levels of service and priorities any entities.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "5.0.9690.3739")]
	public enum SLAObjectTypeCode
	{

        /// <summary>
        /// 'UserEntityUISettings'.<br />
        /// Settings for entity views and forms per user.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserEntityUISettings = 2500,

        /// <summary>
        /// 'SdkMessageRequest'.<br />
        /// SdkMessageRequest
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SdkMessageRequest = 4609,

        /// <summary>
        /// 'Dependency'.<br />
        /// Solution dependency.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Dependency = 7105,

        /// <summary>
        /// 'WebWizardAccessPrivilege'.<br />
        /// WebWizardAccessPrivilege
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebWizardAccessPrivilege = 4803,

        /// <summary>
        /// 'RoleTemplate'.<br />
        /// 
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RoleTemplate = 1037,

        /// <summary>
        /// 'UserApplicationMetadata'.<br />
        /// User-owned Application Metadata
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserApplicationMetadata = 7001,

        /// <summary>
        /// 'PriceListItem'.<br />
        /// Represents a line item in a price list in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PriceListItem = 1026,

        /// <summary>
        /// 'CaseResolution'.<br />
        /// After a service case has been resolved, use a service activity to describe the actions taken to serve the case. If a service case includes time or material components, time and material entries will be linked to the case resolution.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CaseResolution = 4206,

        /// <summary>
        /// 'ImportLog'.<br />
        /// Import Log
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImportLog = 4423,

        /// <summary>
        /// 'TransformationParameterMapping'.<br />
        /// TransformationParameterMapping
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TransformationParameterMapping = 4427,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        AnnualFiscalCalendar = 2000,

        /// <summary>
        /// 'ReportLink'.<br />
        /// Represents the target for a link in a report.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReportLink = 9104,

        /// <summary>
        /// 'DuplicateRuleCondition'.<br />
        /// The individual condition of a duplicate rule in Microsoft Dynamics CRM. The condition is used to determine duplicate records when the conditions are met for a record.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DuplicateRuleCondition = 4416,

        /// <summary>
        /// 'Attachment'.<br />
        /// Represents attachments that can be associated with a Microsoft Dynamics CRM notes.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Attachment = 1002,

        /// <summary>
        /// 'EmailHash'.<br />
        /// Represents the email hash.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmailHash = 4023,

        /// <summary>
        /// 'Report'.<br />
        /// Represents a report in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Report = 9100,

        /// <summary>
        /// 'CampaignActivity'.<br />
        /// Campaign activity
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CampaignActivity = 4402,

        /// <summary>
        /// 'PostRole'.<br />
        /// PostRole
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostRole = 8001,

        /// <summary>
        /// 'Task'.<br />
        /// Scheduled item one must do. Used to track to-do items for goal tracking. Can be tracked against a lead, opportunity, account, contact, or case.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Task = 4212,

        /// <summary>
        /// 'OpportunityProduct'.<br />
        /// Represents a unique instance of a product in an opportunity in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OpportunityProduct = 1083,

        /// <summary>
        /// 'PartnerApplication'.<br />
        /// PartnerApplication
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PartnerApplication = 1095,

        /// <summary>
        /// 'ReplicationBacklog'.<br />
        /// ReplicationBacklog
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReplicationBacklog = 1140,

        /// <summary>
        /// 'RollupQuery'.<br />
        /// RollupQuery
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RollupQuery = 9602,

        /// <summary>
        /// 'PublisherAddress'.<br />
        /// Contains publisher address information.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PublisherAddress = 7102,

        /// <summary>
        /// 'TimeZoneLocalizedName'.<br />
        /// Localized names of times zones.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeZoneLocalizedName = 4812,

        /// <summary>
        /// 'BusinessUnit'.<br />
        /// Represents an organizational unit within an organization. Depending on how the organization is structured, a business unit instance could represent a division, region, subsidiary, or dealership.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BusinessUnit = 10,

        /// <summary>
        /// 'ArticleComment'.<br />
        /// Represents a comment about a knowledge base article in Microsoft Dynamics.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ArticleComment = 1082,

        /// <summary>
        /// 'Email'.<br />
        /// An email message from a person to another person.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Email = 4202,

        /// <summary>
        /// 'WebResource'.<br />
        /// Stores files used in Microsoft Dynamics CRM, such as HTML files, JPG files, XML data files, and script files.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebResource = 9333,

        /// <summary>
        /// 'Trackinginformationfordeletedentities'.<br />
        /// 
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Trackinginformationfordeletedentities = 35,

        /// <summary>
        /// 'EntitlementChannel'.<br />
        /// Mapping between entitlement and channel.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EntitlementChannel = 9701,

        /// <summary>
        /// 'DDMerge'.<br />
        /// Merge information for auditing.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DDMerge = 10010,

        /// <summary>
        /// 'RuleItem'.<br />
        /// RuleItem
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RuleItem = 8199,

        /// <summary>
        /// 'User'.<br />
        /// A person with access to a computer system.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        User = 8,

        /// <summary>
        /// 'StringMap'.<br />
        /// A unique status type for an option set in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        StringMap = 1043,

        /// <summary>
        /// 'SchedulingGroup'.<br />
        /// SchedulingGroup
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SchedulingGroup = 4005,

        /// <summary>
        /// 'EmailServerProfile'.<br />
        /// Contains information about the email server settings in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmailServerProfile = 9605,

        /// <summary>
        /// 'OrderClose'.<br />
        /// OrderClose
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OrderClose = 4209,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        QuickCampaign = 4406,

        /// <summary>
        /// 'UserSettings'.<br />
        /// Settings for a user.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserSettings = 150,

        /// <summary>
        /// 'RelationshipRoleMap'.<br />
        /// RelationshipRoleMap
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RelationshipRoleMap = 4501,

        /// <summary>
        /// 'MetadataDifference'.<br />
        /// Metadata differences
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MetadataDifference = 4231,

        /// <summary>
        /// 'Solution'.<br />
        /// A group of metadata that defines the changes for a particular solution release.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Solution = 7100,

        /// <summary>
        /// 'InternalAddress'.<br />
        /// Represents the address of a business unit division, region, subsidiary, or dealership.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InternalAddress = 1003,

        /// <summary>
        /// 'PhoneCall'.<br />
        /// Phone Call
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PhoneCall = 4210,

        /// <summary>
        /// 'Campaign'.<br />
        /// Represents the planning and execution of a goal-oriented series of activities.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Campaign = 4400,

        /// <summary>
        /// 'Owner'.<br />
        /// Implements a base owner type that is used by the system owned and user owned business data entities to indicate a generic ownership model in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Owner = 7,

        /// <summary>
        /// 'View'.<br />
        /// Stores the layout and definition of a view to be used to show search results for a particular entity type.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        View = 1039,

        /// <summary>
        /// 'Lead'.<br />
        /// Person with whom a sales person has a potential sales opportunity. Used to track information about the contact, the progress of a sales opportunity, and to develop reports about sales.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Lead = 4,

        /// <summary>
        /// 'ImportSourceFile'.<br />
        /// Represents a reference to a data source file used in an import operation.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImportSourceFile = 4412,

        /// <summary>
        /// 'Filter'.<br />
        /// Filter
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Filter = 10004,

        /// <summary>
        /// 'ConnectionRoleObjectTypeCode'.<br />
        /// ConnectionRoleObjectTypeCode
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ConnectionRoleObjectTypeCode = 3233,

        /// <summary>
        /// 'OrderProduct'.<br />
        /// OrderProduct
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OrderProduct = 1089,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImportData = 4413,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ConnectionRole = 3231,

        /// <summary>
        /// 'ResourceExpansion'.<br />
        /// Resource expansion
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ResourceExpansion = 4010,

        /// <summary>
        /// 'WorkflowWaitSubscription'.<br />
        /// WorkflowWaitSubscription
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WorkflowWaitSubscription = 4702,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SalesProcessInstance = 32,

        /// <summary>
        /// 'FilterTemplate'.<br />
        /// FilterTemplate
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FilterTemplate = 30,

        /// <summary>
        /// 'Clientupdate'.<br />
        /// Subscription Clientupdate
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Clientupdate = 36,

        /// <summary>
        /// 'Announcement'.<br />
        /// Represents a messaging to communicate structured and coordinated sets of information.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Announcement = 132,

        /// <summary>
        /// 'UnitGroup'.<br />
        /// 
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnitGroup = 1056,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        License = 2027,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SubscriptionSynchronizationInformation = 33,

        /// <summary>
        /// 'PostRegarding'.<br />
        /// PostRegarding
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostRegarding = 8002,

        /// <summary>
        /// 'CampaignResponse'.<br />
        /// Campaign response
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CampaignResponse = 4401,

        /// <summary>
        /// 'LookupMapping'.<br />
        /// Represents lookup mapping in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LookupMapping = 4419,

        /// <summary>
        /// 'OpportunityRelationship'.<br />
        /// OpportunityRelationship
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OpportunityRelationship = 4503,

        /// <summary>
        /// 'DuplicateDetectionRule'.<br />
        /// Represents the criteria used to look for duplicates in the Microsoft Dynamics CRM database.   
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DuplicateDetectionRule = 4414,

        /// <summary>
        /// 'SdkMessageProcessingStepSecureConfiguration'.<br />
        /// SdkMessageProcessingStepSecureConfiguration
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SdkMessageProcessingStepSecureConfiguration = 4616,

        /// <summary>
        /// 'BulkDeleteFailure'.<br />
        /// Bulk Delete Failure
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BulkDeleteFailure = 4425,

        /// <summary>
        /// 'Organization'.<br />
        /// Represents a distinct organization within a multitenant Microsoft Dynamics CRM product offering.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Organization = 1019,

        /// <summary>
        /// 'Contract'.<br />
        /// Represents a service contract in Microsoft Dynamics CRM, the use of which you can track and manage when a customer is under contract with a company.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Contract = 1010,

        /// <summary>
        /// 'RibbonDifference'.<br />
        /// Ribbon Difference
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RibbonDifference = 1130,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SdkMessageFilter = 4607,

        /// <summary>
        /// 'Activity'.<br />
        /// A task performed, or to be performed, by a sales person. An activity is any action for which an appointment can be tracked in Microsoft Dynamics CRM. Some examples of an activity are sales call, sales email.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Activity = 4200,

        /// <summary>
        /// 'EmailSearch'.<br />
        /// Search indexes of all searchable fields of an email.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmailSearch = 4299,

        /// <summary>
        /// 'SdkMessageResponse'.<br />
        /// SdkMessageResponse
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SdkMessageResponse = 4610,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImportJob = 9107,

        /// <summary>
        /// 'QuoteProduct'.<br />
        /// Represents a unique instance of a product in an opportunity in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QuoteProduct = 1085,

        /// <summary>
        /// 'RibbonContextGroup'.<br />
        /// Represents the context group metadata within a ribbon.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RibbonContextGroup = 1115,

        /// <summary>
        /// 'Like'.<br />
        /// Like
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Like = 8006,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProcessConfiguration = 9650,

        /// <summary>
        /// 'DDBulkResult'.<br />
        /// Dedupe Bulk Duplicate Detection Result
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DDBulkResult = 10008,

        /// <summary>
        /// 'DDBulkOperation'.<br />
        /// Dedupe Bulk Duplicate Detection Support
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DDBulkOperation = 10007,

        /// <summary>
        /// 'FieldPermission'.<br />
        /// Represents a unique instance a set of permissions on one or more fields to one or more users or users of a team in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FieldPermission = 1201,

        /// <summary>
        /// 'FacilityEquipment'.<br />
        /// Resource related to both facility and equipment. A resource that can be scheduled independently and is generally fixed in one location
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FacilityEquipment = 4000,

        /// <summary>
        /// 'ActivityParty'.<br />
        /// ActivityParty
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ActivityParty = 135,

        /// <summary>
        /// 'ExchangeSyncIdMapping'.<br />
        /// Exchange Sync Id Mapping
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ExchangeSyncIdMapping = 4120,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SolutionComponent = 7103,

        /// <summary>
        /// 'ApplicationFile'.<br />
        /// Additional file attributes such as extension, size, etc., of the file blob for attachments.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ApplicationFile = 4707,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        DisplayString = 4102,

        /// <summary>
        /// 'CalendarRule'.<br />
        /// CalendarRule
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CalendarRule = 4004,

        /// <summary>
        /// 'ServiceActivity'.<br />
        /// A scheduled activity where one or more resources will go to a location associated with an account, contact, lead or opportunity.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ServiceActivity = 4214,

        /// <summary>
        /// 'RoutingRuleSet'.<br />
        /// A rule set that contains case routing rules.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RoutingRuleSet = 8181,

        /// <summary>
        /// 'TransformationMapping'.<br />
        /// TransformationMapping
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TransformationMapping = 4426,

        /// <summary>
        /// 'OrganizationStatistic'.<br />
        /// Represents an organization's health over the last 30 days in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OrganizationStatistic = 4708,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ISVConfig = 4705,

        /// <summary>
        /// 'SharePointData'.<br />
        /// SharePointData
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SharePointData = 9509,

        /// <summary>
        /// 'MarketingList'.<br />
        /// MarketingList
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MarketingList = 4300,

        /// <summary>
        /// 'ProcessDependency'.<br />
        /// Represents the dependencies within the Microsoft Dynamics CRM database for processes.
        /// </summary>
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

        /// <summary>
        /// 'Follow'.<br />
        /// Could be one of 3 types - System Followers - embedded in compound entities to allow users you can follow in followers, although that is a concept of following not explciitly represented.
        ///  - User follows record - created to make the team of the record follow the record (supports org/bu)
        ///  - (future - user follows user)
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Follow = 8003,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProductAssociation = 1025,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        WizardPage = 4802,

        /// <summary>
        /// 'Appointment'.<br />
        /// Something that a resource (person) has been or will be invited to attend or to complete. Appointments can be tracked against another entity such as a lead, case, or opportunity.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Appointment = 4201,

        /// <summary>
        /// 'Goal'.<br />
        /// Goal
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Goal = 9600,

        /// <summary>
        /// 'Fax'.<br />
        /// Fax
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Fax = 4204,

        /// <summary>
        /// 'Team'.<br />
        /// Represents an owner that is a team, which can own entities.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Team = 9,

        /// <summary>
        /// 'Letter'.<br />
        /// Letter
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Letter = 4207,

        /// <summary>
        /// 'Unit'.<br />
        /// Represents a unit for measuring quantity on an invoice, quote, and opportunity. For example, a unit could be "each," "dozen," or "hour."
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unit = 1055,

        /// <summary>
        /// 'Opportunity'.<br />
        /// A potential revenue-generating event, or sales opportunity, which needs to be tracked through a sales process to completion.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Opportunity = 3,

        /// <summary>
        /// 'MailMergeTemplate'.<br />
        /// Contains mail merge templates for an entity
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MailMergeTemplate = 9106,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserFiscalCalendar = 1086,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        MarketingListMember = 4301,

        /// <summary>
        /// 'QueueItem'.<br />
        /// QueueItem
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QueueItem = 2029,

        /// <summary>
        /// 'EmailTemplate'.<br />
        /// An email template that contains boilerplate content and other information to assist in the email creation experience.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmailTemplate = 2010,

        /// <summary>
        /// 'Account'.<br />
        /// A business unit such as a company, customer, competitor, or partner for which details of contact, general information, and status are captured. Accounts can have multiple contacts associated with them.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Account = 1,

        /// <summary>
        /// 'Case'.<br />
        /// Stores the details about open or closed cases.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Case = 112,

        /// <summary>
        /// 'RibbonTabToCommandMapping'.<br />
        /// RibbonTabToCommandMapping
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RibbonTabToCommandMapping = 1113,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProcessSession = 4710,

        /// <summary>
        /// 'WallView'.<br />
        /// WallView
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WallView = 10003,

        /// <summary>
        /// 'SavedView'.<br />
        /// Stores views saved by a user.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SavedView = 4230,

        /// <summary>
        /// 'EntitlementTemplateChannel'.<br />
        /// Mapping between entitlement template and channel.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EntitlementTemplateChannel = 9703,

        /// <summary>
        /// 'Order'.<br />
        /// An order for a group of products and/or services placed by the customer.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Order = 1088,

        /// <summary>
        /// 'Subject'.<br />
        /// Subject is also called "Subject type" and is used to categorize a subject. It is a hierarchical table, so a subject must be either a category or a subcategory. Records are associated with a subject.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Subject = 129,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PluginAssembly = 4605,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Service = 4001,

        /// <summary>
        /// 'SiteMap'.<br />
        /// Represents a Client Extension Modules site map.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SiteMap = 4709,

        /// <summary>
        /// 'SecurityRole'.<br />
        /// SecurityRole
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SecurityRole = 1036,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ContractTemplate = 2011,

        /// <summary>
        /// 'ProductSubstitute'.<br />
        /// Represents a unique substitution of one product for another in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProductSubstitute = 1028,

        /// <summary>
        /// 'Commitment'.<br />
        /// CRM commitment
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Commitment = 4215,

        /// <summary>
        /// 'PluginType'.<br />
        /// Plugin type
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PluginType = 4602,

        /// <summary>
        /// 'DDOperation'.<br />
        /// Dedupe Operation Support
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DDOperation = 10011,

        /// <summary>
        /// 'DDField'.<br />
        /// Dedupe Field
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DDField = 10009,

        /// <summary>
        /// 'Auditing'.<br />
        /// Auditing
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Auditing = 4567,

        /// <summary>
        /// 'ImageDescriptor'.<br />
        /// Image descriptor.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImageDescriptor = 1007,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SharePointSite = 9502,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ServiceEndpoint = 4618,

        /// <summary>
        /// 'DependencyFeature'.<br />
        /// Solution dependency feature.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DependencyFeature = 7108,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ApplicationRibbons = 1120,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Connection = 3234,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserEntityInstanceData = 2501,

        /// <summary>
        /// 'WebWizard'.<br />
        /// WebWizard
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        WebWizard = 4800,

        /// <summary>
        /// 'SocialInsightsConfiguration'.<br />
        /// SocialInsightsConfiguration
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SocialInsightsConfiguration = 1300,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CaseCreationRuleItem = 9301,

        /// <summary>
        /// 'MultiEntitySearch'.<br />
        /// Multi Entity Search
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MultiEntitySearch = 9910,

        /// <summary>
        /// 'ImportEntityMapping'.<br />
        /// Represents data map entity in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ImportEntityMapping = 4428,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReportVisibility = 9103,

        /// <summary>
        /// 'Site'.<br />
        /// Represents a SharePoint site to be associated with Microsoft Dynamics CRM data.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Site = 4009,

        /// <summary>
        /// 'Quote'.<br />
        /// A quote for products and/or services that is sent to a prospective customer.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Quote = 1084,

        /// <summary>
        /// 'SystemUserPrincipal'.<br />
        /// 
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SystemUserPrincipal = 14,

        /// <summary>
        /// 'UserDashboard'.<br />
        /// UserDashboard
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserDashboard = 1031,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        PrivilegeObjectTypeCode = 31,

        /// <summary>
        /// 'DiscountList'.<br />
        /// Represents a set of discount levels by quantity for products and services for a price level.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DiscountList = 1080,

        /// <summary>
        /// 'UserChart'.<br />
        /// Stores a user's chart.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserChart = 1112,

        /// <summary>
        /// 'SLA'.<br />
        /// SLA
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SLA = 9750,

        /// <summary>
        /// 'IndexedArticle'.<br />
        /// Represents indexed knowledge base articles in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IndexedArticle = 126,

        /// <summary>
        /// 'EmailAttachment'.<br />
        /// Represents email attachment in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmailAttachment = 1001,

        /// <summary>
        /// 'DDBackgroundOperation'.<br />
        /// Dedupe Background Operation Support
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DDBackgroundOperation = 10013,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        RecurrenceRule = 4250,

        /// <summary>
        /// 'CampaignItem'.<br />
        /// Campaign item
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CampaignItem = 4403,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        TraceAssociation = 8051,

        /// <summary>
        /// 'SystemApplicationMetadata'.<br />
        /// System-owned Application Metadata
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SystemApplicationMetadata = 7000,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReportRelatedEntity = 9101,

        /// <summary>
        /// 'Subscription'.<br />
        /// Subscription
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Subscription = 29,

        /// <summary>
        /// 'GoalMetric'.<br />
        /// GoalMetric
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GoalMetric = 9603,

        /// <summary>
        /// 'QuoteClose'.<br />
        /// QuoteClose
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QuoteClose = 4211,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SemiannualFiscalCalendar = 2001,

        /// <summary>
        /// 'Trace'.<br />
        /// Trace
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Trace = 8050,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SLAItem = 9751,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeZoneRule = 4811,

        /// <summary>
        /// 'CampaignActivityItem'.<br />
        /// Campaign activity item
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CampaignActivityItem = 4404,

        /// <summary>
        /// 'OwnerMapping'.<br />
        /// Represents owner mappings.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OwnerMapping = 4420,

        /// <summary>
        /// 'SdkMessage'.<br />
        /// SdkMessage
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SdkMessage = 4606,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        MonthlyFiscalCalendar = 2003,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ListValueMapping = 4418,

        /// <summary>
        /// 'PostRuleConfiguration'.<br />
        /// Post Rule Configuration
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostRuleConfiguration = 10002,

        /// <summary>
        /// 'ProcessLog'.<br />
        /// Holds the information about the log entries for process instances.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProcessLog = 4706,

        /// <summary>
        /// 'SdkMessageRequestField'.<br />
        /// SdkMessageRequestField
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SdkMessageRequestField = 4614,

        /// <summary>
        /// 'ProcessStage'.<br />
        /// ProcessStage
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProcessStage = 4724,

        /// <summary>
        /// 'SdkMessageProcessingStepImage'.<br />
        /// SdkMessageProcessingStepImage
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SdkMessageProcessingStepImage = 4615,

        /// <summary>
        /// 'SubscriptionClients'.<br />
        /// Subscription Clients
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SubscriptionClients = 1072,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Mailbox = 9606,

        /// <summary>
        /// 'EntityMap'.<br />
        /// Class used to internally represent mapping between two entities for data migration
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EntityMap = 4600,

        /// <summary>
        /// 'Currency'.<br />
        /// Represents a currency other than the base currency. This entity is used for currency portion of a multicurrency implementation.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Currency = 9105,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SalesLiterature = 1038,

        /// <summary>
        /// 'SocialActivity'.<br />
        /// SocialActivity
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SocialActivity = 4216,

        /// <summary>
        /// 'Entitlement'.<br />
        /// Stores information about support agreements with customers.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Entitlement = 9700,

        /// <summary>
        /// 'RibbonRule'.<br />
        /// RibbonRule
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RibbonRule = 1117,

        /// <summary>
        /// 'ProfileAlbum'.<br />
        /// ProfileAlbum
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProfileAlbum = 10000,

        /// <summary>
        /// 'IntegrationStatus'.<br />
        /// IntegrationStatus
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IntegrationStatus = 3000,

        /// <summary>
        /// 'Resource'.<br />
        /// Resource
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Resource = 4002,

        /// <summary>
        /// 'Post'.<br />
        /// Post
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Post = 8000,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SdkMessageResponseField = 4611,

        /// <summary>
        /// 'EntitlementTemplate'.<br />
        /// Stores entitlement templates containing common data for entitlements.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EntitlementTemplate = 9702,

        /// <summary>
        /// 'UnresolvedAddress'.<br />
        /// Unresolved Address
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UnresolvedAddress = 2012,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProcessTrigger = 4712,

        /// <summary>
        /// 'MailboxStatistics'.<br />
        /// Mailbox Statistics
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MailboxStatistics = 9607,

        /// <summary>
        /// 'DataImport'.<br />
        /// Data Import
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DataImport = 4410,

        /// <summary>
        /// 'SystemUserBusinessUnitEntityMap'.<br />
        /// 
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SystemUserBusinessUnitEntityMap = 42,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        QueueMemberCount = 2024,

        /// <summary>
        /// 'ColumnMapping'.<br />
        /// Represents column mapping in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ColumnMapping = 4417,

        /// <summary>
        /// 'TimeZoneDefinition'.<br />
        /// Defines what the time zone is used for in Microsoft Dynamics CRM, including the display name and standard name of the time zone.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TimeZoneDefinition = 4810,

        /// <summary>
        /// 'Product'.<br />
        /// Any good or service that is defined in Microsoft Dynamics CRM and used when tracking quotes, orders, or opportunities. A product in Microsoft Dynamics CRM represents a good or service that you sell and for which you want to track individual sales, inventory, pricing, or discounts.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Product = 1024,

        /// <summary>
        /// 'DuplicateRecord'.<br />
        /// Represents duplicate record generated from duplicates detection job in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DuplicateRecord = 4415,

        /// <summary>
        /// 'RollupField'.<br />
        /// RollupField
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RollupField = 9604,

        /// <summary>
        /// 'Publisher'.<br />
        /// Represents a solution publisher.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Publisher = 7101,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        AttributeMap = 4601,

        /// <summary>
        /// 'InvalidDependency'.<br />
        /// Invalid solution dependency.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvalidDependency = 7107,

        /// <summary>
        /// 'Discount'.<br />
        /// For products and services, a discount amount allowed on the total volume of sales.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Discount = 1013,

        /// <summary>
        /// 'DependencyNode'.<br />
        /// Solution dependency node.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DependencyNode = 7106,

        /// <summary>
        /// 'ResourceGroup'.<br />
        /// Resource group
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ResourceGroup = 4007,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CustomerRelationship = 4502,

        /// <summary>
        /// 'SystemForm'.<br />
        /// Represents a forms metadata in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SystemForm = 1030,

        /// <summary>
        /// 'BulkOperationLog'.<br />
        /// Bulk Operation Log
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BulkOperationLog = 4405,

        /// <summary>
        /// 'TraceRegarding'.<br />
        /// TraceRegarding
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TraceRegarding = 8052,

        /// <summary>
        /// 'DDRule'.<br />
        /// Dedupe Rule
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DDRule = 10012,

        /// <summary>
        /// 'Note'.<br />
        /// An attachment such as a note or file attached to a Microsoft Dynamics CRM record.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Note = 5,

        /// <summary>
        /// 'InvoiceProduct'.<br />
        /// Individual product on an invoice.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InvoiceProduct = 1091,

        /// <summary>
        /// 'Territory'.<br />
        /// Defines a sales territory, the users and accounts (customer records) assigned to it, and the manager responsible for the territory.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Territory = 2013,

        /// <summary>
        /// 'InterProcessLock'.<br />
        /// Provides robust locking capability
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        InterProcessLock = 4011,

        /// <summary>
        /// 'ChildIncidentCount'.<br />
        /// Child incident count
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ChildIncidentCount = 113,

        /// <summary>
        /// 'BusinessUnitMap'.<br />
        /// Business module access for a queue.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BusinessUnitMap = 6,

        /// <summary>
        /// 'DisplayStringMap'.<br />
        /// 
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DisplayStringMap = 4101,

        /// <summary>
        /// 'Article'.<br />
        /// An article is a piece of knowledge content that can be published in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Article = 127,

        /// <summary>
        /// 'Address'.<br />
        /// Represents the address of an account or contact organization in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Address = 1071,

        /// <summary>
        /// 'ResourceSpecification'.<br />
        /// A resource that has a consumable number of hours.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ResourceSpecification = 4006,

        /// <summary>
        /// 'Queue'.<br />
        /// Virtual holder of CRM system activities.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Queue = 2020,

        /// <summary>
        /// 'ArticleTemplate'.<br />
        /// Represents a collection of information about the structure of an article, including sections, HTML formatting, title text, fonts, and other characteristics
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ArticleTemplate = 1016,

        /// <summary>
        /// 'SalesAttachment'.<br />
        /// Represents attachments that can be associated with a Microsoft Dynamics CRM quote, order, or invoice.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SalesAttachment = 1070,

        /// <summary>
        /// 'AuthorizationServer'.<br />
        /// AuthorizationServer
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AuthorizationServer = 1094,

        /// <summary>
        /// 'SharepointDocument'.<br />
        /// SharepointDocument
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SharepointDocument = 9507,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        ContractLine = 1011,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SdkMessageProcessingStep = 4608,

        /// <summary>
        /// 'SubscriptionManuallyTrackedObject'.<br />
        /// SubscriptionManuallyTrackedObject
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SubscriptionManuallyTrackedObject = 37,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        LeadAddress = 1017,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        FixedMonthlyFiscalCalendar = 2004,

        /// <summary>
        /// 'RelationshipRole'.<br />
        /// Relationship role
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RelationshipRole = 4500,

        /// <summary>
        /// 'Invoice'.<br />
        /// An invoice sent to a customer.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Invoice = 1090,

        /// <summary>
        /// 'PostConfiguration'.<br />
        /// Post Configuration
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PostConfiguration = 10001,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CompetitorAddress = 1004,

        /// <summary>
        /// 'OpportunityClose'.<br />
        /// OpportunityClose
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OpportunityClose = 4208,

        /// <summary>
        /// 'CaseCreationRule'.<br />
        /// Represents a rule that specifies the conditions that an incoming email message must satisfy for a case to be created when the message is processed by the Email Router.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CaseCreationRule = 9300,

        /// <summary>
        /// 'PriceList'.<br />
        /// PriceList
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PriceList = 1022,

        /// <summary>
        /// 'FieldSharing'.<br />
        /// FieldSharing
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FieldSharing = 44,

        /// <summary>
        /// 'Competitor'.<br />
        /// Competitor in Microsoft Dynamics CRM. You can maintain information about competitors and analyze the strengths and weaknesses of your competitors.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Competitor = 123,

        /// <summary>
        /// 'StatusMap'.<br />
        /// Represents a unique status for a status reason in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        StatusMap = 1075,

        /// <summary>
        /// 'FieldSecurityProfile'.<br />
        /// Field security profile.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FieldSecurityProfile = 1200,

        /// <summary>
        /// 'RibbonCommand'.<br />
        /// Represents the command metadata in a ribbon.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RibbonCommand = 1116,

        /// <summary>
        /// 'Notification'.<br />
        /// Notification
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Notification = 4110,

        /// <summary>
        /// 'Teamtemplate'.<br />
        /// Teamtemplate
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Teamtemplate = 92,

        /// <summary>
        /// 'BulkDeleteOperation'.<br />
        /// Bulk Delete Operation
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BulkDeleteOperation = 4424,

        /// <summary>
        /// 'OrganizationUI'.<br />
        /// Represents the organization's UI settings in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OrganizationUI = 1021,

        /// <summary>
        /// 'Process'.<br />
        /// Process
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Process = 4703,

        /// <summary>
        /// 'DocumentLocation'.<br />
        /// DocumentLocation
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DocumentLocation = 9508,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        FendarelLicense = 10005,

        /// <summary>
        /// 'TeamProfiles'.<br />
        /// TeamProfiles
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        TeamProfiles = 1203,

        /// <summary>
        /// 'SystemChart'.<br />
        /// Represents a chart metadata in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SystemChart = 1111,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        Contact = 2,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        RecurringAppointment = 4251,

        /// <summary>
        /// 'PluginTypeStatistic'.<br />
        /// Plugin type statistic
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PluginTypeStatistic = 4603,

        /// <summary>
        /// 'CompetitorProduct'.<br />
        /// Represents a unique product of a competitor company in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        CompetitorProduct = 1006,

        /// <summary>
        /// 'Privilege'.<br />
        /// Represents a definition of a permission that can be granted. A privilege is associated with an operation such as read, write, or delete on a particular entity or resource.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Privilege = 1023,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        QuarterlyFiscalCalendar = 2002,

        /// <summary>
        /// 'DDBulkDuplicate'.<br />
        /// Dedupe Bulk Duplicates Along With Action
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DDBulkDuplicate = 10006,

        /// <summary>
        /// 'ReportRelatedCategory'.<br />
        /// Represents the target for category relationship in a report.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ReportRelatedCategory = 9102,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        BusinessProcessFlowInstance = 4725,

        /// <summary>
        /// 'SocialProfile'.<br />
        /// Represents the member's social profile in Microsoft Dynamics CRM.
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SocialProfile = 99,

        /// <summary>
        /// 'Comment'.<br />
        /// Comment
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Comment = 8005,

        /// <summary>
        /// 'QueueItemCount'.<br />
        /// QueueItemCount
        /// </summary>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        QueueItemCount = 2023,
	}
}
