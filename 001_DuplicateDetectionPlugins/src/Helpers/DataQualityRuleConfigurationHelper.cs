/*
 * Builds the list of active data quality rule configurations from the cow_dataqualityrule table,
 * and serializes them to JSON or reads them back from it. Every public Get overload funnels into
 * one private Get, which filters the rules with LINQ over DataContext, projects them into
 * DataQualityRuleConfig objects and drops the invalid ones. It then attaches ignored users from
 * the rule-to-user intersection table. Four Apply steps follow, each issuing its own query and
 * writing extra properties into the same config array in place. Each Apply step swallows its own
 * exceptions, so a missing column or table leaves those properties unchanged instead of failing
 * the whole load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.DataQualityRule;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;

namespace DuplicateDetection.Plugins.Helpers
{
    public class DataQualityRuleConfigurationHelper
    {
        /// <summary>
        /// Reverses GetSerialized, turning the JSON array produced there back into config objects.
        /// </summary>
        public static DataQualityRuleConfig[] Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<DataQualityRuleConfig[]>(json);
        }

        public static string GetSerialized(IOrganizationService orgService)
        {
            // Serializes the full set of active rules for all entities, including ignored users
            // and the values added by the Apply steps.
            return JsonConvert.SerializeObject(Get(orgService));
        }

        public static DataQualityRuleConfig[] Get(IOrganizationService orgService)
        {
            // Passes no entity and no id filter, so the result is every active, valid rule.
            return Get(orgService, null, null);
        }

        public static DataQualityRuleConfig[] Get(IOrganizationService orgService, string entity)
        {
            // The entity is matched against cow_EntitySchemaName with an equality condition in the
            // query.
            return Get(orgService, entity, null);
        }

        public static DataQualityRuleConfig Get(IOrganizationService orgService, Guid dataQualityRuleId)
        {
            // Returns null when the id is unknown or inactive, when the rule lacks a rule type or
            // severity, or when it fails IsValid.
            return Get(orgService, null, dataQualityRuleId).FirstOrDefault();
        }

        /// <summary>
        /// A null entity or a null id means that filter is not applied, and both filters may be
        /// combined.
        /// </summary>
        private static DataQualityRuleConfig[] Get(IOrganizationService orgService, string entity, Guid? dataQualityRuleId)
        {
            using (var context = new DataContext(orgService))
            {
                // Rules without a rule type or severity are excluded here because the projection
                // below reads .Value on both.
                var qry = from r in context.cow_DataQualityRuleSet
                          where r.statecode == cow_DataQualityRuleState.Active
                              && r.cow_RuleType != null
                              && r.cow_Severity != null
                          select r;

                if (entity != null)
                {
                    qry = qry.Where(r => r.cow_EntitySchemaName == entity);
                }

                if (dataQualityRuleId.HasValue)
                {
                    qry = qry.Where(r => r.cow_DataQualityRuleId == dataQualityRuleId.Value);
                }

                // The query is ordered by rule result field and materialized before IsValid runs,
                // because IsValid is checked in memory on the projected object. Activity type and
                // activity state are kept only for NumberOfActivities and LastActivity rules.
                // Activity direction is kept only when such a rule also targets phonecall or
                // email. HasOnlyForFieldFilter is true only when both the field name and the field
                // rule are set.
                var result = qry
                    .OrderBy(r => r.cow_RuleResultFieldSchemaName)
                    .Select(r => new DataQualityRuleConfig
                    {
                        RuleId = r.cow_DataQualityRuleId.Value,
                        Name = r.cow_name,
                        Entity = r.cow_EntitySchemaName,
                        Field = r.cow_FieldSchemaName,
                        PrimaryIdAttribute = r.cow_PrimaryIdAttribute,
                        RuleResultField = r.cow_RuleResultFieldSchemaName,
                        RuleType = r.cow_RuleType.Value,
                        MinimumValue = r.cow_MinimumValue,
                        NotOlderThanXDays = r.cow_NotOlderThanXDays,
                        Regex = r.cow_Regex,
                        Severity = r.cow_Severity.Value,
                        BlockOnError = r.cow_BlockOnError != null ? (int?)r.cow_BlockOnError.Value : null,
                        ActivityTypeSchemaName = (r.cow_RuleType.Value == (int)DataQualityRuleConfig.RuleTypes.NumberOfActivities || r.cow_RuleType.Value == (int)DataQualityRuleConfig.RuleTypes.LastActivity) ? r.cow_ActivityTypeSchemaName : null,
                        ActivityDirection = r.cow_ActivityDirection != null && ((r.cow_RuleType.Value == (int)DataQualityRuleConfig.RuleTypes.NumberOfActivities || r.cow_RuleType.Value == (int)DataQualityRuleConfig.RuleTypes.LastActivity) && (r.cow_ActivityTypeSchemaName == "phonecall" || r.cow_ActivityTypeSchemaName == "email")) ? (int?)r.cow_ActivityDirection.Value : null,
                        ActivityState = ((r.cow_RuleType.Value == (int)DataQualityRuleConfig.RuleTypes.NumberOfActivities || r.cow_RuleType.Value == (int)DataQualityRuleConfig.RuleTypes.LastActivity) && r.cow_ActivityState != null) ? (int?)r.cow_ActivityState.Value : null,
                        OnlyForBusinessUnitId = r.cow_OnlyForBusinessUnitId != null ? (Guid?)r.cow_OnlyForBusinessUnitId.Id : null,
                        OnlyForTeamId = r.cow_OnlyForTeamId != null ? (Guid?)r.cow_OnlyForTeamId.Id : null,
                        HasOnlyForFieldFilter = r.cow_OnlyForFieldSchemaName != null && r.cow_OnlyForFieldRule != null,
                        OnlyForFieldSchemaName = r.cow_OnlyForFieldSchemaName,
                        OnlyForFieldRule = r.cow_OnlyForFieldRule != null ? (int?)r.cow_OnlyForFieldRule.Value : null,
                        OnlyForFieldValue = r.cow_OnlyForFieldValue,
                        IgnoreUsers = null, // Set later by reading ignore users from intersection table through different query
                        ScoreField = ScoreFieldHelper.GetScoreFieldName()
                    })
                    .ToArray()
                    .Where(c => c.IsValid())
                    .ToArray();

                // The whole intersection table is read, not just the rows for the loaded rules,
                // and rows for rules outside the result are never matched. Rules with no rows keep
                // IgnoreUsers as null.
                var ignoreUsers = CreateIgnoreUserList(context.cow_cow_dataqualityrule_ignore_systemuserSet.ToArray());
                foreach (var ruleId in ignoreUsers.Keys)
                {
                    var userIds = ignoreUsers[ruleId];

                    if (ignoreUsers.Count > 0)
                    {
                        var rule = result.Where(r => r.RuleId == ruleId).FirstOrDefault();

                        if (rule != null)
                        {
                            // For example, two intersection rows for one rule give that rule an
                            // IgnoreUsers array of two user ids.
                            rule.IgnoreUsers = userIds.ToArray();
                        }
                    }
                }

                // These calls set distinct properties (BlockingConfirmed; PartOfScore and Weight;
                // Parameters; WarningCredit), so their order does not change the result. Each one
                // queries through orgService directly rather than through the context.
                ApplyBlockingConfirmed(orgService, result);
                ApplyRuleWeights(orgService, result);
                ApplyRuleParameters(orgService, result);
                ApplyScoreConfig(orgService, result);

                return result;
            }
        }

        // cow_parameters is read with one ColumnSet-based query over all rule ids.
        private static void ApplyRuleParameters(IOrganizationService orgService, DataQualityRuleConfig[] configs)
        {
            // Returning early also keeps the In condition below from being built with no values.
            if (configs.Length == 0)
            {
                return;
            }

            try
            {
                var query = new QueryExpression("cow_dataqualityrule");
                query.NoLock = true;
                query.ColumnSet = new ColumnSet("cow_parameters");
                // One request covers all rule ids, and the results are matched back to configs by
                // record id.
                query.Criteria.AddCondition("cow_dataqualityruleid", ConditionOperator.In, configs.Select(c => (object)c.RuleId).ToArray());

                foreach (var record in orgService.RetrieveMultiple(query).Entities)
                {
                    var config = configs.FirstOrDefault(c => c.RuleId == record.Id);
                    if (config != null)
                    {
                        // Rules whose record is not returned keep their previous Parameters value.
                        config.Parameters = record.GetAttributeValue<string>("cow_parameters");
                    }
                }
            }
            catch
            {
                // Column not deployed in older environments - parameters stay unset.
            }
        }

        private static void ApplyBlockingConfirmed(IOrganizationService orgService, DataQualityRuleConfig[] configs)
        {
            if (configs.Length == 0)
            {
                return;
            }

            try
            {
                var query = new QueryExpression("cow_dataqualityrule");
                query.NoLock = true;
                query.ColumnSet = new ColumnSet("cow_blockingconfirmed");
                query.Criteria.AddCondition("cow_dataqualityruleid", ConditionOperator.In, configs.Select(c => (object)c.RuleId).ToArray());

                foreach (var record in orgService.RetrieveMultiple(query).Entities)
                {
                    var config = configs.FirstOrDefault(c => c.RuleId == record.Id);
                    if (config != null)
                    {
                        // Only an explicit true confirms blocking, so null and false both give
                        // false.
                        config.BlockingConfirmed = record.GetAttributeValue<bool?>("cow_blockingconfirmed") == true;
                    }
                }
            }
            catch
            {
                // Column not deployed in older environments - blocking stays unconfirmed.
            }
        }

        // Scoring columns are read with one ColumnSet-based query over all rule ids.
        private static void ApplyRuleWeights(IOrganizationService orgService, DataQualityRuleConfig[] configs)
        {
            if (configs.Length == 0)
            {
                return;
            }

            try
            {
                var query = new QueryExpression("cow_dataqualityrule");
                query.NoLock = true;
                query.ColumnSet = new ColumnSet("cow_partofscore", "cow_scoreweight");
                query.Criteria.AddCondition("cow_dataqualityruleid", ConditionOperator.In, configs.Select(c => (object)c.RuleId).ToArray());

                foreach (var record in orgService.RetrieveMultiple(query).Entities)
                {
                    var config = configs.FirstOrDefault(c => c.RuleId == record.Id);
                    if (config != null)
                    {
                        // PartOfScore is true unless the column is explicitly false, so a null
                        // counts as included.
                        config.PartOfScore = record.GetAttributeValue<bool?>("cow_partofscore") != false;
                        var weight = record.GetAttributeValue<decimal?>("cow_scoreweight");
                        // A missing, zero or negative weight becomes 1; for example 0 gives 1,
                        // while 2.5 stays 2.5.
                        config.Weight = weight.HasValue && weight.Value > 0m ? weight.Value : 1m;
                    }
                }
            }
            catch
            {
                // Columns not deployed in older environments - weights keep their defaults.
            }
        }

        /// <summary>
        /// Copies a warning credit from each score-config row onto every loaded rule of the same
        /// entity.
        /// </summary>
        private static void ApplyScoreConfig(IOrganizationService orgService, DataQualityRuleConfig[] configs)
        {
            if (configs.Length == 0)
            {
                return;
            }

            try
            {
                // No filter is set, so every score-config row is read.
                var query = new QueryExpression("cow_dataqualityscoreconfig");
                query.ColumnSet = new ColumnSet("cow_entityschemaname", "cow_warningcredit");
                query.NoLock = true;

                foreach (var config in orgService.RetrieveMultiple(query).Entities)
                {
                    var entity = config.GetAttributeValue<string>("cow_entityschemaname");
                    var credit = config.GetAttributeValue<decimal?>("cow_warningcredit");
                    // Rows without an entity or a credit, or with a credit outside 0 to 1, are
                    // skipped; for example 1.2 is ignored while 0.5 is applied.
                    if (entity == null || !credit.HasValue || credit.Value < 0m || credit.Value > 1m)
                    {
                        continue;
                    }

                    // Entity names are compared with case-sensitive string equality. If two rows
                    // name the same entity, the later row in the result overwrites the earlier
                    // one.
                    foreach (var rule in configs.Where(c => c.Entity == entity))
                    {
                        rule.WarningCredit = credit.Value;
                    }
                }
            }
            catch
            {
                // Score-config table not deployed in older environments - warning credits keep their defaults.
            }
        }

        /// <summary>
        /// Groups the intersection rows into a map from each rule id to the ids of the users
        /// ignored for that rule.
        /// </summary>
        private static Dictionary<Guid, List<Guid>> CreateIgnoreUserList(cow_cow_dataqualityrule_ignore_systemuser[] ignoreUsers)
        {
            if (ignoreUsers == null)
            {
                // A null array gives an empty map, so the caller's loop does nothing.
                return new Dictionary<Guid, List<Guid>>();
            }

            var ignoreList = new Dictionary<Guid, List<Guid>>();

            foreach (var ignore in ignoreUsers)
            {
                if (!ignoreList.ContainsKey(ignore.cow_dataqualityruleid.Value))
                {
                    ignoreList.Add(ignore.cow_dataqualityruleid.Value, new List<Guid>());
                }

                // The list is not deduplicated, so duplicate rows for the same rule and user add
                // the same user id twice.
                ignoreList[ignore.cow_dataqualityruleid.Value].Add(ignore.systemuserid.Value);
            }

            return ignoreList;
        }
    }
}
