/*
 * Serializable container carrying the active rules as one array.
 */
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Configuration
{
	[DataContract]
	public class Rules
	{
		/// <summary>
		/// Stays null if the serialized input omits this member.
		/// </summary>
		[DataMember]
		public SerializedRule[] ActiveRules { get; set; }
	}
}
