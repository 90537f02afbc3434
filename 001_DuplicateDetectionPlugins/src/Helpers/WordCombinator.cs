using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DuplicateDetection.Data.Models;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// The words of a text value and the pairs of neighbouring words the "two words" comparison searches for.
    /// </summary>
    public static class WordCombinator
    {
        /// <summary>
        /// The words of a value, in order: runs of letters, digits and apostrophes. Null or blank gives none.
        /// </summary>
        public static IEnumerable<string> Tokenise(string value)
        {
            var words = new List<string>();
            if (string.IsNullOrWhiteSpace(value))
            {
                return words;
            }

            var word = new StringBuilder();
            foreach (var letter in value)
            {
                if (char.IsLetterOrDigit(letter) || letter == '\'')
                {
                    word.Append(letter);
                    continue;
                }

                if (word.Length > 0)
                {
                    words.Add(word.ToString());
                    word.Clear();
                }
            }

            if (word.Length > 0)
            {
                words.Add(word.ToString());
            }

            return words;
        }

        /// <summary>
        /// The pairs of neighbouring words of a value, in order, once the ignore words (any letter case) are taken out; each
        /// pair once, at most <paramref name="max"/> of them. A value of fewer than two words gives none.
        /// </summary>
        public static TwoWordCombination[] Build2WordCombinations(string value, string[] ignoreWords, int max)
        {
            var ignored = new HashSet<string>(ignoreWords ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var words = Tokenise(value).Where(w => !ignored.Contains(w)).ToList();

            var combinations = new List<TwoWordCombination>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < words.Count && combinations.Count < max; i++)
            {
                if (seen.Add(words[i] + " " + words[i + 1]))
                {
                    combinations.Add(new TwoWordCombination(words[i], words[i + 1]));
                }
            }

            return combinations.ToArray();
        }
    }
}
