using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Per-rule outcome table over a window of days: how many pairs each duplicate detection rule
    /// surfaced, how many of those were merged, and how many pairs found by it were dismissed.
    ///
    /// Surfaced and Merged are counted off <c>cow_duplicatedetectionbulkduplicate</c>, joined up
    /// through the result and the bulk operation to the rule. Dismissed is counted off
    /// <c>cow_notduplicate</c> by the rule id carried on each dismissal; a dismissal without a
    /// usable rule id is reported as <c>DismissedWithoutARule</c>.
    ///
    /// A pair count that cannot be run is reported as <see cref="AggregateCeiling"/> and the row
    /// is flagged with <c>CountsAreFloors</c>.
    /// </summary>
    public class DuplicateRuleOutcomesOperation : BaseOperation
    {
        /// <summary>
        /// The number of days the table covers.
        /// </summary>
        public const int DefaultDays = 90;

        /// <summary>
        /// What a count that could not run is reported as.
        /// </summary>
        private const int AggregateCeiling = 50000;

        public void Outcomes(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Always covers DefaultDays. The serialized response replaces whatever cow_Response
            // held.
            var response = Measure(pluginContext.OrganizationServiceAsSystem, DefaultDays);
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// The measurement. Any failure is reported on the response's <c>Error</c> rather than thrown.
        /// </summary>
        public DuplicateRuleOutcomesResponse Measure(IOrganizationService orgService, int days)
        {
            var response = new DuplicateRuleOutcomesResponse { Days = days };
            try
            {
                // The sign of days is ignored: 90 and -90 both start the window 90 days before
                // now, in UTC.
                var since = DateTime.UtcNow.AddDays(-Math.Abs(days));
                response.Since = since;

                var rules = Rules(orgService);
                int unattributed;
                // Read once for all rules. Each rule then looks its count up in the map instead of
                // querying again.
                var dismissals = DismissalsByRule(orgService, since, out unattributed);
                response.DismissedWithoutARule = unattributed;

                var rows = new List<RuleOutcome>();
                foreach (var rule in rules)
                {
                    int dismissed;
                    // A rule with no dismissals is absent from the map, and TryGetValue leaves
                    // dismissed at 0.
                    dismissals.TryGetValue(rule.Id, out dismissed);

                    bool surfacedCapped;
                    // Surfaced and merged are separate aggregate queries, each failing on its own,
                    // so one capped column does not cost the other its value.
                    var surfaced = PairCount(orgService, rule.Id, since, false, out surfacedCapped);

                    bool mergedCapped;
                    var merged = PairCount(orgService, rule.Id, since, true, out mergedCapped);

                    // A rule row without a statecode is shown as active, since only state 0 counts
                    // as active here.
                    rows.Add(new RuleOutcome
                    {
                        RuleId = rule.Id.ToString(),
                        Name = rule.GetAttributeValue<string>("cow_name") ?? "",
                        Active = (rule.GetAttributeValue<OptionSetValue>("statecode")
                                  ?? new OptionSetValue(0)).Value == 0,
                        Surfaced = surfaced,
                        Merged = merged,
                        Dismissed = dismissed,
                        CountsAreFloors = surfacedCapped || mergedCapped,
                    });
                }

                // Noisiest rules first, which is the reading the table is for; the name breaks
                // ties so two rules with the same count do not trade places between two calls a
                // refresh apart.
                response.Rules = rows
                    .OrderByDescending(r => r.Dismissed)
                    .ThenBy(r => r.Name)
                    .ToArray();
            }
            catch (Exception e)
            {
                // Rules is assigned only after every row is built and sorted, so a failure leaves
                // it unset while Since and DismissedWithoutARule keep whatever was reached.
                response.Error = e.Message;
            }
            return response;
        }

        /// <summary>
        /// Every rule, regardless of state, ordered by name.
        /// </summary>
        private static List<Entity> Rules(IOrganizationService orgService)
        {
            var query = new QueryExpression("cow_duplicatedetectionrule") { NoLock = true };
            query.ColumnSet = new ColumnSet("cow_name", "statecode");
            query.AddOrder("cow_name", OrderType.Ascending);
            return orgService.RetrieveMultiple(query).Entities.ToList();
        }

        /// <summary>
        /// Dismissals since <paramref name="since"/>, grouped in memory by the rule id they carry.
        /// Dismissals without a usable rule id are counted in <paramref name="unattributed"/>.
        /// </summary>
        private static Dictionary<Guid, int> DismissalsByRule(IOrganizationService orgService,
            DateTime since, out int unattributed)
        {
            var byRule = new Dictionary<Guid, int>();
            unattributed = 0;

            var query = new QueryExpression("cow_notduplicate") { NoLock = true };
            query.ColumnSet = new ColumnSet("cow_ruleid");
            query.Criteria.AddCondition("createdon", ConditionOperator.OnOrAfter, since);
            // 5000 rows per page. The page number and the paging cookie are carried forward after
            // each page.
            query.PageInfo = new PagingInfo { Count = 5000, PageNumber = 1, PagingCookie = null };

            while (true)
            {
                EntityCollection page;
                try
                {
                    page = orgService.RetrieveMultiple(query);
                }
                catch (Exception)
                {
                    // Keep what has been counted so far.
                    break;
                }

                foreach (var row in page.Entities)
                {
                    var raw = row.GetAttributeValue<string>("cow_ruleid");
                    Guid ruleId;
                    // The rule id is stored as text, so blank, unparsable and all-zero ids count
                    // as unattributed. A valid id that matches no retrieved rule is counted here
                    // but appears in no row.
                    if (!string.IsNullOrWhiteSpace(raw) && Guid.TryParse(raw, out ruleId)
                        && ruleId != Guid.Empty)
                    {
                        int current;
                        byRule.TryGetValue(ruleId, out current);
                        byRule[ruleId] = current + 1;
                    }
                    else
                    {
                        unattributed++;
                    }
                }

                if (!page.MoreRecords) break;
                // Both must move on together: the cookie lets the next page continue from where
                // this one ended.
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = page.PagingCookie;
            }

            return byRule;
        }

        /// <summary>
        /// Pairs a rule produced since <paramref name="since"/>, optionally only the merged ones.
        ///
        /// The pair row carries neither the rule nor the run, so the count joins up through the
        /// parent chain: pair -> result -> bulk operation -> rule.
        /// </summary>
        private static int PairCount(IOrganizationService orgService, Guid ruleId, DateTime since,
            bool mergedOnly, out bool capped)
        {
            capped = false;

            var mergedLine = mergedOnly
                ? "<condition attribute='cow_merged' operator='eq' value='1' />"
                : string.Empty;

            // Only the date part of since is sent, so pairs from earlier on the start day are
            // counted too, while dismissals use the full timestamp. Without mergedLine, every pair
            // the rule produced is counted.
            var fetch =
                "<fetch aggregate='true' no-lock='true'>" +
                "  <entity name='cow_duplicatedetectionbulkduplicate'>" +
                "    <attribute name='cow_duplicatedetectionbulkduplicateid' aggregate='count' alias='n' />" +
                "    <filter type='and'>" +
                "      <condition attribute='createdon' operator='on-or-after' value='" +
                since.ToString("yyyy-MM-dd") + "' />" +
                mergedLine +
                "    </filter>" +
                "    <link-entity name='cow_duplicatedetectionbulkresult' " +
                "from='cow_duplicatedetectionbulkresultid' " +
                "to='cow_duplicatedetectionresultid' alias='r'>" +
                "      <link-entity name='cow_duplicatedetectionbulkoperation' " +
                "from='cow_duplicatedetectionbulkoperationid' " +
                "to='cow_duplicatedetectionbulkoperationid' alias='o'>" +
                "        <filter type='and'>" +
                "          <condition attribute='cow_duplicatedetectionruleid' operator='eq' " +
                "value='" + ruleId.ToString("D") + "' />" +
                "        </filter>" +
                "      </link-entity>" +
                "    </link-entity>" +
                "  </entity>" +
                "</fetch>";

            try
            {
                var result = orgService.RetrieveMultiple(new FetchExpression(fetch));
                // An aggregate that matched nothing may come back with no row at all, which means
                // zero.
                if (result.Entities.Count == 0) return 0;

                var alias = result.Entities[0].GetAttributeValue<AliasedValue>("n");
                return alias == null ? 0 : Convert.ToInt32(alias.Value);
            }
            catch (Exception)
            {
                // A count that could not run is reported as the ceiling and flagged, rather than
                // as zero and rather than losing the other columns.
                capped = true;
                return AggregateCeiling;
            }
        }
    }
}
