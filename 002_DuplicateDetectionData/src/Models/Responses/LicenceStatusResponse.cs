/*
 * Carries the licence state of an organisation to a client. It covers whether a licence exists,
 * its state and type with labels, validity and grace dates, trial limits and activation options.
 * It also covers the licence's binding to the organisation and a nested EnvironmentFacts, all
 * serialised under the DataMember names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// The state of the licence of this organisation.
	/// </summary>
	[DataContract]
	public class LicenceStatusResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "hasLicence")]
		public bool HasLicence { get; set; }
		[DataMember(Name = "state")]
		public string State { get; set; }
		[DataMember(Name = "stateLabel")]
		public string StateLabel { get; set; }
		[DataMember(Name = "type")]
		public string Type { get; set; }
		[DataMember(Name = "typeLabel")]
		public string TypeLabel { get; set; }
		/// <summary>
		/// ValidUntil is a string, and Perpetual and DaysRemaining are sent apart from it, so a
		/// client need not parse the date to read them.
		/// </summary>
		[DataMember(Name = "validUntil")]
		public string ValidUntil { get; set; }
		[DataMember(Name = "perpetual")]
		public bool Perpetual { get; set; }
		/// <summary>
		/// Day counts are plain ints, so a value that was not filled is sent as 0, which reads the
		/// same as zero days left.
		/// </summary>
		[DataMember(Name = "daysRemaining")]
		public int DaysRemaining { get; set; }
		[DataMember(Name = "inGrace")]
		public bool InGrace { get; set; }
		[DataMember(Name = "graceEndsOn")]
		public string GraceEndsOn { get; set; }
		[DataMember(Name = "graceDaysRemaining")]
		public int GraceDaysRemaining { get; set; }
		[DataMember(Name = "licencedFor")]
		public string LicencedFor { get; set; }
		[DataMember(Name = "organisationId")]
		public string OrganisationId { get; set; }
		[DataMember(Name = "boundToThisOrganisation")]
		public bool BoundToThisOrganisation { get; set; }
		[DataMember(Name = "codeIsForThisOrganisation")]
		public bool CodeIsForThisOrganisation { get; set; }
		/// <summary>
		/// The reply has no member for the whole code, only CodeTail and CodeLength.
		/// </summary>
		[DataMember(Name = "codeTail")]
		public string CodeTail { get; set; }
		[DataMember(Name = "codeLength")]
		public int CodeLength { get; set; }
		[DataMember(Name = "version")]
		public string Version { get; set; }
		/// <summary>
		/// Trial limits are plain ints, so either one is sent as 0 when not set.
		/// </summary>
		[DataMember(Name = "trialRuleLimit")]
		public int TrialRuleLimit { get; set; }
		[DataMember(Name = "trialMergeLimit")]
		public int TrialMergeLimit { get; set; }
		[DataMember(Name = "canApply")]
		public bool CanApply { get; set; }
		[DataMember(Name = "offlineActivation")]
		public bool OfflineActivation { get; set; }
		[DataMember(Name = "offlineSupported")]
		public bool OfflineSupported { get; set; }
		/// <summary>
		/// Environment is a nested object and is sent as null when not set.
		/// </summary>
		[DataMember(Name = "environment")]
		public EnvironmentFacts Environment { get; set; }
		[DataMember(Name = "notes")]
		public List<string> Notes { get; set; }
	}

	/// <summary>
	/// Facts about the environment the licence is used in.
	/// </summary>
	[DataContract]
	public class EnvironmentFacts
	{
		[DataMember(Name = "environmentId")]
		public string EnvironmentId { get; set; }
		[DataMember(Name = "friendlyName")]
		public string FriendlyName { get; set; }
		[DataMember(Name = "uniqueName")]
		public string UniqueName { get; set; }
		[DataMember(Name = "urlName")]
		public string UrlName { get; set; }
		[DataMember(Name = "geo")]
		public string Geo { get; set; }
		[DataMember(Name = "tenantId")]
		public string TenantId { get; set; }
		[DataMember(Name = "platformVersion")]
		public string PlatformVersion { get; set; }
		/// <summary>
		/// UserCount and TotalEnabledUsers are separate ints, with no relation between them
		/// enforced here.
		/// </summary>
		[DataMember(Name = "userCount")]
		public int UserCount { get; set; }
		[DataMember(Name = "totalEnabledUsers")]
		public int TotalEnabledUsers { get; set; }
	}
}
