using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Configuration
{
	[DataContract]
	public class SerializedRule: DuplicateDetectionRule
	{
		/// <summary>
		/// Members missing from stored data stay null after deserialization, so callers must not
		/// assume arrays.
		/// </summary>
		[DataMember]
		public DuplicateDetectionField[] Fields { get; set; }
		[DataMember]
		public String[] TriggeringFields { get; set; }
		[DataMember]
		public String SourceEntity { get; set; }
		[DataMember]
		public Int32? Trigger { get; set; }
		/// <summary>
		/// The cow_trigger values a rule is limited to one message with; 100000000 runs on both.
		/// </summary>
		public enum TriggerValue
		{
			OnCreate = 100000001,
			OnUpdate = 100000002,
		}
		[DataMember]
		public String ManualMergeFilterViewFields { get; set; }
	}
}
