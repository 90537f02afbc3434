/*
 * Carries the request for one duplicate set, identified by its result id, and the reply that shows
 * the set's records side by side. The reply names the run, table and rule and lists
 * DuplicateSetColumn entries. Each record is sent as a DuplicateSetRecord whose Values hold one
 * name and value pair per column. A client can line values up with columns through their shared
 * Name field.
 */
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// Asks for the details of one duplicate set.
	/// </summary>
	[DataContract]
	public class DuplicateSetDetailsRequest
	{
		[DataMember(Name = "resultId")]
		public string ResultId { get; set; }
	}

	/// <summary>
	/// The records of one duplicate set side by side.
	/// </summary>
	[DataContract]
	public class DuplicateSetDetailsResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "resultId")]
		public string ResultId { get; set; }
		[DataMember(Name = "runId")]
		public string RunId { get; set; }
		[DataMember(Name = "runName")]
		public string RunName { get; set; }
		[DataMember(Name = "entity")]
		public string Entity { get; set; }
		[DataMember(Name = "ruleId")]
		public string RuleId { get; set; }
		[DataMember(Name = "ruleName")]
		public string RuleName { get; set; }
		[DataMember(Name = "primaryIdAttribute")]
		public string PrimaryIdAttribute { get; set; }
		[DataMember(Name = "primaryNameAttribute")]
		public string PrimaryNameAttribute { get; set; }
		[DataMember(Name = "columns")]
		public DuplicateSetColumn[] Columns { get; set; }
		/// <summary>
		/// RecordsReadable covers the whole set, while each record has its own Readable flag; both
		/// are plain bools and default to false when not set.
		/// </summary>
		[DataMember(Name = "recordsReadable")]
		public bool RecordsReadable { get; set; }
		[DataMember(Name = "records")]
		public DuplicateSetRecord[] Records { get; set; }
		[DataMember(Name = "outcome")]
		public string Outcome { get; set; }
		[DataMember(Name = "notes")]
		public string[] Notes { get; set; }
	}

	/// <summary>
	/// A column shown for the records of a set.
	/// </summary>
	[DataContract]
	public class DuplicateSetColumn
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }
		[DataMember(Name = "label")]
		public string Label { get; set; }
	}

	/// <summary>
	/// The value of one column of one record.
	/// </summary>
	[DataContract]
	public class DuplicateSetValue
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }
		/// <summary>
		/// Every value is a string, whatever the column's type, so any formatting happens before
		/// the value is placed here.
		/// </summary>
		[DataMember(Name = "value")]
		public string Value { get; set; }
	}

	/// <summary>
	/// One record of a duplicate set.
	/// </summary>
	[DataContract]
	public class DuplicateSetRecord
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }
		[DataMember(Name = "name")]
		public string Name { get; set; }
		/// <summary>
		/// The record's state flags are independent bools; nothing here stops, for example, Merged
		/// and Failed from both being true.
		/// </summary>
		[DataMember(Name = "isAnchor")]
		public bool IsAnchor { get; set; }
		[DataMember(Name = "exists")]
		public bool Exists { get; set; }
		[DataMember(Name = "merged")]
		public bool Merged { get; set; }
		[DataMember(Name = "failed")]
		public bool Failed { get; set; }
		[DataMember(Name = "readable")]
		public bool Readable { get; set; }
		[DataMember(Name = "active")]
		public bool Active { get; set; }
		[DataMember(Name = "values")]
		public DuplicateSetValue[] Values { get; set; }
		[DataMember(Name = "createdOn")]
		public string CreatedOn { get; set; }
		[DataMember(Name = "modifiedOn")]
		public string ModifiedOn { get; set; }
		[DataMember(Name = "matchedOn")]
		public string MatchedOn { get; set; }
		/// <summary>
		/// MatchScore is nullable, so a record without a score is sent as null and stays distinct
		/// from a score of 0.
		/// </summary>
		[DataMember(Name = "matchScore")]
		public int? MatchScore { get; set; }
		[DataMember(Name = "dismissed")]
		public bool Dismissed { get; set; }
		[DataMember(Name = "breakdown")]
		public MatchBreakdown Breakdown { get; set; }
	}
}
