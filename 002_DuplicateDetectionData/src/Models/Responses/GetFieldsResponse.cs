/*
 * Returns a table's column descriptions as an array of Field, plus the name of its primary ID
 * column.
 */
using DuplicateDetection.Data.Models;

namespace DuplicateDetection.Data.Models.Responses
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public class GetFieldsResponse
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public Field[] Fields { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string PrimaryIdField { get; set; }
	}
}
