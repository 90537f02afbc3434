using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>The explanation column and its stored shape.</summary>
    public static class MatchBreakdownBuilder
    {
        /// <summary>
        /// Parse accepts a stored Version only from 1 up to this value, so a row carrying a higher
        /// version reads as nothing.
        /// </summary>
        public const int CurrentVersion = 1;

        /// <summary>The column on the pair table that holds the explanation.</summary>
        public const string Column = "cow_matchbreakdown";

        /// <summary>A big-text column holds only so much. Past this the dialog's report keeps its
        /// scores and drops the per-field detail, instead of wasting the save and getting nothing.</summary>
        public const int MaxStoredLength = 4000;

        /// <summary>One entry per satisfied match group with the points each group's fields carry
        /// between them, worked out once per detection run rather than once per pair.</summary>
        public static Dictionary<int, MatchBreakdownField[]> FieldPoints(IEnumerable<DuplicateDetectionField> fields,
            IEnumerable<int> usableGroupKeys, ISet<DuplicateDetectionField> validatedFields,
            Func<DuplicateDetectionField, string> describeComparison)
        {
            var result = new Dictionary<int, MatchBreakdownField[]>();
            if (fields == null || usableGroupKeys == null) return result;

            // Distinct so a repeated key is worked out once. A group with no matching fields still
            // gets an entry, holding an empty array.
            foreach (var key in usableGroupKeys.Distinct())
            {
                result[key] = fields.Where(f => f != null && f.MatchGroup == key).Select(f => new MatchBreakdownField
                {
                    Name = f.TargetField,
                    Comparison = describeComparison != null ? describeComparison(f) : null,
                    Points = MatchScoring.EffectiveWeight(f, validatedFields),
                    KeyType = f.IsGeneratedKey ? (f.GeneratedKeyType > 0 ? f.GeneratedKeyType : MatchKeys.MatchKeyEncoder.Phonetic) : 0,
                    Source = f.IsGeneratedKey ? f.GeneratedKeySource : null
                }).ToArray();
            }
            return result;
        }

        /// <summary>Presentation shape for one pair.</summary>
        public static MatchBreakdown Build(MatchScoring.ScoreExplanation explanation,
            Dictionary<int, MatchBreakdownField[]> fieldPoints, int usableGroupCount)
        {
            // No parts means nothing to explain, and Serialize turns the null into nothing stored.
            if (explanation == null || explanation.Parts == null || explanation.Parts.Count == 0) return null;
            return new MatchBreakdown
            {
                Version = CurrentVersion,
                FoundOn = explanation.FoundOnGroup,
                Of = Math.Max(usableGroupCount, explanation.Parts.Count),
                Sum = explanation.Sum,
                Score = explanation.Score,
                Alternatives = explanation.Parts.Select(part =>
                {
                    MatchBreakdownField[] fields = null;
                    // A group missing from fieldPoints keeps its points and leaves Fields null.
                    if (fieldPoints != null) fieldPoints.TryGetValue(part.Group, out fields);
                    return new MatchBreakdownAlternative
                    {
                        Group = part.Group,
                        Points = part.Points,
                        Counted = part.Counted,
                        Fields = fields
                    };
                }).ToArray()
            };
        }

        /// <summary>The stored value, or null when there is nothing to store or it does not fit
        /// even without the per-field detail.</summary>
        public static string Serialize(MatchBreakdown breakdown)
        {
            if (breakdown == null) return null;
            var json = JsonConvert.SerializeObject(breakdown);
            if (json.Length <= MaxStoredLength) return json;

            // Too big. Rather than saving nothing, the report falls back to the group totals
            // it has always had.
            json = JsonConvert.SerializeObject(new MatchBreakdown
            {
                Version = breakdown.Version,
                FoundOn = breakdown.FoundOn,
                Of = breakdown.Of,
                Sum = breakdown.Sum,
                Score = breakdown.Score,
                Alternatives = (breakdown.Alternatives ?? new MatchBreakdownAlternative[0]).Select(a =>
                    new MatchBreakdownAlternative { Group = a.Group, Points = a.Points, Counted = a.Counted }).ToArray()
            });
            // Null when even the shape without fields is over the limit. The row then keeps no
            // value, and Read's NotNull condition passes it over.
            return json.Length <= MaxStoredLength ? json : null;
        }

        /// <summary>Null for nothing stored, an unknown version, or a value that cannot be read.</summary>
        public static MatchBreakdown Parse(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return null;
            // Any deserialization failure becomes null, so one bad row never breaks the whole
            // report.
            try
            {
                var parsed = JsonConvert.DeserializeObject<MatchBreakdown>(stored);
                if (parsed == null || parsed.Version <= 0 || parsed.Version > CurrentVersion) return null;
                // Normalised so callers can walk Alternatives without a null check.
                if (parsed.Alternatives == null) parsed.Alternatives = new MatchBreakdownAlternative[0];
                return parsed;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The explanation for each requested pair, or nothing for it where there is none.</summary>
        public static Dictionary<Guid, MatchBreakdown> Read(IOrganizationService orgService, IEnumerable<Guid> pairRowIds)
        {
            var result = new Dictionary<Guid, MatchBreakdown>();
            // Empty ids and repeats are dropped before chunking, so every chunk holds up to 200
            // distinct ids.
            var ids = (pairRowIds ?? new Guid[0]).Where(g => g != Guid.Empty).Distinct().ToList();
            if (ids.Count == 0) return result;

            // Looked for first: on a table that was never given the column there is nothing to read.
            if (!ColumnProbe.Exists(orgService, "cow_duplicatedetectionbulkduplicate", Column)) return result;

            // At most 200 ids per In condition. 450 ids make three queries, of 200, 200 and 50.
            for (var offset = 0; offset < ids.Count; offset += 200)
            {
                var chunk = ids.Skip(offset).Take(200);
                var query = new QueryExpression("cow_duplicatedetectionbulkduplicate")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet(Column)
                };
                query.Criteria.AddCondition("cow_duplicatedetectionbulkduplicateid", ConditionOperator.In,
                    chunk.Cast<object>().ToArray());
                // A row whose explanation could not be saved is read the way one from before the
                // column existed is: there is nothing better to show.
                query.Criteria.AddCondition(Column, ConditionOperator.NotNull);

                foreach (var row in orgService.RetrieveMultiple(query).Entities)
                {
                    var parsed = Parse(row.GetAttributeValue<string>(Column));
                    // A row whose value does not parse gets no key at all, so callers have to look
                    // pairs up with TryGetValue.
                    if (parsed != null) result[row.Id] = parsed;
                }
            }
            return result;
        }

        /// <summary>Every attribute's display name, asked for once each: otherwise the same column
        /// is looked up once per pair per report, and every one of those lookups is a round trip to
        /// the server.</summary>
        static readonly ConcurrentDictionary<string, string> LabelCache =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Fills in the display names that cannot be computed ahead of time. A name that
        /// cannot be answered for is left as the column it came from, which is the least that can
        /// be shown.</summary>
        public static void ApplyLabels(IOrganizationService orgService, string entity, IEnumerable<MatchBreakdown> breakdowns)
        {
            if (orgService == null || string.IsNullOrWhiteSpace(entity) || breakdowns == null) return;

            foreach (var breakdown in breakdowns)
            {
                if (breakdown == null || breakdown.Alternatives == null) continue;
                foreach (var alternative in breakdown.Alternatives)
                {
                    if (alternative.Fields == null) continue;
                    foreach (var field in alternative.Fields)
                    {
                        // A generated key's source column is the one whose label is the right
                        // answer here.
                        var attribute = !string.IsNullOrWhiteSpace(field.Source) ? field.Source : field.Name;
                        if (string.IsNullOrWhiteSpace(attribute)) continue;
                        field.Label = LabelFor(orgService, entity, attribute);
                    }
                }
            }
        }

        static string LabelFor(IOrganizationService orgService, string entity, string column)
        {
            // The key is entity.column under a case-insensitive comparer, so "Name" and "name"
            // share one entry. The cache is static and also keeps the column-name fallback, so a
            // label that failed or was blank is not asked for again while the process lives.
            return LabelCache.GetOrAdd(entity + "." + column, key =>
            {
                try
                {
                    // GetOrAdd may run this factory more than once for one key when calls race.
                    // Only one result is kept.
                    var response = (RetrieveAttributeResponse)orgService.Execute(new RetrieveAttributeRequest
                    {
                        EntityLogicalName = entity,
                        LogicalName = column.ToLowerInvariant(),
                        RetrieveAsIfPublished = true
                    });
                    var label = response.AttributeMetadata.DisplayName;
                    // UserLocalizedLabel is in the calling user's language. The entry holds
                    // whichever language filled it first.
                    var text = label != null && label.UserLocalizedLabel != null ? label.UserLocalizedLabel.Label : null;
                    return string.IsNullOrWhiteSpace(text) ? column : text;
                }
                catch (Exception) { return column; }
            });
        }
    }
}
