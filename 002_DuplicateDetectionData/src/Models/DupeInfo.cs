/*
 * Serializable record of one duplicate: the record's Guid plus the related record's id and name,
 * with the id kept as a string.
 */
using System;

namespace DuplicateDetection.Data.Models
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public class DupeInfo
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Guid RecordId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string RelatedId { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string RelatedName { get; set; }
	}
}
