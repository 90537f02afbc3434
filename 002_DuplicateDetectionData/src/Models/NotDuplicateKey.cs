using System;

namespace DuplicateDetection.Data.Models
{
	/// <summary>
	/// Canonical, entity-agnostic key for a pair of records.
	///
	/// Builds a stable, order-independent string out of (entityA, recordA) and (entityB, recordB).
	/// The same pair, regardless of which side is "current" vs "candidate", always maps to the
	/// exact same string.
	///
	/// The pair is always unordered: swapping the two records yields the exact same key.
	///
	/// Format: "{entityA}|{recordA:D}|{entityB}|{recordB:D}", with the side order normalized so
	///         that whichever side would sort first ordinally always comes first.
	/// </summary>
	public static class NotDuplicateKey
	{
		/// <summary>
		/// Separator also joins entity name and id inside each side, so a key holds four parts
		/// split by "|".
		/// </summary>
		public const string Separator = "|";

		public static string For(string entityA, Guid recordA, string entityB, Guid recordB)
		{
			if (string.IsNullOrWhiteSpace(entityA) || string.IsNullOrWhiteSpace(entityB))
				return null;

			if (recordA == Guid.Empty || recordB == Guid.Empty)
				return null;

			// The same record on both sides is not a pair and gets null. Entity names are compared
			// trimmed and ignoring case, so "Account" and " account" count as the same.
			if (recordA == recordB && Same(entityA, entityB))
				return null;

			var a = Side(entityA, recordA);
			var b = Side(entityB, recordB);

			// Each side is already trimmed and lowercased, so this ordinal order does not depend
			// on input case or on which record is passed first.
			return string.CompareOrdinal(a, b) <= 0
				? a + Separator + b
				: b + Separator + a;
		}

		public static string For(string entityA, string recordA, string entityB, string recordB)
		{
			// An id string that does not parse as a Guid gives null, the same as an empty Guid.
			if (!Guid.TryParse(recordA, out var a) || !Guid.TryParse(recordB, out var b))
				return null;

			return For(entityA, a, entityB, b);
		}

		private static string Side(string entity, Guid record)
		{
			// Example: " Account " with an id gives "account|" followed by the id in lowercase
			// hyphenated form.
			return $"{entity.Trim().ToLowerInvariant()}{Separator}{record:D}".ToLowerInvariant();
		}

		private static bool Same(string a, string b)
		{
			// A null name is treated as an empty string.
			return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
		}
	}
}
