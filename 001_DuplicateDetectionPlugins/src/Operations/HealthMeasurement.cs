using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Measures data health across every active data quality rule and writes one datahealthsnapshot,
    /// so every page reads one precomputed row instead of counting the estate live.
    ///
    /// What is counted, per active rule and its result field:
    ///   ok / warning / error / skipped — the share of healthy records comes from these.
    ///
    /// Severity is recorded with each rule but is not used as a count.
    /// </summary>
    public class HealthMeasurement
    {
        /// <summary>Version of the measurement rule.</summary>
        public const int Method = 2;

        /// <summary>
        /// The four option values a rule result field is counted on. Their order in AllResults
        /// fixes the array positions used everywhere below: 0 ok, 1 warning, 2 error, 3 skipped.
        /// </summary>
        public const int ResultOk = 181470000;
        public const int ResultWarning = 181470001;
        public const int ResultError = 181470002;
        public const int ResultSkipped = 181470003;

        // The result values counted per rule, in ok / warning / error / skipped order.
        private static readonly int[] AllResults =
        {
            ResultOk, ResultWarning, ResultError, ResultSkipped
        };

        /// <summary>Largest count an aggregate fetch can return — 50 000.</summary>
        private const int Ceiling = 50000;

        /// <summary>Count columns per fetch.</summary>
        private const int CountColumnChunk = 10;

        /// <summary>Narrowest createdon slice, in seconds, that is still split further.</summary>
        private const int FloorSeconds = 1;

        /// <summary>
        /// Fetches run so far in the current measurement, checked against QueryBudget. It is
        /// instance state, so one instance must run only one measurement at a time.
        /// </summary>
        private int spent;

        /// <summary>
        /// Measures first and writes afterwards. When the previous snapshot cannot be read,
        /// previous is null and a row is always written.
        /// </summary>
        public Result MeasureAndRecord(IOrganizationService service, TimeSpan minimumGap)
        {
            var result = Measure(service);
            var previous = NewestMeasurement(service);

            if (previous != null && !WorthRecording(previous, result, minimumGap))
            {
                result.Recorded = false;
                result.Note = "Unchanged since the last measurement; nothing recorded.";
                return result;
            }

            result.SnapshotId = Write(service, result);
            result.Recorded = true;
            return result;
        }

        public Result Measure(IOrganizationService service)
        {
            // The budget is per measurement, so it is reset before any fetch.
            spent = 0;

            var rules = ActiveRules(service);
            var readings = ReadRules(service, rules);

            // The headline score pools every rule: ok counts fully and a warning half, over
            // ok+warning+error. Skipped records are kept out of the denominator as well as the
            // numerator. Each entity's own score is reported alongside.
            double passing = 0;
            int evaluated = 0;
            // slot[0] holds the pooled passing value and slot[1] the evaluated count. Entity names
            // differing only in case share one slot.
            var perEntity = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var reading in readings)
            {
                passing += reading.Passing;
                evaluated += reading.Evaluated;

                double[] slot;
                if (!perEntity.TryGetValue(reading.Entity, out slot))
                {
                    slot = new double[2];
                    perEntity[reading.Entity] = slot;
                }
                slot[0] += reading.Passing;
                slot[1] += reading.Evaluated;
            }

            // Example: ok 70, warning 20, error 10 gives passing 80 over 100, a score of 80.
            // Math.Round rounds a midpoint to even, so 82.5 becomes 82. With nothing evaluated the
            // score is 0, and entities with no evaluated records get no per-entity reading.
            var detail = new Detail
            {
                MethodVersion = Method,
                Score = evaluated > 0 ? (int)Math.Round(passing / evaluated * 100.0) : 0,
                Checks = evaluated,
                Basis = new Basis { Hash = BasisHash(readings), Rules = readings.Count },
                Rules = readings.ToArray(),
                PerEntity = perEntity
                    .Where(kv => kv.Value[1] > 0)
                    .Select(kv => new EntityReading
                    {
                        Entity = kv.Key,
                        Score = (int)Math.Round(kv.Value[0] / kv.Value[1] * 100.0),
                        Checks = (int)kv.Value[1],
                    })
                    .ToArray(),
            };

            var counts = DuplicateCounts(service);
            detail.Counts = counts.ToArray();
            // The open-duplicate count is found by the text of its condition. Only the third
            // condition contains operator='ne', so its wording and this match must change
            // together. When that count failed, OpenDuplicates stays null.
            var live = counts.FirstOrDefault(c => c.Condition.Contains("operator='ne'"));
            detail.OpenDuplicates = live == null ? (int?)null : live.N;
            detail.By = "background";

            return new Result
            {
                Score = detail.Score,
                Checks = detail.Checks,
                OpenDuplicates = detail.OpenDuplicates,
                Detail = detail,
            };
        }

        // === rules ===========================================================

        private List<Entity> ActiveRules(IOrganizationService service)
        {
            var query = new QueryExpression("cow_dataqualityrule")
            {
                ColumnSet = new ColumnSet(
                    "cow_dataqualityruleid", "cow_name", "cow_entityschemaname",
                    "cow_entitydisplayname", "cow_fielddisplayname",
                    "cow_ruleresultfieldschemaname", "cow_severity", "statecode", "modifiedon"),
                Criteria = new FilterExpression()
            };
            // statecode 0 keeps active rules only. Rules without a result field or an entity could
            // not be counted and are left out here.
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.Criteria.AddCondition("cow_ruleresultfieldschemaname", ConditionOperator.NotNull);
            query.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.NotNull);
            // At most 150 rules are read. No order is set, so which rules are read beyond that is
            // not fixed.
            query.TopCount = 150;

            return service.RetrieveMultiple(query).Entities.ToList();
        }

        private List<RuleReading> ReadRules(IOrganizationService service, List<Entity> rules)
        {
            var readings = new List<RuleReading>();

            // Rules are grouped by lower-cased entity name, so each entity is counted once for all
            // of its rules.
            foreach (var group in rules.GroupBy(r =>
                (r.GetAttributeValue<string>("cow_entityschemaname") ?? "").ToLowerInvariant())
                .Where(g => !string.IsNullOrEmpty(g.Key)))
            {
                var entity = group.Key;
                var groupRules = group.ToList()
                    .Select(Reading)
                    .Where(r => r != null)
                    .ToList();
                if (groupRules.Count == 0) continue;

                try
                {
                    CountEntity(service, entity, groupRules);
                }
                catch (Exception)
                {
                    // An entity that cannot be counted marks its rules capped rather than
                    // sinking the whole measurement.
                    foreach (var g in groupRules) g.Capped = true;
                }

                // Rules of an entity that failed are still reported, capped. They keep any counts
                // applied before the failure and zeros otherwise.
                readings.AddRange(groupRules);
            }

            return readings;
        }

        private RuleReading Reading(Entity rule)
        {
            var field = rule.GetAttributeValue<string>("cow_ruleresultfieldschemaname");
            var entity = (rule.GetAttributeValue<string>("cow_entityschemaname") ?? "").ToLowerInvariant();
            // A rule lacking either name yields no reading and drops out of the score and the
            // basis.
            if (string.IsNullOrEmpty(field) || string.IsNullOrEmpty(entity)) return null;

            var severity = rule.GetAttributeValue<OptionSetValue>("cow_severity");
            var state = rule.GetAttributeValue<OptionSetValue>("statecode");
            var modified = rule.GetAttributeValue<DateTime?>("modifiedon");

            return new RuleReading
            {
                Id = rule.Id.ToString(),
                Name = rule.GetAttributeValue<string>("cow_name") ?? "",
                Entity = entity,
                ResultField = field,
                EntityDisplayName = rule.GetAttributeValue<string>("cow_entitydisplayname"),
                FieldDisplayName = rule.GetAttributeValue<string>("cow_fielddisplayname"),
                Severity = severity == null ? (int?)null : severity.Value,
                BasisPart = string.Join(":", new[]
                {
                    rule.Id.ToString(),
                    state == null ? "" : state.Value.ToString(CultureInfo.InvariantCulture),
                    // The severity is part of what the rule is; editing it must move the basis.
                    severity == null ? "" : severity.Value.ToString(CultureInfo.InvariantCulture),
                    modified.HasValue ? Iso(modified.Value) : ""
                }),
            };
        }

        // === counting ========================================================

        /// <summary>
        /// Fills in the counts on every rule of one entity.
        ///
        /// Each result value of each rule is first counted directly, one fetch per value. Only the
        /// rules with a count that did not answer fall back to the evaluated totals, split by
        /// createdon where needed: one open count is derived by subtraction, more than one is
        /// counted by grouping over the same slices.
        /// </summary>
        private void CountEntity(IOrganizationService service, string entity, List<RuleReading> rules)
        {
            // Each result value counted directly; null where the fetch did not answer.
            var direct = new Dictionary<string, int?[]>();
            // Keyed by result field, so two rules naming the same field on one entity end up with
            // the same counts.
            foreach (var rule in rules)
            {
                var byResult = new int?[AllResults.Length];
                for (var i = 0; i < AllResults.Length; i++)
                {
                    byResult[i] = TryCount(service, entity, ValueFilter(rule.ResultField, AllResults[i]), null);
                }
                direct[rule.ResultField] = byResult;
            }

            // Only rules with at least one unanswered value need evaluated totals. This keeps the
            // slicing work off rules already counted exactly.
            var needsMore = rules.Where(r => direct[r.ResultField].Any(v => v == null)).ToList();

            // Every direct count answered, so every rule is exact.
            if (needsMore.Count == 0)
            {
                foreach (var rule in rules)
                {
                    Apply(rule, direct[rule.ResultField].Select(v => v ?? 0).ToArray(), true);
                }
                return;
            }

            Dictionary<string, int> totals;
            List<KeyValuePair<DateTime, DateTime>> ranges;
            // Totals and slices are taken only over the rules that need them. The slicing comes
            // from the first chunk of those rules.
            var evaluated = Evaluated(service, entity, needsMore, out totals, out ranges);

            foreach (var rule in rules)
            {
                var got = direct[rule.ResultField];
                var missing = Enumerable.Range(0, got.Length).Where(i => got[i] == null).ToArray();

                if (missing.Length == 0)
                {
                    Apply(rule, got.Select(v => v ?? 0).ToArray(), true);
                    continue;
                }

                // Exactly one count left open on a measured entity falls out by subtraction, and
                // is exact.
                if (missing.Length == 1 && evaluated && totals.ContainsKey(rule.ResultField))
                {
                    // Example: total evaluated 1000 (countcolumn counts every non-null value,
                    // skipped included), ok 600, warning 100, skipped 50 answered, error missing.
                    // Error is 1000 - 750 = 250.
                    var used = got.Where(v => v != null).Sum(v => v.Value);
                    var result = got.Select(v => v ?? 0).ToArray();
                    // The derived count never goes below zero, because the total and the direct
                    // counts come from separate fetches.
                    result[missing[0]] = Math.Max(0, totals[rule.ResultField] - used);
                    Apply(rule, result, true);
                    continue;
                }

                int[] counted;
                // The grouped counts are exact only when every slice answered and the slicing
                // itself covered the whole entity.
                var exact = Grouped(service, entity, rule.ResultField, ranges, out counted);
                Apply(rule, counted, exact && evaluated);
            }
        }

        private void Apply(RuleReading r, int[] values, bool exact)
        {
            // values must hold four entries in AllResults order.
            r.Ok = values[0];
            r.Warning = values[1];
            r.Error = values[2];
            r.Skipped = values[3];
            // A rule whose counts are not exact is marked capped: its figures are a lower bound.
            r.Capped = !exact;
        }

        /// <summary>
        /// Counts the evaluated records (non-null result values) per result column of an entity,
        /// slicing by createdon where an aggregate will not answer. Returns whether every slice
        /// answered.
        ///
        /// The slices of the first chunk are returned for the other columns of the same entity.
        /// </summary>
        private bool Evaluated(IOrganizationService service, string entity, List<RuleReading> rules,
            out Dictionary<string, int> totals, out List<KeyValuePair<DateTime, DateTime>> ranges)
        {
            totals = new Dictionary<string, int>();
            ranges = new List<KeyValuePair<DateTime, DateTime>>();

            // Starting every field at 0 lets the slices add into it. A field whose slices all
            // failed stays 0.
            foreach (var rule in rules) totals[rule.ResultField] = 0;
            // Each result field is totalled once, however many rules name it.
            rules = rules.GroupBy(r => r.ResultField).Select(g => g.First()).ToList();

            var exact = true;
            // Columns go ten per aggregate fetch. For example, 23 rules take chunks of 10, 10 and
            // 3.
            for (var start = 0; start < rules.Count; start += CountColumnChunk)
            {
                var chunk = rules.Skip(start).Take(CountColumnChunk).ToList();
                // An out parameter cannot be used inside an anonymous method, so the dictionary is
                // reached through this local. It is the same object, so additions land in totals.
                var chunkTotals = totals;

                var more = new List<KeyValuePair<DateTime, DateTime>>();

                // A chunk with a slice that did not answer leaves the totals incomplete.
                if (!BySlice(service, entity, null, more, delegate(string slice)
                {
                    // Aliases ev0..ev9 follow the rule's position within the chunk, which is how
                    // the row is read back below.
                    var columns = string.Join("", chunk.Select((r, i) =>
                        "<attribute name='" + Xml(r.ResultField) + "' alias='ev" + i +
                        "' aggregate='countcolumn'/>").ToArray());
                    return "<fetch aggregate='true'><entity name='" + Xml(entity) + "'>" + columns +
                        "<filter type='and'>" + slice + "</filter></entity></fetch>";
                }, delegate(List<Entity> rows)
                {
                    // An aggregate that returns no row adds nothing.
                    if (rows.Count == 0) return;
                    for (var i = 0; i < chunk.Count; i++)
                    {
                        chunkTotals[chunk[i].ResultField] += AliasInt(rows[0], "ev" + i);
                    }
                })) exact = false;

                // One chunk names the slicing; the rest reuse it so the columns stay comparable.
                if (start == 0) ranges = more;
            }

            return exact;
        }

        /// <summary>
        /// Counts one result column by grouping, over the slices already established for the
        /// entity so every column sees the same record set.
        ///
        /// Not exact when a slice does not answer.
        /// </summary>
        private bool Grouped(IOrganizationService service, string entity, string field,
            List<KeyValuePair<DateTime, DateTime>> ranges, out int[] values)
        {
            // Only the four known result values are tallied.
            var tally = AllResults.ToDictionary(v => v, v => 0);
            var exact = true;

            var slices = ranges;
            // With no established slices, one pass runs over the whole entity. DateTime.MinValue
            // marks that pass as having no createdon filter.
            if (slices.Count == 0)
            {
                slices = new List<KeyValuePair<DateTime, DateTime>> {
                    new KeyValuePair<DateTime, DateTime>(DateTime.MinValue, DateTime.MinValue) };
            }

            foreach (var range in slices)
            {
                var extra = range.Key == DateTime.MinValue
                    ? ""
                    : SliceFilter(range.Key, range.Value);

                var xml =
                    "<fetch aggregate='true'><entity name='" + Xml(entity) + "'>" +
                    "<attribute name='createdon' alias='c' aggregate='count'/>" +
                    "<attribute name='" + Xml(field) + "' alias='r' groupby='true'/>" +
                    "<filter type='and'>" + extra + "</filter></entity></fetch>";

                List<Entity> rows;
                if (!TryFetch(service, entity, xml, out rows))
                {
                    exact = false;
                    continue;
                }

                foreach (var row in rows)
                {
                    var grouped = AliasValue(row, "r") as OptionSetValue;
                    // Rows grouped on a null result, or on a value outside the four results, are
                    // not counted.
                    if (grouped == null || !tally.ContainsKey(grouped.Value)) continue;
                    tally[grouped.Value] += AliasInt(row, "c");
                }
            }

            values = AllResults.Select(v => tally[v]).ToArray();
            return exact;
        }

        /// <summary>
        /// Counts rows under a condition, splitting the createdon range in half while the
        /// aggregate will not answer and remembering the ranges that did. A still-narrow range
        /// that will not answer makes the result incomplete.
        /// </summary>
        private bool BySlice(IOrganizationService service, string entity, string cond,
            List<KeyValuePair<DateTime, DateTime>> proved, Func<string, string> xmlFor,
            Action<List<Entity>> take)
        {
            List<Entity> whole;
            // The whole range is tried first. Slicing only starts when the aggregate hits its
            // ceiling.
            if (TryFetch(service, entity, xmlFor(cond ?? ""), out whole))
            {
                take(whole);
                return true;
            }

            var oldest = Edge(service, entity, false);
            var newest = Edge(service, entity, true);
            // No createdon edge means the entity has no records. That counts as a complete answer
            // with nothing taken.
            if (oldest == null || newest == null) return true;

            // Widened by a second on each side so both edges fall inside.
            var queue = new Queue<KeyValuePair<DateTime, DateTime>>();
            queue.Enqueue(new KeyValuePair<DateTime, DateTime>(
                oldest.Value.AddSeconds(-1), newest.Value.AddSeconds(1)));

            var clean = true;
            while (queue.Count > 0)
            {
                // Once the budget is spent, the ranges still queued are left uncounted and the
                // result is reported incomplete.
                if (spent >= QueryBudget) return false;

                var range = queue.Dequeue();
                // A null cond concatenates as an empty string, so only the slice filter is
                // applied.
                var xml = xmlFor(cond + SliceFilter(range.Key, range.Value));

                List<Entity> rows;
                if (TryFetch(service, entity, xml, out rows))
                {
                    take(rows);
                    proved.Add(range);
                    continue;
                }

                // Down to one second; a range that narrow that still will not answer is given up.
                if ((range.Value - range.Key).TotalSeconds <= FloorSeconds) { clean = false; continue; }

                // Halving by ticks: 10:00:00 to 10:00:04 splits at 10:00:02. The slices are ge/lt,
                // so the midpoint falls only in the second half and no record is counted twice.
                var mid = range.Key.AddTicks((range.Value - range.Key).Ticks / 2);
                // A range that can no longer be split around a distinct midpoint is given up
                // rather than requeued unchanged.
                if (mid <= range.Key || mid >= range.Value) { clean = false; continue; }
                queue.Enqueue(new KeyValuePair<DateTime, DateTime>(range.Key, mid));
                queue.Enqueue(new KeyValuePair<DateTime, DateTime>(mid, range.Value));
            }

            return clean;
        }

        /// <summary>The oldest or newest createdon in an entity, or null when it is empty.</summary>
        private DateTime? Edge(IOrganizationService service, string entity, bool newest)
        {
            var query = new QueryExpression(entity)
            {
                ColumnSet = new ColumnSet("createdon"),
                TopCount = 1
            };
            query.AddOrder("createdon", newest ? OrderType.Descending : OrderType.Ascending);

            spent++;
            var set = service.RetrieveMultiple(query);
            if (set.Entities.Count == 0) return null;

            var at = set.Entities[0].GetAttributeValue<DateTime?>("createdon");
            // The edges are brought to UTC, matching the Z-suffixed values SliceFilter writes.
            return at == null ? (DateTime?)null : at.Value.ToUniversalTime();
        }

        // === duplicate detection =============================================

        /// <summary>
        /// Counts the bulk duplicates that were merged, whose merge failed, and that are still open.
        /// </summary>
        private List<CountReading> DuplicateCounts(IOrganizationService service)
        {
            const string entity = "cow_duplicatedetectionbulkduplicate";
            var conditions = new[]
            {
                "<condition attribute='cow_merged' operator='eq' value='1'/>",
                "<condition attribute='cow_mergefailed' operator='eq' value='1'/>",
                "<condition attribute='cow_merged' operator='ne' value='1'/>" +
                "<condition attribute='cow_mergefailed' operator='ne' value='1'/>",
            };

            var readings = new List<CountReading>();
            // Each condition is counted on its own. One that throws is left out of the readings
            // entirely, so there may be fewer than three.
            foreach (var cond in conditions)
            {
                var total = 0;
                var answeredRanges = new List<KeyValuePair<DateTime, DateTime>>();
                try
                {
                    // Slices are taken over createdon of the whole table, while the condition
                    // narrows each fetch.
                    var exact = BySlice(service, entity, cond, answeredRanges, delegate(string slice)
                    {
                        return "<fetch aggregate='true'><entity name='" + entity + "'>" +
                            "<attribute name='createdon' alias='c' aggregate='count'/>" +
                            "<filter type='and'>" + slice + "</filter></entity></fetch>";
                    }, delegate(List<Entity> rows)
                    {
                        if (rows.Count > 0) { total += AliasInt(rows[0], "c"); }
                    });

                    readings.Add(new CountReading
                    {
                        Entity = entity,
                        Condition = cond,
                        DateAttribute = "createdon",
                        N = total,
                        Exact = exact
                    });
                }
                catch (Exception)
                {
                    // The duplicate table may be unreadable for a permission reason; the score does
                    // not depend on it, and the detail records what could be counted.
                }
            }
            return readings;
        }

        // === persistence =====================================================

        private Entity NewestMeasurement(IOrganizationService service)
        {
            var query = new QueryExpression("cow_datahealthsnapshot")
            {
                ColumnSet = new ColumnSet("cow_score", "cow_checks", "cow_openduplicates",
                    "cow_basishash", "cow_measuredon", "cow_date"),
                Criteria = new FilterExpression(),
                TopCount = 1
            };
            // Per-entity rows share this table. Only the headline row has no entity, so only
            // headline rows are compared.
            query.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Null);
            query.AddOrder("cow_measuredon", OrderType.Descending);
            // cow_date only resolves days; createdon breaks any remaining tie.
            query.AddOrder("cow_date", OrderType.Descending);
            query.AddOrder("createdon", OrderType.Descending);

            // A failed read is treated as no previous snapshot, which makes the caller always
            // write.
            try { return service.RetrieveMultiple(query).Entities.FirstOrDefault(); }
            catch (Exception) { return null; }
        }

        private bool WorthRecording(Entity previous, Result now, TimeSpan minimumGap)
        {
            var previousAt = previous.GetAttributeValue<DateTime?>("cow_measuredon")
                ?? previous.GetAttributeValue<DateTime?>("cow_date");

            // Once the gap has passed, a row is written even when nothing changed. Without a
            // stored time, only the comparisons below decide.
            if (previousAt.HasValue && DateTime.UtcNow - previousAt.Value.ToUniversalTime() >= minimumGap)
                return true;

            // A missing stored hash compares as empty text, so any non-empty basis counts as a
            // change.
            if ((previous.GetAttributeValue<string>("cow_basishash") ?? "") != now.Detail.Basis.Hash) return true;
            if (previous.GetAttributeValue<int?>("cow_score") != now.Score) return true;
            if (previous.GetAttributeValue<int?>("cow_checks") != now.Checks) return true;
            // A duplicate count that could not be taken this time does not count as a change.
            if (now.OpenDuplicates != null &&
                previous.GetAttributeValue<int?>("cow_openduplicates") != now.OpenDuplicates) return true;

            return false;
        }

        private Guid Write(IOrganizationService service, Result result)
        {
            var at = DateTime.UtcNow;
            // Both the headline and the per-entity rows take this one instant, so they share the
            // same day and measured time.
            var day = at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            var row = new Entity("cow_datahealthsnapshot");
            row["cow_name"] = day + " " + at.ToString("HH:mm", CultureInfo.InvariantCulture);
            // A fixed time of day puts every snapshot of one UTC day on the same cow_date value.
            row["cow_date"] = Noon(at);
            row["cow_measuredon"] = at;
            row["cow_score"] = result.Score;
            row["cow_checks"] = result.Checks;
            row["cow_basishash"] = result.Detail.Basis.Hash;
            row["cow_rulecount"] = result.Detail.Basis.Rules;
            row["cow_detailjson"] = JsonConvert.SerializeObject(result.Detail);
            // Left unset when the open-duplicate count is unknown, rather than stored as zero.
            if (result.OpenDuplicates != null) row["cow_openduplicates"] = (int)result.OpenDuplicates;

            var id = service.Create(row);

            // One row per entity as well. The headline row carries no entity, which is how it is
            // told apart from these.
            foreach (var reading in result.Detail.PerEntity)
            {
                var entityRow = new Entity("cow_datahealthsnapshot");
                entityRow["cow_name"] = day + " " + reading.Entity;
                entityRow["cow_entityschemaname"] = reading.Entity;
                entityRow["cow_date"] = Noon(at);
                entityRow["cow_measuredon"] = at;
                entityRow["cow_score"] = reading.Score;
                entityRow["cow_checks"] = reading.Checks;
                try { service.Create(entityRow); }
                catch (Exception) { /* A missing per-entity row does not undo the headline row. */ }
            }

            return id;
        }

        // === basis ===========================================================

        public static string BasisHash(IEnumerable<RuleReading> readings)
        {
            var parts = readings.Select(r => r.BasisPart ?? "").ToList();
            // Ordinal sorting makes the hash independent of the order the rules came back in.
            parts.Sort(StringComparer.Ordinal);
            var text = string.Join("|", parts);

            // A 32-bit FNV-1a pass and a 32-bit djb2 pass. Not a security hash — it only has to
            // move when the basis does.
            uint fnv = 2166136261, djb = 5381;
            foreach (var c in text)
            {
                // Each step works on UTF-16 code units, not bytes. uint arithmetic wraps modulo
                // 2^32 in the default unchecked context.
                fnv = (fnv ^ c) * 16777619;
                djb = ((djb << 5) + djb) + c;
            }
            // The two passes give 8 hex digits each, 16 characters in all.
            return fnv.ToString("x8", CultureInfo.InvariantCulture) + djb.ToString("x8", CultureInfo.InvariantCulture);
        }
        // === small helpers ===================================================

        /// <summary>Bounds how many aggregate queries one measurement may run.</summary>
        private const int QueryBudget = 1200;

        private static string Xml(string value)
        {
            // SecurityElement.Escape replaces <, >, &, " and ', so a quote in a name cannot end
            // the single-quoted attribute it is placed in.
            return SecurityElement.Escape(value ?? "");
        }

        private static string ValueFilter(string field, int value)
        {
            return "<condition attribute='" + Xml(field) + "' operator='eq' value='" +
                value.ToString(CultureInfo.InvariantCulture) + "'/>";
        }

        private static string SliceFilter(DateTime from, DateTime to)
        {
            // The slice is half-open, from ge to lt, so adjacent slices share their boundary
            // without overlap.
            return "<condition attribute='createdon' operator='ge' value='" + Iso(from) + "'/>" +
                   "<condition attribute='createdon' operator='lt' value='" + Iso(to) + "'/>";
        }

        private static DateTime Noon(DateTime at)
        {
            var u = at.ToUniversalTime();
            return new DateTime(u.Year, u.Month, u.Day, 12, 0, 0, DateTimeKind.Utc);
        }

        private static string Iso(DateTime at)
        {
            return at.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts one column, or null when the fetch itself fails — which is distinct from a
        /// count that legitimately comes back as zero rows and zero.
        /// </summary>
        private int? TryCount(IOrganizationService service, string entity, string cond, string extra)
        {
            var xml =
                "<fetch aggregate='true'><entity name='" + Xml(entity) + "'>" +
                "<attribute name='createdon' alias='c' aggregate='count'/>" +
                "<filter type='and'>" + cond + "</filter>" + (extra ?? "") + "</entity></fetch>";

            List<Entity> rows;
            if (!TryFetch(service, entity, xml, out rows)) return null;
            return rows.Count == 0 ? 0 : AliasInt(rows[0], "c");
        }

        private bool TryFetch(IOrganizationService service, string entity, string xml, out List<Entity> rows)
        {
            rows = null;
            // An exhausted budget reads as an unanswered fetch, like the ceiling. Callers then
            // mark counts capped instead of failing.
            if (spent >= QueryBudget) return false;
            spent++;

            try
            {
                rows = service.RetrieveMultiple(new FetchExpression(xml)).Entities.ToList();
                return true;
            }
            catch (Exception ex)
            {
                // Only the aggregate record-limit ceiling counts as an unanswered fetch; malformed
                // aggregates and permission failures remain errors.
                if (IsCeiling(ex)) return false;
                throw;
            }
        }

        /// <summary>
        /// The whole inner-exception chain is searched, since the marker may sit on a wrapped
        /// exception rather than the outer one.
        /// </summary>
        public static bool IsCeiling(Exception ex)
        {
            for (var e = ex; e != null; e = e.InnerException)
            {
                var m = e.Message ?? "";
                if (m.IndexOf("maximum record limit", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (m.IndexOf("0x8004E023", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (m.IndexOf("AggregateQueryRecordLimit", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static object AliasValue(Entity row, string alias)
        {
            if (!row.Contains(alias)) return null;
            var aliased = row[alias] as AliasedValue;
            // Aggregate columns come back wrapped in AliasedValue. Other values are returned as
            // they are.
            return aliased == null ? row[alias] : aliased.Value;
        }

        private static int AliasInt(Entity row, string alias)
        {
            var value = AliasValue(row, alias);
            if (value == null) return 0;
            if (value is int) return (int)value;

            int parsed;
            // A value that is neither an int nor parseable text counts as 0.
            return int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? parsed : 0;
        }

        /// <summary>What one rule contributes.</summary>
        [DataContract]
        public class RuleReading
        {
            [DataMember(Name = "id")] public string Id { get; set; }
            [DataMember(Name = "n")] public string Name { get; set; }
            [DataMember(Name = "e")] public string Entity { get; set; }
            [DataMember(Name = "rfn")] public string ResultField { get; set; }
            [DataMember(Name = "ed")] public string EntityDisplayName { get; set; }
            [DataMember(Name = "fd")] public string FieldDisplayName { get; set; }
            [DataMember(Name = "sev")] public int? Severity { get; set; }
            [DataMember(Name = "ok")] public int Ok { get; set; }
            [DataMember(Name = "w")] public int Warning { get; set; }
            [DataMember(Name = "x")] public int Error { get; set; }
            [DataMember(Name = "s")] public int Skipped { get; set; }
            [DataMember(Name = "cap")] public bool Capped { get; set; }
            [IgnoreDataMember] public string BasisPart { get; set; }

            /// <summary>
            /// Skipped records are left out. Ok 5, warning 2, error 1, skipped 4 gives 8 evaluated
            /// and a passing value of 6.
            /// </summary>
            [IgnoreDataMember] public int Evaluated { get { return Ok + Warning + Error; } }
            // A warning sits between passing and failing and counts as half a pass.
            [IgnoreDataMember] public double Passing { get { return Ok + 0.5 * Warning; } }
        }

        /// <summary>One entity's share of the score.</summary>
        [DataContract]
        public class EntityReading
        {
            [DataMember(Name = "ent")] public string Entity { get; set; }
            [DataMember(Name = "score")] public int Score { get; set; }
            [DataMember(Name = "checks")] public int Checks { get; set; }
        }

        /// <summary>One measured count and the date attribute its slices were taken on.</summary>
        [DataContract]
        public class CountReading
        {
            [DataMember(Name = "e")] public string Entity { get; set; }
            [DataMember(Name = "c")] public string Condition { get; set; }
            [DataMember(Name = "d")] public string DateAttribute { get; set; }
            [DataMember(Name = "n")] public int N { get; set; }
            [DataMember(Name = "x")] public bool Exact { get; set; }
        }

        /// <summary>What the measurement was taken over.</summary>
        [DataContract]
        public class Basis
        {
            [DataMember(Name = "hash")] public string Hash { get; set; }
            [DataMember(Name = "rules")] public int Rules { get; set; }
        }

        /// <summary>Everything the client needs to explain a snapshot without recounting.</summary>
        [DataContract]
        public class Detail
        {
            [DataMember(Name = "method")] public int MethodVersion { get; set; }
            [DataMember(Name = "score")] public int Score { get; set; }
            [DataMember(Name = "checks")] public int Checks { get; set; }
            [DataMember(Name = "basis")] public Basis Basis { get; set; }
            [DataMember(Name = "rules")] public RuleReading[] Rules { get; set; }
            [DataMember(Name = "perEnt")] public EntityReading[] PerEntity { get; set; }
            [DataMember(Name = "counts")] public CountReading[] Counts { get; set; }
            [DataMember(Name = "openDuplicates")] public int? OpenDuplicates { get; set; }
            [DataMember(Name = "by")] public string By { get; set; }
        }

        /// <summary>What a measurement produced.</summary>
        public class Result
        {
            public int Score { get; set; }
            public int Checks { get; set; }
            public int? OpenDuplicates { get; set; }
            public Detail Detail { get; set; }
            public Guid SnapshotId { get; set; }
            public bool Recorded { get; set; }
            public string Note { get; set; }
        }
    }
}
