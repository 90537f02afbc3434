using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models.Responses
{
	/// <summary>
	/// The built-in words used when match keys are made.
	/// </summary>
	[DataContract]
	public class MatchSynonymBuiltInsResponse
	{
		[DataMember(Name = "error")]
		public string Error { get; set; }
		[DataMember(Name = "abbreviations")]
		public List<BuiltInWord> Abbreviations { get; set; }
		[DataMember(Name = "givenNames")]
		public List<BuiltInWord> GivenNames { get; set; }
		[DataMember(Name = "legalForms")]
		public List<BuiltInLegalForms> LegalForms { get; set; }
		[DataMember(Name = "droppedWords")]
		public List<string> DroppedWords { get; set; }
	}

	/// <summary>
	/// A word and what it stands for.
	/// </summary>
	[DataContract]
	public class BuiltInWord
	{
		[DataMember(Name = "from")]
		public string From { get; set; }
		[DataMember(Name = "to")]
		public string To { get; set; }
	}

	/// <summary>
	/// The legal forms of one region.
	/// </summary>
	[DataContract]
	public class BuiltInLegalForms
	{
		[DataMember(Name = "region")]
		public string Region { get; set; }
		[DataMember(Name = "forms")]
		public List<string> Forms { get; set; }
	}
}
