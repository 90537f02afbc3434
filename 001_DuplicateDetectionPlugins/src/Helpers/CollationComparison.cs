/*
 * Compares strings by the invariant culture so that case and accents do not matter: "Resume" and
 * "résumé" count as equal, and "É" is a prefix of "eclair". Null never matches, and an empty
 * search string matches any non-null value.
 */
using System.Globalization;

namespace DuplicateDetection.Plugins.Helpers
{
    // String comparisons that ignore case and accents.
    public static class CollationComparison
    {
        /// <summary>
        /// IgnoreNonSpace drops combining marks such as accents; it does not ignore spaces or
        /// punctuation.
        /// </summary>
        private const CompareOptions Collation = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

        private static CompareInfo Comparer => CultureInfo.InvariantCulture.CompareInfo;

        public static bool StartsWith(string value, string prefix)
        {
            if (value == null || prefix == null) return false;
            if (prefix.Length == 0) return true;
            return Comparer.IsPrefix(value, prefix, Collation);
        }

        public static bool EndsWith(string value, string suffix)
        {
            if (value == null || suffix == null) return false;
            if (suffix.Length == 0) return true;
            return Comparer.IsSuffix(value, suffix, Collation);
        }

        public static bool Contains(string value, string part)
        {
            if (value == null || part == null) return false;
            if (part.Length == 0) return true;
            return Comparer.IndexOf(value, part, Collation) >= 0;
        }

        public static bool AreEqual(string left, string right)
        {
            // Two nulls are equal here, unlike the search methods, where any null gives false.
            if (left == null && right == null) return true;
            if (left == null || right == null) return false;
            return Comparer.Compare(left, right, Collation) == 0;
        }
    }
}
