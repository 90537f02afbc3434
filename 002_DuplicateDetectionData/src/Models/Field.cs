/*
 * Describes one column of a table for serialization: schema and display name, a numeric type and a
 * type name, whether rules support it, date-time behaviour, language code, and an optional array
 * of options. FieldOption holds one option's label and value, with the value kept as a string.
 * GetFieldsResponse returns an array of these.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace DuplicateDetection.Data.Models
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public class Field
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string SchemaName { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Name { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int Type { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string AttributeType { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool SupportedByRules { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string DateTimeBehavior { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int LanguageCode { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public FieldOption[] Options { get; set; }
	}
	[System.Runtime.Serialization.DataContractAttribute()]
	public class FieldOption
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Label { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Value { get; set; }
	}
}
