using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    public class DuplicateRuleEstimateOperation : BaseOperation
    {
        private const int DefaultSample = 1000;
        private const int MaxSample = 5000;

        // Past this, the remaining records are not put through the rule and the reply says it timed out.
        private const int TimeBudgetMs = 75000;

        // Caps the candidates ProcessRule considers for each record; the estimate only asks whether there is any.
        private const int EstimateCandidateCeiling = 500;

        /// <summary>
        /// These option values must match the rule's stored choices. The trigger and the text
        /// comparison modes are compared against them directly.
        /// </summary>
        private const int TriggerUpdate = 100000002;
        private const int TextComparisonRawValue = 100000000;
        private const int TextComparisonStartingRange = 100000001;
        private const int TextComparisonEndingRange = 100000002;

        public void Estimate(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Never let an exception propagate out of an action. The environment hides the server's
            // own message (it returns its canned "An unknown error occurred"), so the only way the
            // author can tell us something went wrong is to carry it back inside the normal reply.
            var response = new DuplicateRuleEstimateResponse();

            try
            {
                // A missing request or a JSON null both fall back to an empty request, which then
                // fails the ruleId check.
                var request = JsonConvert.DeserializeObject<DuplicateRuleEstimateRequest>(operation.cow_Request ?? "{}") ?? new DuplicateRuleEstimateRequest();

                if (!Guid.TryParse(request.RuleId, out var ruleId))
                {
                    throw new InvalidPluginExecutionException("ruleId is required.");
                }

                // Zero or a negative size means the default. Anything above the maximum is capped,
                // so a request for 12000 samples 5000.
                var sample = request.Sample <= 0 ? DefaultSample : Math.Min(request.Sample, MaxSample);

                // The Business logic plugin runs as a system user, so it reads with the system service.
                // One handle, shared by every helper below.
                IOrganizationService orgService = pluginContext.OrganizationServiceAsSystem;

                Entity existing;
                // Retrieve throws when the row does not exist. Any failure here is reported as the
                // rule not being found.
                try
                {
                    existing = orgService.Retrieve("cow_duplicatedetectionrule", ruleId,
                        new ColumnSet("cow_sourceentity", "cow_targetentity", "cow_resultviewid", "cow_trigger"));
                }
                catch (Exception)
                {
                    throw new InvalidPluginExecutionException("The rule could not be found.");
                }

                // These columns are checked on the stored row before SerializeRule, so an
                // unfinished rule gets a specific message.
                if (string.IsNullOrWhiteSpace(existing.GetAttributeValue<string>("cow_sourceentity"))
                    || string.IsNullOrWhiteSpace(existing.GetAttributeValue<string>("cow_targetentity"))
                    || string.IsNullOrWhiteSpace(existing.GetAttributeValue<string>("cow_resultviewid"))
                    || existing.GetAttributeValue<OptionSetValue>("cow_trigger") == null)
                {
                    throw new InvalidPluginExecutionException("The rule is not complete (table, result view or trigger missing), so there is nothing to estimate yet. Finish and save it first.");
                }

                var rule = ConfigurationTransformer.SerializeRule(orgService, ruleId);
                if (rule is null)
                {
                    throw new InvalidPluginExecutionException("The rule could not be found.");
                }

                if (rule.Fields is null || rule.Fields.Length == 0)
                {
                    throw new InvalidPluginExecutionException("The rule has no fields to match, so it cannot find anything.");
                }

                // The user is only checked when the rule does not run as system. A user that
                // cannot be read is treated as disabled.
                if (!rule.RunAsSystem && rule.RunAsUserId is not null && RunAsUserDisabled(orgService, rule.RunAsUserId.Id))
                {
                    throw new InvalidPluginExecutionException("The rule runs as a user who is disabled, so it cannot run at all. Choose another user under 'Who it runs as'.");
                }

                // Every trigger value other than the update option is estimated as create.
                var trigger = rule.Trigger == TriggerUpdate
                    ? "update"
                    : "create";

                // The budget starts before the sample is fetched, so the fetch time counts against
                // it.
                var timer = Stopwatch.StartNew();

                var sampled = Sample(orgService, rule, sample);

                // The source filter has already been applied to the sample above. The detector below is
                // built without a service, so ProcessRule must not turn the filter into a query again.
                // The rule is this method's own copy.
                var sourceFilter = rule.SourceFilteringFetchXml;
                rule.SourceFilteringFetchXml = null;

                var dd = new DuplicateDetection(null);
                dd.UseSynonymsFrom(orgService);

                // ProcessRule asks the factory for a service on every call. The decorator hands back the
                // same service for each user, so one is made per user for the whole estimate.
                var serviceFactory = new CachingServiceFactory(pluginContext.ServiceFactory);

                // For the fields that can collide at all, count how often each value turns up across
                // the sample, and how many different values there are. ProcessRule reads through a
                // context that does not take locks.
                var fields = rule.Fields.ToList();
                var rarity = new Dictionary<string, FieldTally>(StringComparer.OrdinalIgnoreCase);

                var noLockContext = new DataContextNoLock(orgService);

                // The tally covers every record read, even if the time budget stops the rule pass
                // below partway through.
                foreach (var record in sampled.Entities)
                {
                    Observe(rarity, fields, record);
                }

                // Read is every record fetched; Sampled counts only those actually put through the
                // rule before the budget ran out.
                response.Read = sampled.Entities.Count;

                foreach (var record in sampled.Entities)
                {
                    if (timer.ElapsedMilliseconds > TimeBudgetMs)
                    {
                        response.TimedOut = true;
                        break;
                    }

                    var results = dd.ProcessRule(record, record, trigger, serviceFactory, pluginContext.ExecutionContext.InitiatingUserId, orgService, noLockContext, rule, fields, 1, false, true, null, null, EstimateCandidateCeiling);
                    response.Sampled++;

                    // Any non-null result counts the record as having at least one duplicate.
                    if (results is not null)
                    {
                        response.WithDuplicates++;
                    }
                }

                // The whole-table counts cover only the records the rule's source filter takes.
                rule.SourceFilteringFetchXml = sourceFilter;
                response.Fields = Summarise(rarity, fields, orgService, rule);

                // The total is only attempted while time remains. It stays unset after a timeout
                // or if Summarise used up the budget.
                if (!response.TimedOut && timer.ElapsedMilliseconds < TimeBudgetMs)
                {
                    response.Total = CountAll(orgService, ruleId);
                }

                response.ElapsedMs = timer.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                // Only the message goes back to the caller. Counts already set on the response are
                // kept alongside it.
                response.Error = ex.Message;
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// The rule's own source query, and whether it can ask only for active records.
        /// </summary>
        private static QueryExpression BaseQuery(IOrganizationService orgService, SerializedRule rule, out bool hasState)
        {
            QueryExpression query;

            if (!string.IsNullOrWhiteSpace(rule.SourceFilteringFetchXml))
            {
                query = Common.FetchXmlToQuery(orgService, rule.SourceFilteringFetchXml);
            }
            else
            {
                query = new QueryExpression(rule.SourceEntity);
            }

            // No columns by default; each caller sets its own columns or strips them from the
            // converted fetch.
            query.ColumnSet = new ColumnSet(false);
            query.NoLock = true;

            var criteria = query.Criteria;
            // The source filter's own criteria go under a fresh AND root as one nested filter. If
            // the field and state conditions were added to a root that is an OR, they would widen
            // the filter instead of narrowing it.
            query.Criteria = new FilterExpression(LogicalOperator.And);
            if (criteria is not null && (criteria.Conditions.Count > 0 || criteria.Filters.Count > 0))
            {
                query.Criteria.AddFilter(criteria);
            }

            // Fields that compare blank values are left out of the NotNull conditions, because a
            // blank can still match for them. Fields with no source column are skipped altogether.
            var groups = rule.Fields
                .Where(f => !string.IsNullOrWhiteSpace(f.SourceField))
                .GroupBy(f => f.MatchGroup)
                .OrderBy(g => g.Key)
                .Select(g => g.Where(f => !f.CompareBlankValues).Select(f => f.SourceField).Distinct().ToArray())
                .ToArray();

            // A group made up only of fields that compare blank values can match records whose
            // columns are empty. In that case no NotNull condition is added anywhere, because any
            // one of them would drop records that group could still match.
            var anyEmpty = groups.Any(g => g.Length == 0);

            // A match group is a set of fields that all have to be met, so its columns are ANDed;
            // separate groups are alternatives to each other.
            if (!anyEmpty && groups.Length == 1)
            {
                foreach (var attribute in groups[0])
                {
                    query.Criteria.AddCondition(attribute, ConditionOperator.NotNull);
                }
            }
            else if (!anyEmpty && groups.Length > 1)
            {
                var alternatives = query.Criteria.AddFilter(LogicalOperator.Or);
                foreach (var group in groups)
                {
                    var conjunction = alternatives.AddFilter(LogicalOperator.And);
                    foreach (var attribute in group)
                    {
                        conjunction.AddCondition(attribute, ConditionOperator.NotNull);
                    }
                }
            }

            // Only active records, unless the rule includes inactive ones. The probe checks on the bare
            // table that it has a state column at all; where it has none, the condition is taken off again.
            hasState = false;
            if (!rule.IncludeInactive)
            {
                // The state condition sits in its own filter so that it can be taken off as a
                // whole if the probe fails.
                var activeOnly = query.Criteria.AddFilter(LogicalOperator.And);
                activeOnly.AddCondition("statecode", ConditionOperator.Equal, 0);

                // The probe runs on the bare table, not on the rule's query, so that a failure in
                // the source filter is not mistaken for a missing statecode column. One row is
                // enough to tell.
                var probe = new QueryExpression(rule.SourceEntity)
                {
                    ColumnSet = new ColumnSet(false),
                    NoLock = true,
                    PageInfo = new PagingInfo { Count = 1, PageNumber = 1 },
                };
                probe.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

                try
                {
                    orgService.RetrieveMultiple(probe);
                    hasState = true;
                }
                catch (Exception)
                {
                    query.Criteria.Filters.Remove(activeOnly);
                }
            }

            return query;
        }

        /// <summary>
        /// Whether the user the rule runs as is disabled. A user that cannot be read counts as disabled.
        /// </summary>
        private static bool RunAsUserDisabled(IOrganizationService orgService, Guid userId)
        {
            try
            {
                var user = orgService.Retrieve("systemuser", userId, new ColumnSet("isdisabled"));
                return user.GetAttributeValue<bool?>("isdisabled") == true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static EntityCollection Sample(IOrganizationService orgService, SerializedRule rule, int sample)
        {
            var query = BaseQuery(orgService, rule, out _);

            // Only the rule's source columns are fetched, and Observe reads nothing else.
            query.ColumnSet = new ColumnSet(rule.Fields.Select(f => f.SourceField).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().ToArray());

            // Not a TopCount on top of a PageInfo: Dataverse refuses to run the two together.
            query.TopCount = null;
            // The first page of the rule's query, at most MaxSample records. MaxSample keeps this
            // within one Dataverse page.
            query.PageInfo = new PagingInfo { Count = sample, PageNumber = 1 };

            return orgService.RetrieveMultiple(query);
        }

        /// <summary>
        /// The value a field is compared by.
        /// </summary>
        ///
        /// <remarks>
        /// The normalising steps first, then the first N characters or the last N characters for a
        /// ranged comparison (TextComparisonN), upper-cased.
        /// </remarks>
        ///
        /// <returns>The key to count, or null to skip a blank one.</returns>
        public static string CollisionKey(DuplicateDetectionField field, string raw)
        {
            if (field is null || string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            var value = raw;

            if (field.TrimText)
            {
                value = value.Trim();
            }

            if (field.RemoveWhiteSpace)
            {
                // Only the space character is removed. Tabs and other whitespace stay in the key.
                value = value.Replace(" ", string.Empty);
            }

            if (!string.IsNullOrEmpty(field.IgnoreWords))
            {
                value = DuplicateDetection.RemoveIgnoreWords(value, field.IgnoreWordsArray);
            }

            // Removing ignore words can leave spaces at the edges, so the value is trimmed again
            // before the blank check.
            value = value.Trim();

            if (value.Length == 0)
            {
                return null;
            }

            // N only applies when it is shorter than the value; otherwise the whole value is the
            // key. For example, with N = 3, "Smithson" gives "SMI" from the start or "SON" from
            // the end, while "Tom" stays "TOM".
            if (field.TextComparison == TextComparisonStartingRange
                && field.TextComparisonN > 0
                && field.TextComparisonN < value.Length)
            {
                value = value.Substring(0, field.TextComparisonN);
            }
            else if (field.TextComparison == TextComparisonEndingRange
                     && field.TextComparisonN > 0
                     && field.TextComparisonN < value.Length)
            {
                value = value.Substring(value.Length - field.TextComparisonN);
            }

            // The key is upper-cased so that keys differing only in case count as one value. This
            // is why the tally's set can compare ordinally.
            return value.ToUpperInvariant();
        }

        /// <summary>
        /// Adds a record's value for each measurable field to the tally.
        /// </summary>
        private static void Observe(Dictionary<string, FieldTally> rarity, List<DuplicateDetectionField> fields, Entity record)
        {
            foreach (var field in fields)
            {
                if (field is null || string.IsNullOrWhiteSpace(field.SourceField)
                    || !MatchScoring.CanMeasureRarity(field.TextComparison)
                    || !record.Attributes.TryGetValue(field.SourceField, out var value)
                    || value is null)
                {
                    continue;
                }

                string raw;
                // A lookup is keyed by the record it points to and an option by its number, so two
                // references with the same name but different ids count as different values.
                if (value is EntityReference er)
                {
                    raw = er.Id.ToString();
                }
                else if (value is OptionSetValue osv)
                {
                    raw = osv.Value.ToString();
                }
                else
                {
                    raw = Convert.ToString(value);
                }

                var key = CollisionKey(field, raw);
                if (key is null)
                {
                    continue;
                }

                // Tallies are keyed by source column, compared case-insensitively.
                if (!rarity.TryGetValue(field.SourceField, out var tally))
                {
                    tally = new FieldTally();
                    rarity[field.SourceField] = tally;
                }

                tally.Seen++;
                tally.Keys.Add(key);
            }
        }

        /// <summary>
        /// Turns the tallies into the per-field rows the dialog shows: how many values were seen and
        /// how many of them were distinct, counted over the whole table where the key is the raw value,
        /// with a suggested weight scaled by rarity within each match group.
        /// </summary>
        private static EstimatedFieldRarity[] Summarise(
            Dictionary<string, FieldTally> rarity,
            List<DuplicateDetectionField> fields,
            IOrganizationService orgService,
            SerializedRule rule)
        {
            var output = new List<EstimatedFieldRarity>();

            foreach (var field in fields)
            {
                if (field is null || string.IsNullOrWhiteSpace(field.SourceField))
                {
                    continue;
                }

                var measurable = MatchScoring.CanMeasureRarity(field.TextComparison);

                // A field that cannot collide still gets a row, with an empty tally.
                if (!measurable || !rarity.TryGetValue(field.SourceField, out var tally))
                {
                    tally = new FieldTally();
                }

                var derivedWeight = MatchScoring.WeightFor(field);

                var valuesSeen = tally.Seen;
                var distinct = tally.Keys.Count;
                var wholeTable = false;

                // The whole-table count can only stand in for the sample when the key is the
                // stored value itself. Where ignore words or whitespace removal reshape the key,
                // the sample tally is kept.
                if (measurable && KeyIsTheRawValue(field)
                    && TryWholeTableRarity(orgService, rule, field.SourceField, out var filled, out var counted))
                {
                    valuesSeen = filled;
                    distinct = counted;
                    wholeTable = true;
                }

                output.Add(new EstimatedFieldRarity
                {
                    Name = field.SourceField,
                    SourceField = field.SourceField,
                    MatchGroup = field.MatchGroup,
                    Measurable = measurable,
                    DistinctValues = distinct,
                    ValuesSeen = valuesSeen,
                    WholeTable = wholeTable,
                    DerivedWeight = derivedWeight,
                    SuggestedWeight = derivedWeight,
                    StoredWeight = field.MatchWeight,
                });
            }

            // Within a match group the rarest field keeps its weight; the rest are scaled by their
            // rarity relative to it.
            foreach (var group in output.Where(r => r.Measurable).GroupBy(r => r.MatchGroup))
            {
                // The rarest field is the one with the highest factor. If that is zero or less,
                // for example when no row in the group saw a value, the group keeps its derived
                // weights.
                var rarest = group.Max(r => MatchScoring.RarityFactor(r.DistinctValues, r.ValuesSeen));
                if (rarest <= 0)
                {
                    continue;
                }

                foreach (var row in group)
                {
                    // relative is at most 1, and the rarest row gets exactly 1, so only the other
                    // rows are scaled.
                    var relative = MatchScoring.RarityFactor(row.DistinctValues, row.ValuesSeen) / rarest;
                    row.SuggestedWeight = MatchScoring.ScaleWeight(row.DerivedWeight, relative);
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// Whether the field is compared on its raw value alone, so that one count over the whole table
        /// answers for it.
        /// </summary>
        public static bool KeyIsTheRawValue(DuplicateDetectionField field) =>
            field.TextComparison == TextComparisonRawValue
            && string.IsNullOrEmpty(field.IgnoreWords)
            && !field.RemoveWhiteSpace;

        /// <summary>
        /// One pass over the records the rule can take, counting the field: how many filled it, and
        /// over how many distinct values.
        /// </summary>
        private static bool TryWholeTableRarity(IOrganizationService orgService, SerializedRule rule, string attribute, out int filled, out int distinct)
        {
            // Both outs are zero whenever this returns false, and the caller then ignores them.
            filled = 0;
            distinct = 0;

            try
            {
                var query = BaseQuery(orgService, rule, out _);

                // Columns, orders and paging are taken off the converted query; an aggregate accepts none of them.
                var request = new Microsoft.Crm.Sdk.Messages.QueryExpressionToFetchXmlRequest { Query = query };
                var response = (Microsoft.Crm.Sdk.Messages.QueryExpressionToFetchXmlResponse)orgService.Execute(request);

                var document = new System.Xml.XmlDocument();
                document.LoadXml(response.FetchXml);

                if (document.DocumentElement.SelectSingleNode("entity") is not System.Xml.XmlElement entity)
                {
                    return false;
                }

                // The node list is copied first, because removing nodes while iterating the live
                // XmlNodeList would skip some of them.
                foreach (System.Xml.XmlNode node in entity.SelectNodes(".//attribute|.//order|.//all-attributes").Cast<System.Xml.XmlNode>().ToList())
                {
                    node.ParentNode.RemoveChild(node);
                }

                document.DocumentElement.SetAttribute("aggregate", "true");
                foreach (var name in new[] { "count", "page", "returntotalrecordcount", "distinct", "no-lock" })
                {
                    document.DocumentElement.RemoveAttribute(name);
                }

                // Both counts come from the one pass over the same rows.
                var distinctColumn = document.CreateElement("attribute");
                distinctColumn.SetAttribute("name", attribute);
                // countcolumn counts only rows where the column is filled. The distinct copy
                // counts each value once. For example, values A, A, B and a blank give f = 3 and d
                // = 2.
                distinctColumn.SetAttribute("aggregate", "countcolumn");
                distinctColumn.SetAttribute("distinct", "true");
                distinctColumn.SetAttribute("alias", "d");
                entity.PrependChild(distinctColumn);

                var filledColumn = document.CreateElement("attribute");
                filledColumn.SetAttribute("name", attribute);
                filledColumn.SetAttribute("aggregate", "countcolumn");
                filledColumn.SetAttribute("alias", "f");
                entity.PrependChild(filledColumn);

                var results = orgService.RetrieveMultiple(new FetchExpression(document.OuterXml));
                if (results.Entities.Count == 0)
                {
                    return false;
                }

                var distinctValue = results.Entities[0].GetAttributeValue<AliasedValue>("d");
                var filledValue = results.Entities[0].GetAttributeValue<AliasedValue>("f");

                if (distinctValue is null || filledValue is null)
                {
                    return false;
                }

                distinct = Convert.ToInt32(distinctValue.Value);
                filled = Convert.ToInt32(filledValue.Value);

                // No filled values means there is nothing to measure. Returning false leaves the
                // sample tally in place.
                return filled > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The number of records the rule's own query retrieves - the source filter, the field
        /// conditions and the state filter included.
        /// </summary>
        private static long? CountAll(IOrganizationService orgService, Guid ruleId)
        {
            try
            {
                // Read again rather than taken from Estimate: Estimate clears
                // SourceFilteringFetchXml on its own copy, and without a fresh copy this count
                // would leave out the source filter.
                var rule = ConfigurationTransformer.SerializeRule(orgService, ruleId);
                if (rule is null)
                {
                    return null;
                }

                var query = BaseQuery(orgService, rule, out _);

                var request = new Microsoft.Crm.Sdk.Messages.QueryExpressionToFetchXmlRequest { Query = query };
                var response = (Microsoft.Crm.Sdk.Messages.QueryExpressionToFetchXmlResponse)orgService.Execute(request);

                var document = new System.Xml.XmlDocument();
                document.LoadXml(response.FetchXml);

                if (document.DocumentElement.SelectSingleNode("entity") is not System.Xml.XmlElement entity)
                {
                    return null;
                }

                // The same rows, counted once rather than returned one by one.
                foreach (System.Xml.XmlNode node in entity.SelectNodes(".//attribute|.//order|.//all-attributes").Cast<System.Xml.XmlNode>().ToList())
                {
                    node.ParentNode.RemoveChild(node);
                }

                document.DocumentElement.SetAttribute("aggregate", "true");
                foreach (var name in new[] { "count", "page", "returntotalrecordcount", "distinct", "no-lock" })
                {
                    document.DocumentElement.RemoveAttribute(name);
                }

                var column = document.CreateElement("attribute");
                // If the rule has no primary id attribute, the table name plus "id" is used.
                // Counting it distinctly gives one per record.
                column.SetAttribute("name", string.IsNullOrWhiteSpace(rule.SourcePrimaryIdAttribute)
                    ? rule.SourceEntity + "id"
                    : rule.SourcePrimaryIdAttribute);
                column.SetAttribute("aggregate", "countcolumn");
                column.SetAttribute("distinct", "true");
                column.SetAttribute("alias", "n");
                entity.PrependChild(column);

                var results = orgService.RetrieveMultiple(new FetchExpression(document.OuterXml));
                if (results.Entities.Count == 0)
                {
                    // An aggregate that returns no row is read as zero records.
                    return 0;
                }

                var aggregated = results.Entities[0].GetAttributeValue<AliasedValue>("n");
                return aggregated is null ? (long?)null : Convert.ToInt64(aggregated.Value);
            }
            catch (Exception)
            {
                // Any failure leaves Total null rather than failing the whole estimate.
                return null;
            }
        }

        #region Estimator types

        /// <summary>
        /// The tally for one field's value across the sample.
        /// </summary>
        private class FieldTally
        {
            public int Seen;
            /// <summary>
            /// Ordinal is enough because CollisionKey has already upper-cased every key.
            /// </summary>
            public readonly HashSet<string> Keys = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One service for each user the rule might run as, kept for the length of one estimate.
        /// </summary>
        private class CachingServiceFactory : IOrganizationServiceFactory
        {
            private readonly IOrganizationServiceFactory inner;
            private readonly Dictionary<Guid, IOrganizationService> services = new Dictionary<Guid, IOrganizationService>();

            public CachingServiceFactory(IOrganizationServiceFactory inner)
            {
                this.inner = inner;
            }

            public IOrganizationService CreateOrganizationService(Guid? userId)
            {
                // A null user is cached under Guid.Empty, but the inner factory still receives the
                // original null.
                var key = userId ?? Guid.Empty;
                if (!services.TryGetValue(key, out var service))
                {
                    service = inner.CreateOrganizationService(userId);
                    services[key] = service;
                }

                return service;
            }
        }
        #endregion
    }
}
