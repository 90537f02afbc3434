using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// Points out of Max per field, summed per OR-group, with other satisfied arms added in and the
    /// total capped at Max.
    /// </summary>
    public static class MatchScoring
    {
        public const int Max = 100;
        public const int DefaultHighBar = 85;
        public const int DefaultReviewBar = 40;

        /// <summary>The smallest number of values a field has to have been seen with before its own
        /// data is reckoned to say anything about how common a value is.</summary>
        public const int MinSampleForRarity = 20;

        /// <summary>Where a field's share of distinct values stops earning more: a field distinct in
        /// nine records out of ten already earns its full weight.</summary>
        private const double FullCreditDistinctness = 0.9;

        public const int Min = 5;

        public const int ValidatedRegistrationWeight = 60;

        /// <summary>Clamps a tenant's stored bars to 0..Max, falling back to the defaults.</summary>
        public static void BarsFor(int? storedHigh, int? storedReview, out int highBar,
            out int reviewBar)
        {
            // Stored 120 becomes 100, -5 becomes 0, and null becomes 85.
            highBar = System.Math.Max(0, System.Math.Min(Max, storedHigh ?? DefaultHighBar));
            reviewBar = System.Math.Max(0, System.Math.Min(Max, storedReview ?? DefaultReviewBar));
            // A tenant that sets the review bar above the claim bar asks for a review queue
            // no pair can ever be in. Both bars then mean the claim one.
            if (reviewBar > highBar) reviewBar = highBar;
        }

        /// <summary>False for the parent/child, formula and email comparisons, whose agreement is not
        /// measured by how often a value occurs.</summary>
        public static bool CanMeasureRarity(int textComparison)
        {
            switch (textComparison)
            {
                case (int)WordComparisonMethod.Contains: return false;
                case (int)WordComparisonMethod.Similar:     return false;
            }
            // Every other comparison, exact and similar-distance included, can be measured.
            return textComparison != (int)WordComparisonMethod.TwoWords;
        }

        /// <summary>How much of a field's weight survives in these records, from the share of distinct
        /// values among those seen. One where the sample is too small to say.</summary>
        public static double RarityFactor(int distinctValues, int valuesSeen)
        {
            // Under 20 values, no distinct count, or more distinct values than values seen: the
            // counts say nothing, so the weight is kept whole.
            if (valuesSeen < MinSampleForRarity || distinctValues <= 0 || distinctValues > valuesSeen) return 1d;
            // 45 distinct of 100 gives 0.45 / 0.9 = 0.5. 95 of 100 gives 1.06, capped at 1.
            return System.Math.Min(1d, (double)distinctValues / valuesSeen / FullCreditDistinctness);
        }

        /// <summary>A derived weight scaled by a factor between zero and one, never above the derived
        /// weight and never below <see cref="Min"/>.</summary>
        public static int ScaleWeight(int derivedWeight, double factor)
        {
            // The factor is clamped to 0..1 first. Midpoints round away from zero, so 45 × 0.5 =
            // 22.5 gives 23.
            var scaled = (int)System.Math.Round(derivedWeight *
                System.Math.Max(0d, System.Math.Min(1d, factor)), System.MidpointRounding.AwayFromZero);
            return System.Math.Max(Min, System.Math.Min(derivedWeight, scaled));
        }

        /// <summary>The weight a field earns given how often its values occur. A field with no sample
        /// to be judged on keeps its derived weight.</summary>
        public static int RarityAdjustedWeight(int derivedWeight, int distinctValues, int valuesSeen)
        {
            // Here the derived weight comes back as it is, with no Min floor. 70 with 30 distinct
            // of 60: 0.5 / 0.9 × 70 = 38.9, giving 39.
            if (valuesSeen < MinSampleForRarity || distinctValues <= 0 || distinctValues > valuesSeen) return derivedWeight;
            var factor = (double)distinctValues / valuesSeen;
            var capped = System.Math.Min(1d, factor / FullCreditDistinctness);
            var adjusted = (int)System.Math.Round(derivedWeight * capped, System.MidpointRounding.AwayFromZero);
            return System.Math.Max(Min, System.Math.Min(derivedWeight, adjusted));
        }

        /// <summary>False for the one comparison that has a direction: which end of a parent/child
        /// match is the parent is not a symmetric fact about the pair.</summary>
        public static bool IsSymmetric(int textComparison) =>
            textComparison != (int)WordComparisonMethod.Contains;

        /// <summary>Whether an arm is symmetric: none of its fields carry a direction.</summary>
        public static bool ArmIsSymmetric(System.Collections.Generic.IEnumerable<DuplicateDetectionField> fields,
            int matchGroup)
        {
            // Null fields count as not symmetric. A group with no fields counts as symmetric,
            // because All over nothing is true.
            return fields != null && fields.Where(f => f != null && f.MatchGroup == matchGroup)
                .All(f => IsSymmetric(f.TextComparison));
        }

        /// <summary>Sums the points of every arm a pair actually satisfies, capped at <see cref="Max"/>.
        /// Zero where the arm that found the pair has no score.</summary>
        public static int ScoreWithCorroboration(
            Dictionary<int, int> groupScores,
            IEnumerable<DuplicateDetectionField> fields,
            int foundOnGroup,
            IEnumerable<int> satisfiedGroups)
        {
            var explanation = Explain(groupScores, fields, foundOnGroup, satisfiedGroups);
            return explanation != null ? explanation.Score : 0;
        }

        /// <summary>The breakdown behind a pair's score: which arms were satisfied, what each
        /// was carrying, and whether it was counted.
        ///
        /// Computed once per pair so the score and what explains it cannot disagree. Other arms
        /// count only where both they and the arm that found the pair are symmetric.</summary>
        public static ScoreExplanation Explain(
            Dictionary<int, int> groupScores,
            IEnumerable<DuplicateDetectionField> fields,
            int foundOnGroup,
            IEnumerable<int> satisfiedGroups)
        {
            // A found-on group with no score gives no explanation, and the pair scores 0.
            if (groupScores == null || !groupScores.TryGetValue(foundOnGroup, out var foundOnScore))
                return null;

            var explanation = new ScoreExplanation
            {
                FoundOnGroup = foundOnGroup,
                // The arm that surfaced the pair is always counted: it is what put the pair there.
                Parts = new List<ScorePart> { new ScorePart { Group = foundOnGroup, Points = foundOnScore, Counted = true, FoundOn = true } },
                Sum = foundOnScore
            };

            if (satisfiedGroups != null)
            {
                var foundOnArmSymmetric = ArmIsSymmetric(fields, foundOnGroup);
                // Ascending order gives the same Parts for the same inputs. Distinct keeps a
                // repeated group from being listed twice.
                foreach (var group in satisfiedGroups.Distinct().OrderBy(g => g))
                {
                    if (group == foundOnGroup || !groupScores.TryGetValue(group, out var points)) continue;
                    // A parent/child field on either arm leaves the extra arm listed but not
                    // counted. A symmetric found-on arm worth 45 plus a symmetric arm worth 30
                    // gives Sum 75.
                    var countsViaValue = foundOnArmSymmetric && ArmIsSymmetric(fields, group);
                    explanation.Parts.Add(new ScorePart { Group = group, Points = points, Counted = countsViaValue });
                    if (countsViaValue) explanation.Sum += points;
                }
            }

            // Sum stays uncapped for the breakdown. 70 + 60 gives Sum 130 and Score 100.
            explanation.Score = System.Math.Min(Max, explanation.Sum);
            return explanation;
        }

        /// <summary>The band a pair's score falls in against a tenant's bars: "strong", "review"
        /// or "weak". Null where the pair carries no score, so a caller can leave the field off
        /// rather than guess.</summary>
        public static string BandFor(int? score, int highBar, int reviewBar)
        {
            if (!score.HasValue) return null;
            // Both bars are inclusive. With 85/40: 85 is strong, 84 is review, 39 is weak. With
            // equal bars, no pair is ever in review.
            if (score.Value >= highBar) return "strong";
            if (score.Value >= reviewBar) return "review";
            return "weak";
        }

        /// <summary>How much a field should count toward a pair, in points out of <see cref="Max"/>:
        /// a base weight for its comparison, less for looser matching, kept between
        /// <see cref="Min"/> and <see cref="Max"/>.</summary>
        public static int WeightFor(DuplicateDetectionField field)
        {
            if (field == null) return Min;

            var weight = BaseWeight(field);

            // A field that matches on the wrong part or after letters have gone tells you
            // less than one compared exactly as written.
            if (!string.IsNullOrEmpty(field.IgnoreWords)) weight -= 5;
            if (field.RemoveWhiteSpace) weight -= 3;

            // A field that also fires on two absent values can appear satisfying without
            // any information.
            if (field.CompareBlankValues) weight -= 10;

            // The deductions can take a weight below Min before the clamp. Exact text 45 with
            // ignore words, whitespace removal and blank matching gives 45 - 5 - 3 - 10 = 27.
            return Clamp(weight);
        }

        static int BaseWeight(DuplicateDetectionField field)
        {
            switch (field.TextComparison)
            {
                case (int)WordComparisonMethod.EntireString:
                    return ExactWeight(field);

                case (int)WordComparisonMethod.FirstWord:
                case (int)WordComparisonMethod.LastWord:
                    // Weight grows with how many leading or trailing characters must match, up to the review bar.
                    return field.TextComparisonN > 0
                        ? System.Math.Min(DefaultReviewBar, 8 + 4 * field.TextComparisonN)
                        : Min;

                case (int)WordComparisonMethod.Contains:
                    return 25;

                case (int)WordComparisonMethod.TwoWords:
                    return 30;

                case (int)WordComparisonMethod.Similar:
                    // The similarity a tenant allowed, less 55, keeps two fields of the same
                    // kind comparable.
                    return System.Math.Max(Min, System.Math.Min(
                        DefaultReviewBar, Operations.DuplicateDetection.SimilarThreshold(field) - 55));

                default:
                    // Twenty points, taken from MinSampleForRarity's value, so changing that
                    // constant changes this weight, along with the OptionSet and default exact
                    // weights.
                    return MinSampleForRarity;
            }
        }

        /// <summary>Points earned by a value the detection generated rather than read off a record,
        /// by the kind of key.</summary>
        public static int GeneratedKeyWeight(int keyType)
        {
            switch (keyType)
            {
                case DuplicateDetectionField.OptionSetGeneratedKeyType.GeneratedEmail:      return DefaultReviewBar;
                case DuplicateDetectionField.OptionSetGeneratedKeyType.TeamsUserKey:      return DefaultReviewBar;
                case DuplicateDetectionField.OptionSetGeneratedKeyType.FuzzyMatchHammer: return 45;
                case DuplicateDetectionField.OptionSetGeneratedKeyType.ManagerChainOrder: return 50;
                case DuplicateDetectionField.OptionSetGeneratedKeyType.ManagerChainDepth: return 50;
                case DuplicateDetectionField.OptionSetGeneratedKeyType.ValidatedRegistrationNumber: return ValidatedRegistrationWeight;
                case DuplicateDetectionField.OptionSetGeneratedKeyType.RamsTypeKey:        return 25;
                // Any key type not listed earns 30.
                default: return 30;
            }
        }

        static int ExactWeight(DuplicateDetectionField field)
        {
            // Values derived from the record rather than read off it are weighed by the kind of key.
            if (field.IsGeneratedKey)
                return GeneratedKeyWeight(field.GeneratedKeyType);

            switch (field.FieldType)
            {
                case DuplicateDetectionField.OptionSetFieldType.Lookup:
                    // A lookup compared by its id says more than one compared by its name as text.
                    return field.CompareLookupsAsText ? 45
                        : 70;

                case DuplicateDetectionField.OptionSetFieldType.Text:
                    return 45;

                case DuplicateDetectionField.OptionSetFieldType.Decimal:
                case DuplicateDetectionField.OptionSetFieldType.Money:
                case DuplicateDetectionField.OptionSetFieldType.Int64:
                case DuplicateDetectionField.OptionSetFieldType.Integer:
                    return 25;

                case DuplicateDetectionField.OptionSetFieldType.OptionSet:
                    return MinSampleForRarity;

                case DuplicateDetectionField.OptionSetFieldType.MultiLineText:
                case DuplicateDetectionField.OptionSetFieldType.Picklist:
                    return Min;

                default:
                    return MinSampleForRarity;
            }
        }

        /// <summary>The points a field carries: its stored weight where it has one, the validated
        /// weight where its value was validated, and otherwise <see cref="WeightFor"/>.</summary>
        public static int EffectiveWeight(DuplicateDetectionField field)
        {
            return EffectiveWeight(field, null);
        }

        public static int EffectiveWeight(DuplicateDetectionField field, ISet<DuplicateDetectionField> validatedFields)
        {
            if (field == null) return Min;
            // A stored weight beats both validation and derivation, clamped to 0..Max. A stored 0
            // makes the field worth nothing, where WeightFor never goes below Min.
            if (field.MatchWeight.HasValue)
                return System.Math.Max(0, System.Math.Min(Max, field.MatchWeight.Value));

            // A field whose value was validated earns the validated weight.
            if (validatedFields != null && validatedFields.Contains(field))
                return ValidatedRegistrationWeight;

            return WeightFor(field);
        }

        /// <summary>Score one OR-group in isolation: the sum of its fields' weights, capped at
        /// <see cref="Max"/>.</summary>
        public static int ScoreForGroup(IEnumerable<DuplicateDetectionField> fields, int matchGroup,
            ISet<DuplicateDetectionField> validatedFields = null)
        {
            if (fields == null) return 0;

            var groupFields = fields.Where(f => f != null && f.MatchGroup == matchGroup).ToArray();
            if (groupFields.Length == 0) return 0;

            // Three fields of 45, 45 and 25 make 115, capped at 100.
            return System.Math.Min(Max, groupFields.Sum(f => EffectiveWeight(f, validatedFields)));
        }

        /// <summary>Every arm's score in one pass, for a caller about to take many pairs.</summary>
        public static Dictionary<int, int> ScoresByGroup(IEnumerable<DuplicateDetectionField> fields,
            IEnumerable<int> usableGroupKeys, ISet<DuplicateDetectionField> validatedFields = null)
        {
            var result = new Dictionary<int, int>();
            if (fields == null || usableGroupKeys == null) return result;
            foreach (var key in usableGroupKeys.Distinct())
                result[key] = ScoreForGroup(fields, key, validatedFields);
            return result;
        }

        /// <summary>Restricts a pair query to the given matched groups (group 0 also taking rows
        /// with no group) and to pairs scoring at least <paramref name="minScore"/>, where given.</summary>
        public static void AddPairScoping(QueryExpression query, int[] matchedGroups, int? minScore)
        {
            AddPairScoping(query.Criteria, matchedGroups, minScore);
        }

        public static void AddPairScoping(FilterExpression criteria, int[] matchedGroups, int? minScore)
        {
            if (matchedGroups != null && matchedGroups.Length != 0)
            {
                // The group conditions are alternatives among themselves, and the Or filter is
                // joined to the rest of the criteria by their own operator.
                var groupFilter = criteria.AddFilter(LogicalOperator.Or);
                groupFilter.AddCondition("cow_matchedgroup", ConditionOperator.In, matchedGroups.Cast<object>().ToArray());
                // Group 0 also takes rows that were saved with no group.
                if (matchedGroups.Contains(0))
                    groupFilter.AddCondition("cow_matchedgroup", ConditionOperator.Null);
            }
            if (minScore.HasValue)
                criteria.AddCondition("cow_matchscore", ConditionOperator.GreaterEqual, minScore.Value);
        }

        /// <summary>Whether <see cref="AddPairScoping(FilterExpression, int[], int?)"/> would restrict
        /// anything.</summary>
        public static bool IsScoped(int[] matchedGroups, int? minScore)
        {
            // Keep in step with the two checks in AddPairScoping.
            return (matchedGroups != null && matchedGroups.Length != 0) || minScore.HasValue;
        }

        static int Clamp(int weight)
        {
            return System.Math.Max(Min, System.Math.Min(Max, weight));
        }

        public class ScorePart
        {
            public int Group { get; set; }
            public int Points { get; set; }
            public bool Counted { get; set; }
            /// <summary>
            /// True only on the first part, the arm that surfaced the pair.
            /// </summary>
            public bool FoundOn { get; set; }
        }

        public class ScoreExplanation
        {
            public int FoundOnGroup { get; set; }
            public List<ScorePart> Parts { get; set; }
            /// <summary>
            /// Only counted parts, before the cap at Max.
            /// </summary>
            public int Sum { get; set; }
            public int Score { get; set; }
        }
    }
}
