/*
 * Describes one field comparison of a duplicate detection rule as a data contract: source and
 * target columns, a field type code, text handling options, match grouping and weight, generated
 * key settings, and blocking keys. BlockingKeyInfo carries the column, alternate column, key type,
 * region, options and language of one blocking key. Two derived members are not data members, so
 * they never serialize. AllBlockingKeys merges the single BlockingKey into the BlockingKeys array,
 * and IgnoreWordsArray splits the IgnoreWords text into words. Both build a new array on every
 * call and return an empty array rather than null.
 */
using DuplicateDetection.Data;
using System;
using System.Linq;

namespace DuplicateDetection.Data.Models
{
	[System.Runtime.Serialization.DataContractAttribute()]
	public class BlockingKeyInfo
	{
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Column { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string AlternateColumn { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int KeyType { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Region { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Options { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int Language { get; set; }
	}

	[System.Runtime.Serialization.DataContractAttribute()]
	public class DuplicateDetectionField
	{
		/// <summary>
		/// FieldType codes, as BaseOperation.GetDupeDecAttributeType gives them. It folds BigInt into
		/// Integer, memo into Text and Picklist into OptionSet, so no field carries Int64,
		/// MultiLineText or Picklist.
		/// </summary>
		public static class OptionSetFieldType
		{
			public const int Text = 100000000;
			public const int OptionSet = 100000001;
			public const int Decimal = 100000004;
			public const int Money = 100000005;
			public const int Lookup = 100000007;
			public const int Integer = 100000008;
			public const int Int64 = 100000009;
			public const int MultiLineText = 100000010;
			public const int Picklist = 100000011;
		}
		/// <summary>
		/// GeneratedKeyType values: the key type of the match key column. Email and registration
		/// number are MatchKeyEncoder's; no current key type carries the others.
		/// </summary>
		public static class OptionSetGeneratedKeyType
		{
			public const int TeamsUserKey = 181470001;
			public const int FuzzyMatchHammer = 181470002;
			public const int ManagerChainOrder = 181470003;
			public const int ManagerChainDepth = 181470004;
			public const int RamsTypeKey = 181470005;
			public const int GeneratedEmail = 181470012;
			public const int ValidatedRegistrationNumber = 181470013;
		}
		[System.Runtime.Serialization.DataMemberAttribute()]
		public BlockingKeyInfo BlockingKey { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public BlockingKeyInfo[] BlockingKeys { get; set; }
		/// <summary>
		/// Builds the full key list with the array entries first, in their order, and the single
		/// BlockingKey last. For example, with BlockingKeys = [A("name"), null] and BlockingKey on
		/// "Name", the result is [A], because null entries are dropped and columns compare ignoring
		/// case. If BlockingKey were on "email", the result would be [A, email]. When both members
		/// are null, the result is an empty array.
		/// </summary>
		public BlockingKeyInfo[] AllBlockingKeys()
		{
			var keys = new System.Collections.Generic.List<BlockingKeyInfo>();
			// Only null entries are removed here; two array entries on the same column both stay.
			if (BlockingKeys != null)
				keys.AddRange(BlockingKeys.Where(k => k != null));
			// The single key is skipped when any array key has the same column; two null columns
			// also count as equal.
			if (BlockingKey != null && !keys.Any(k => string.Equals(k.Column, BlockingKey.Column, StringComparison.OrdinalIgnoreCase)))
				keys.Add(BlockingKey);
			return keys.ToArray();
		}
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string SourceField { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string TargetField { get; set; }
		/// <summary>
		/// Holds one of the OptionSetFieldType codes.
		/// </summary>
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int FieldType { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool RemoveWhiteSpace { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int TextComparison { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int TextComparisonN { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool TrimText { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool CompareBlankValues { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool CompareLookupsAsText { get; set; }

		[System.Runtime.Serialization.DataMemberAttribute()]
		public string IgnoreWords { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string DateTimeBehavior { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string TargetAlternateField { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int MatchGroup { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int? MatchWeight { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool IsGeneratedKey { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public int GeneratedKeyType { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string GeneratedKeyRegion { get; set; }
		[System.Runtime.Serialization.DataMemberAttribute()]
		public string GeneratedKeySource { get; set; }
		/// <summary>
		/// Recomputed on every read. For example, "Inc, Ltd\r\n  Co ,," yields ["Inc", "Ltd",
		/// "Co"]. Words separated only by spaces stay together, so "the company" remains one entry.
		/// </summary>
		public string[] IgnoreWordsArray
		{
			get
			{
				// Null or empty text gives an empty array, never null.
				if (string.IsNullOrEmpty(IgnoreWords))
					return new string[] { };
				return IgnoreWords.Split(new char[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(word => word.Trim())
					.Where(word => word.Length > 0)
					.ToArray();
			}
		}
	}
}
