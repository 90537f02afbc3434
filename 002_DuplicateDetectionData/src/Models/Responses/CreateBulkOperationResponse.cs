/*
 * Serializable reply for a created bulk operation: source table name, rule name, the operation's
 * Guid and a report URL kept as a string.
 */
using System;

namespace DuplicateDetection.Data.Models.Responses
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public class CreateBulkOperationResponse
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string SourceEntity { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string RuleName { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Guid BulkOperationId { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ReportUrl { get; set; }
	}
}
