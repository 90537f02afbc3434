/*
 * Describes duplicate detection rules as data contracts at two levels. DuplicateDetectionRuleBase
 * carries only the rule's Guid and name, and DuplicateDetectionRule adds the full settings. These
 * cover the target table, save and inactive-record options, two optional score bars, a result
 * view, run-as options, metadata and layout XML, ID and primary name columns for source and
 * target, ownership, an entity filter code, FetchXML filters, and a list of users to ignore kept
 * as one string.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace DuplicateDetection.Data.Models
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public class DuplicateDetectionRuleBase
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Guid DuplicateDetectionRuleId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Name { get; set; }
	}

	/// <summary>
	/// DataContractSerializer writes base class members before derived ones, so the Guid and name
	/// come first.
	/// </summary>
	[System.Runtime.Serialization.DataContractAttribute()]
	public class DuplicateDetectionRule : DuplicateDetectionRuleBase
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string TargetEntity { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool AllowSaveDuplicate { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool IncludeInactive { get; set; }
		/// <summary>
		/// Nullable, so an unset bar stays distinct from 0; the same holds for ReviewBar.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int? HighBar { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int? ReviewBar { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Guid ResultViewId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool RunAsSystem { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public EntityReference RunAsUserId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string MetadataXml { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string LayoutXml { get; set; }
		/// <summary>
		/// Kept apart from PrimaryIdAttribute so the source table and the target can use different
		/// ID columns.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string SourcePrimaryIdAttribute { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string PrimaryIdAttribute { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string SourcePrimaryField { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string TargetPrimaryField { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool OrganizationOwned { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int EntityFilter { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string SourceFilteringFetchXml { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string TargetFilteringFetchXml { get; set; }
		/// <summary>
		/// A single string, not an array; any splitting into users happens outside this class.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string IgnoreUsersList { get; set; }
	}
}
