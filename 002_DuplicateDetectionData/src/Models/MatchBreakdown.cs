using System.Runtime.Serialization;

namespace DuplicateDetection.Data.Models
{
	/// <summary>
	/// A compact record of why a match scored what it did. Short serialized names are used
	/// and some default (zero) values are omitted.
	///
	/// v:     format version.
	/// found: position of the winning alternative group (1 = first).
	/// of:    total alternative groups defined.
	/// sum:   sum of matching points across all groups.
	/// score: the overall match percentage, 0-100.
	/// alts:  one entry per group, in order.
	/// </summary>
	[DataContract]
	public class MatchBreakdown
	{
		/// <summary>
		/// The short Names and the Order values fix the serialized shape. Renaming a property is
		/// harmless, but changing a Name or Order changes the output.
		/// </summary>
		[DataMember(Name = "v", Order = 0)]
		public int Version { get; set; }

		[DataMember(Name = "found", Order = 1)]
		public int FoundOn { get; set; }

		[DataMember(Name = "of", Order = 2)]
		public int Of { get; set; }

		[DataMember(Name = "sum", Order = 3)]
		public int Sum { get; set; }

		[DataMember(Name = "score", Order = 4)]
		public int Score { get; set; }

		[DataMember(Name = "alts", Order = 5)]
		public MatchBreakdownAlternative[] Alternatives { get; set; }
	}

	/// <summary>
	/// Pairs a candidate id string with its match breakdown.
	/// </summary>
	[DataContract]
	public class CandidateBreakdown
	{
		[DataMember(Name = "id", Order = 0)]
		public string Id { get; set; }

		[DataMember(Name = "b", Order = 1)]
		public MatchBreakdown Breakdown { get; set; }
	}

	[DataContract]
	public class MatchBreakdownAlternative
	{
		[DataMember(Name = "g", Order = 0)]
		public int Group { get; set; }

		[DataMember(Name = "p", Order = 1)]
		public int Points { get; set; }

		[DataMember(Name = "c", Order = 2)]
		public bool Counted { get; set; }

		/// <summary>
		/// A null Fields array is left out of the output, so readers must treat a missing "f" as no
		/// fields.
		/// </summary>
		[DataMember(Name = "f", Order = 3, EmitDefaultValue = false)]
		public MatchBreakdownField[] Fields { get; set; }
	}

	[DataContract]
	public class MatchBreakdownField
	{
		[DataMember(Name = "n", Order = 0)]
		public string Name { get; set; }

		[DataMember(Name = "cmp", Order = 1)]
		public string Comparison { get; set; }

		[DataMember(Name = "p", Order = 2)]
		public int Points { get; set; }

		/// <summary>
		/// A KeyType of 0 is left out, so a missing "k" means 0.
		/// </summary>
		[DataMember(Name = "k", Order = 3, EmitDefaultValue = false)]
		public int KeyType { get; set; }

		/// <summary>
		/// A null Source, like a null Label below, is left out of the output.
		/// </summary>
		[DataMember(Name = "src", Order = 4, EmitDefaultValue = false)]
		public string Source { get; set; }

		[DataMember(Name = "label", Order = 5, EmitDefaultValue = false)]
		public string Label { get; set; }
	}
}
