#pragma warning disable CS1591

namespace DuplicateDetection.Data
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("CrmSvcUtil", "9.1.0.95")]
	public partial class DataContext : Microsoft.Xrm.Sdk.Client.OrganizationServiceContext
	{
		public DataContext(Microsoft.Xrm.Sdk.IOrganizationService service) : base(service)
		{
		}

		public System.Linq.IQueryable<Annotation> AnnotationSet
		{
			get { return this.CreateQuery<Annotation>(); }
		}

		public System.Linq.IQueryable<BusinessUnit> BusinessUnitSet
		{
			get { return this.CreateQuery<BusinessUnit>(); }
		}

		public System.Linq.IQueryable<cow_backgroundoperation> cow_backgroundoperationSet
		{
			get { return this.CreateQuery<cow_backgroundoperation>(); }
		}

		public System.Linq.IQueryable<cow_cow_dataqualityrule_ignore_systemuser> cow_cow_dataqualityrule_ignore_systemuserSet
		{
			get { return this.CreateQuery<cow_cow_dataqualityrule_ignore_systemuser>(); }
		}

		public System.Linq.IQueryable<cow_cowialicense> cow_cowialicenseSet
		{
			get { return this.CreateQuery<cow_cowialicense>(); }
		}

		public System.Linq.IQueryable<cow_DataQualityRule> cow_DataQualityRuleSet
		{
			get { return this.CreateQuery<cow_DataQualityRule>(); }
		}

		public System.Linq.IQueryable<cow_duplicatedetectionbulkduplicate> cow_duplicatedetectionbulkduplicateSet
		{
			get { return this.CreateQuery<cow_duplicatedetectionbulkduplicate>(); }
		}

		public System.Linq.IQueryable<cow_duplicatedetectionbulkoperation> cow_duplicatedetectionbulkoperationSet
		{
			get { return this.CreateQuery<cow_duplicatedetectionbulkoperation>(); }
		}

		public System.Linq.IQueryable<cow_duplicatedetectionbulkresult> cow_duplicatedetectionbulkresultSet
		{
			get { return this.CreateQuery<cow_duplicatedetectionbulkresult>(); }
		}

		public System.Linq.IQueryable<cow_duplicatedetectionfield> cow_duplicatedetectionfieldSet
		{
			get { return this.CreateQuery<cow_duplicatedetectionfield>(); }
		}

		public System.Linq.IQueryable<cow_duplicatedetectionmerge> cow_duplicatedetectionmergeSet
		{
			get { return this.CreateQuery<cow_duplicatedetectionmerge>(); }
		}

		public System.Linq.IQueryable<cow_duplicatedetectionoperation> cow_duplicatedetectionoperationSet
		{
			get { return this.CreateQuery<cow_duplicatedetectionoperation>(); }
		}

		public System.Linq.IQueryable<cow_duplicatedetectionrule> cow_duplicatedetectionruleSet
		{
			get { return this.CreateQuery<cow_duplicatedetectionrule>(); }
		}

		public System.Linq.IQueryable<cow_label> cow_labelSet
		{
			get { return this.CreateQuery<cow_label>(); }
		}

		public System.Linq.IQueryable<cow_PhoneticMatchField> cow_PhoneticMatchFieldSet
		{
			get { return this.CreateQuery<cow_PhoneticMatchField>(); }
		}

		public System.Linq.IQueryable<IncidentResolution> IncidentResolutionSet
		{
			get { return this.CreateQuery<IncidentResolution>(); }
		}

		public System.Linq.IQueryable<List> ListSet
		{
			get { return this.CreateQuery<List>(); }
		}

		public System.Linq.IQueryable<ListMember> ListMemberSet
		{
			get { return this.CreateQuery<ListMember>(); }
		}

		public System.Linq.IQueryable<OpportunityClose> OpportunityCloseSet
		{
			get { return this.CreateQuery<OpportunityClose>(); }
		}

		public System.Linq.IQueryable<OrderClose> OrderCloseSet
		{
			get { return this.CreateQuery<OrderClose>(); }
		}

		public System.Linq.IQueryable<Organization> OrganizationSet
		{
			get { return this.CreateQuery<Organization>(); }
		}

		public System.Linq.IQueryable<PluginAssembly> PluginAssemblySet
		{
			get { return this.CreateQuery<PluginAssembly>(); }
		}

		public System.Linq.IQueryable<PluginType> PluginTypeSet
		{
			get { return this.CreateQuery<PluginType>(); }
		}

		public System.Linq.IQueryable<QuoteClose> QuoteCloseSet
		{
			get { return this.CreateQuery<QuoteClose>(); }
		}

		public System.Linq.IQueryable<Report> ReportSet
		{
			get { return this.CreateQuery<Report>(); }
		}

		public System.Linq.IQueryable<Role> RoleSet
		{
			get { return this.CreateQuery<Role>(); }
		}

		public System.Linq.IQueryable<SavedQuery> SavedQuerySet
		{
			get { return this.CreateQuery<SavedQuery>(); }
		}

		public System.Linq.IQueryable<SdkMessage> SdkMessageSet
		{
			get { return this.CreateQuery<SdkMessage>(); }
		}

		public System.Linq.IQueryable<SdkMessageFilter> SdkMessageFilterSet
		{
			get { return this.CreateQuery<SdkMessageFilter>(); }
		}

		public System.Linq.IQueryable<SdkMessageProcessingStep> SdkMessageProcessingStepSet
		{
			get { return this.CreateQuery<SdkMessageProcessingStep>(); }
		}

		public System.Linq.IQueryable<SdkMessageProcessingStepImage> SdkMessageProcessingStepImageSet
		{
			get { return this.CreateQuery<SdkMessageProcessingStepImage>(); }
		}

		public System.Linq.IQueryable<SdkMessageProcessingStepSecureConfig> SdkMessageProcessingStepSecureConfigSet
		{
			get { return this.CreateQuery<SdkMessageProcessingStepSecureConfig>(); }
		}

		public System.Linq.IQueryable<SystemForm> SystemFormSet
		{
			get { return this.CreateQuery<SystemForm>(); }
		}

		public System.Linq.IQueryable<SystemUser> SystemUserSet
		{
			get { return this.CreateQuery<SystemUser>(); }
		}

		public System.Linq.IQueryable<SystemUserRoles> SystemUserRolesSet
		{
			get { return this.CreateQuery<SystemUserRoles>(); }
		}

		public System.Linq.IQueryable<Team> TeamSet
		{
			get { return this.CreateQuery<Team>(); }
		}

		public System.Linq.IQueryable<UserQuery> UserQuerySet
		{
			get { return this.CreateQuery<UserQuery>(); }
		}

		public System.Linq.IQueryable<WebResource> WebResourceSet
		{
			get { return this.CreateQuery<WebResource>(); }
		}
	}
}
#pragma warning restore CS1591
