/*
 * Scores name-sized strings for match keys as Jaro-Winkler similarity, rounded to an integer from
 * 0 to 100. JaroWinkler handles the null and empty cases, takes the plain score from Jaro, and
 * then raises it for a common prefix of up to four characters. Best runs JaroWinkler over every
 * pair from two arrays and keeps the highest score. Comparison is ordinal and case-sensitive
 * throughout.
 */
using System;

namespace DuplicateDetection.Plugins.Helpers.MatchKeys
{
    /// <summary>
    /// String similarity as an integer percentage, through the Jaro-Winkler algorithm.
    /// It is a constant amount of work per character pair, and the strings are Name-sized.
    /// </summary>
    public static class Similarity
    {
        /// <summary>Winkler's common prefix weighting, and its cap.</summary>
        const int MaxPrefix = 4;
        /// <summary>
        /// A scale of 0.1 times at most 4 prefix characters adds at most 0.4 of the remaining gap,
        /// so the score never exceeds 1.
        /// </summary>
        const double PrefixScale = 0.1;

        /// <summary>
        /// Similarity of two strings, 0-100.
        /// </summary>
        public static int JaroWinkler(string left, string right)
        {
            // A null on either side scores 0, even when both are null, whereas two empty strings
            // score 100.
            if (left == null || right == null)
            {
                return 0;
            }

            if (left.Length == 0 && right.Length == 0)
            {
                return 100;
            }

            if (left.Length == 0 || right.Length == 0)
            {
                return 0;
            }

            // Exact equality is ordinal, so "Ann" and "ann" skip this shortcut and are scored.
            if (left == right)
            {
                return 100;
            }

            double jaro = Jaro(left, right);
            if (jaro <= 0)
            {
                return 0;
            }

            int prefix = 0;
            int limit = Math.Min(MaxPrefix, Math.Min(left.Length, right.Length));
            while (prefix < limit && left[prefix] == right[prefix])
            {
                prefix++;
            }

            // Worked example: MARTHA and MARHTA have a Jaro score of 0.944 and a shared prefix MAR
            // of 3, giving 0.944 + 0.3 × 0.056 = 0.961, which becomes 96.
            double combined = jaro + (prefix * PrefixScale * (1 - jaro));

            // Rounding away from zero means a score ending in exactly .5 rounds up.
            return (int)Math.Round(combined * 100, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The best similarity across two value arrays - e.g. one candidate's Email1-3
        /// against another's.
        /// </summary>
        public static int Best(string[] lefts, string[] rights)
        {
            // A null array scores 0, and null elements inside an array score 0 through
            // JaroWinkler.
            if (lefts == null || rights == null)
            {
                return 0;
            }

            int best = 0;
            foreach (string left in lefts)
            {
                foreach (string right in rights)
                {
                    int score = JaroWinkler(left, right);
                    if (score > best)
                    {
                        best = score;
                    }

                    // No pair can beat 100, so the search stops early.
                    if (best == 100)
                    {
                        return best;
                    }
                }
            }

            return best;
        }

        /// <summary>The plain Jaro score, 0-1.</summary>
        static double Jaro(string left, string right)
        {
            // The match window is half the longer length minus one; two 6-character strings get a
            // window of 2. For strings of length 1 this would be -1, so it is clamped to 0, which
            // allows only the same position.
            int matchDistance = Math.Max(left.Length, right.Length) / 2 - 1;
            if (matchDistance < 0)
            {
                matchDistance = 0;
            }

            bool[] leftMatched = new bool[left.Length];
            bool[] rightMatched = new bool[right.Length];

            int matches = 0;
            for (int i = 0; i < left.Length; i++)
            {
                int start = Math.Max(0, i - matchDistance);
                int end = Math.Min(i + matchDistance + 1, right.Length);

                // Each right character can be matched only once, and the first unused equal
                // character in the window is taken.
                for (int j = start; j < end; j++)
                {
                    if (!rightMatched[j] && left[i] == right[j])
                    {
                        leftMatched[i] = true;
                        rightMatched[j] = true;
                        matches++;
                        break;
                    }
                }
            }

            if (matches == 0)
            {
                return 0;
            }

            // Count transpositions: matched characters that are out of order.
            int transpositions = 0;
            // k walks the matched right characters in order, so the n-th left match is paired with
            // the n-th right match.
            int k = 0;
            for (int i = 0; i < left.Length; i++)
            {
                if (!leftMatched[i])
                {
                    continue;
                }

                // This loop stays in bounds because both sides hold the same number of matched
                // characters.
                while (!rightMatched[k])
                {
                    k++;
                }

                if (left[i] != right[k])
                {
                    transpositions++;
                }

                k++;
            }

            double matched = matches;
            // Each mismatched pair counts once and the total is halved. For MARTHA and MARHTA, 6
            // matches with T/H and H/T mismatched give 1 transposition, so the score is (1 + 1 +
            // 5/6) / 3 = 0.944.
            return (matched / left.Length + matched / right.Length + (matched - transpositions / 2.0) / matched) / 3.0;
        }
    }
}
