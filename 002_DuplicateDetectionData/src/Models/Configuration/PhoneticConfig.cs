using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Configuration
{
	[DataContract]
	public class PhoneticConfig
	{
		[DataMember]
		public string Entity { get; set; }

		[DataMember]
		public string Field { get; set; }

		[DataMember]
		public string PhoneticField { get; set; }

		// Optional alternate representation of Field, stored in its OWN column
		// (named by AlternatePhoneticColumn.NameFor, eg "firstname_alt") instead of replacing the main
		// phonetic column. Existing configs that don't set this are unaffected.
		[DataMember]
		public string AlternatePhoneticField { get; set; }
		
		[DataMember]
		public int Language { get; set; }
		
		[DataMember]
		public int KeyType { get; set; }
		
		[DataMember]
		public string Region { get; set; }
		
		[DataMember]
		public string Options { get; set; }
		
		/// <summary>
		/// Only these three are required; AlternatePhoneticField, Language, KeyType, Region and
		/// Options may be unset and still pass.
		/// </summary>
		public bool IsValid() => !String.IsNullOrWhiteSpace(Entity) && !String.IsNullOrWhiteSpace(Field) && !String.IsNullOrWhiteSpace(PhoneticField);
	}
}
