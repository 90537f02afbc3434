/*
 * Recalculates activity-based data quality rules, of the number-of-activities and last-activity
 * types, on the records that activities are regarding, then refreshes the overall score of each
 * record it changed. Updates and reference-target messages run in two passes. The pre-operation
 * pass retrieves the activity's id and regarding reference and stores them in shared variables
 * under "PreImage". The later pass reads that entity back and does the calculation. A create uses
 * the target as its own pre-image. Rules are parsed from the unsecure configuration, filtered by
 * owner and field-value conditions on the old and new regarding records, run by one executor per
 * rule type, and written back with separate update requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.DataQualityRules;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    public class DataQualityRuleActivityCalculator : BasePlugin
    {
        public DataQualityRuleActivityCalculator()
        {
        }

        public DataQualityRuleActivityCalculator(string unsecureInfo, string secureInfo) : base(unsecureInfo, secureInfo)
        {
        }

        /// <summary>
        /// The pre-operation pass writes under this key and the later pass reads it, so both passes
        /// must use the same key.
        /// </summary>
        private static readonly string PRE_IMAGE_KEY = "PreImage";

        public override void Execute(PluginContext pluginContext, Entity target)
        {
            // A target without an activityid attribute, or with one of the excluded logical names,
            // is ignored on every message.
            if (!IsActivity(target))
            {
                return;
            }

            Entity preImage = null;

            if (IsCreate(pluginContext))
            {
                // On create there is no earlier state, so the target serves as both the old and
                // the new record and both regarding values are the same.
                preImage = target;
            }
            else
            {
                // The pre-operation pass only captures state and returns; the calculation happens
                // in the later pass, which finds the captured entity in the shared variables.
                if (IsPreOperation(pluginContext))
                {
                    preImage = GetPreImage(pluginContext.OrganizationServiceAsSystem, target.LogicalName, target.Id);
                    if (preImage == null)
                    {
                        // If the retrieve fails, nothing is stored, so the later pass finds no key
                        // and exits without calculating.
                        return;
                    }
                    pluginContext.ExecutionContext.SharedVariables.Add(PRE_IMAGE_KEY, preImage);
                    return;
                }
                else
                {
                    // A missing key means the pre-operation pass stored nothing, so there is no
                    // prior regarding to compare against.
                    if (!pluginContext.ExecutionContext.SharedVariables.ContainsKey(PRE_IMAGE_KEY))
                    {
                        return;
                    }

                    preImage = (Entity)pluginContext.ExecutionContext.SharedVariables[PRE_IMAGE_KEY];
                }
            }            

            // Activities with a regarding on neither side cannot affect any record's rules, so
            // they are skipped.
            if (!HasRegarding(target, preImage))
            {
                return;
            }

            DataQualityRuleRequiredUpdate[] requiredUpdates = CalculateDataQualityRules(pluginContext.OrganizationServiceAsSystem, preImage, target);
            this.UpdateRecords(pluginContext.OrganizationServiceAsSystem, pluginContext.TracingService, requiredUpdates);
        }

        public override void Execute(PluginContext pluginContext, EntityReference targetRef)
        {
            Entity preImage = null;
            // The reference-target overload follows the same two-pass pattern, but it has no
            // attributes of its own to work with.
            if (IsPreOperation(pluginContext))
            {
                preImage = GetPreImage(pluginContext.OrganizationServiceAsSystem, targetRef.LogicalName, targetRef.Id);
                if (preImage == null)
                {
                    return;
                }
                pluginContext.ExecutionContext.SharedVariables.Add(PRE_IMAGE_KEY, preImage);
                return;
            }
            else
            {
                if (!pluginContext.ExecutionContext.SharedVariables.ContainsKey(PRE_IMAGE_KEY))
                {
                    return;
                }

                preImage = (Entity)pluginContext.ExecutionContext.SharedVariables[PRE_IMAGE_KEY];
            }

            // The activity check runs on the retrieved entity because a reference carries no
            // attributes.
            if (!IsActivity(preImage))
            {
                return;
            }

            if (!HasRegarding(preImage, preImage))
            {
                return;
            }

            // The captured entity is passed as both old and new, so the rules only see the
            // regarding record that was stored before the operation.
            DataQualityRuleRequiredUpdate[] requiredUpdates = CalculateDataQualityRules(pluginContext.OrganizationServiceAsSystem, preImage, preImage);
            this.UpdateRecords(pluginContext.OrganizationServiceAsSystem, pluginContext.TracingService, requiredUpdates);
        }

        private Entity GetPreImage(IOrganizationService orgService, string entity, Guid id)
        {
            try
            {
                // Only the two columns needed by IsActivity and the regarding logic are requested;
                // any exception from the retrieve gives null.
                return orgService.Retrieve(entity, id, new ColumnSet("activityid", "regardingobjectid"));
            }
            catch
            {
                return null;
            }
        }

        private bool IsActivity(Entity target)
        {
            // These entities carry an activityid but are excluded from activity counting.
            string[] nonActivityEntities = new[] { "opportunityclose", "incidentresolution", "orderclose", "quoteclose", "recurringappointmentmaster", "actioncard" };
            return target.Attributes.ContainsKey("activityid") && !nonActivityEntities.Contains(target.LogicalName);
        }

        private bool HasRegarding(Entity target, Entity preImage)
        {
            // A regarding on either side is enough, so an update that clears or changes the
            // regarding still recalculates the record it used to point at.
            return target.Attributes.ContainsKey("activityid") &&
                (target.Contains("regardingobjectid") || preImage.Contains("regardingobjectid"));
        }

        private DataQualityRuleRequiredUpdate[] CalculateDataQualityRules(IOrganizationService orgService, Entity preImage, Entity target)
        {
            // The step's configured rules are parsed again on every call, and then split by rule
            // type.
            var allRules = JsonConvert.DeserializeObject<DataQualityRuleConfig[]>(this.UnsecureInfo);

            DataQualityRuleConfig[] ruleArray = allRules.Where(r => r.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.NumberOfActivities).ToArray();
            DataQualityRuleConfig[] lastActivityRules = allRules.Where(r => r.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.LastActivity).ToArray();

            List<DataQualityRuleRequiredUpdate> allUpdates = new List<DataQualityRuleRequiredUpdate>();

            // The key here is the id of the user, the values is the team and business unit
            Dictionary<string, EntityReference> ownersAvailable = new Dictionary<string, EntityReference>();

            if (ruleArray.Length > 0)
            {
                // One executor is created per rule type and reused for every rule of that type.
                var ruleExecuter = new NumberOfActivitiesFromActivityRule(orgService);

                foreach (var rule in ruleArray)
                {
                    // The owner filter is checked before the field-value filter; ownersAvailable
                    // caches owner lookups across all rules of both types.
                    if (SkippedByOwnerFilter(rule, orgService, preImage, target, ownersAvailable))
                    {
                        continue;
                    }

                    if (SkippedByFieldValueFilter(rule, orgService, preImage, target))
                    {
                        continue;
                    }

                    DataQualityRuleRequiredUpdate[] updates = ruleExecuter.CalculateForRegarding(rule, preImage, target);
                    allUpdates.AddRange(updates);
                }
            }

            if (lastActivityRules.Length > 0)
            {
                // The current time is captured once, so every last-activity rule is measured
                // against the same moment.
                var ruleExecuter = new LastActivityFromActivityRule(orgService, DateTime.UtcNow);

                foreach (var rule in lastActivityRules)
                {
                    if (SkippedByOwnerFilter(rule, orgService, preImage, target, ownersAvailable))
                    {
                        continue;
                    }

                    if (SkippedByFieldValueFilter(rule, orgService, preImage, target))
                    {
                        continue;
                    }

                    DataQualityRuleRequiredUpdate[] updates = ruleExecuter.CalculateForRegarding(rule, preImage, target);
                    allUpdates.AddRange(updates);
                }
            }
            return allUpdates.ToArray();
        }

        private bool SkippedByOwnerFilter(DataQualityRuleConfig config, IOrganizationService orgService, Entity preImage, Entity target, Dictionary<string, EntityReference> ownersCache)
        {
            // A rule restricted to neither a business unit nor a team is never skipped by this
            // filter.
            if (!config.OnlyForBusinessUnitId.HasValue && !config.OnlyForTeamId.HasValue)
            {
                // No owner filter on this rule
                return false;
            }

            GetPreAndPostRegarding(config, preImage, target, out EntityReference preRegardingObjectId, out EntityReference postRegardingObjectId);
            // When neither regarding record is of the rule's entity, the filter does not skip, and
            // the decision is left to the rule executor.
            if (preRegardingObjectId == null && postRegardingObjectId == null)
            {
                // Invalid use of this filter
                return false;
            }

            // The rule is skipped only when both sides are skipped, and a null side counts as
            // skipped. Example: the regarding moves from an account outside the team to one inside
            // it, so the post side is not skipped and the rule runs.
            return SkippedByOwnerFilterFromRegarding(config, orgService, preRegardingObjectId, ownersCache)
                && SkippedByOwnerFilterFromRegarding(config, orgService, postRegardingObjectId, ownersCache);
        }

        private bool SkippedByOwnerFilterFromRegarding(DataQualityRuleConfig config, IOrganizationService orgService, EntityReference regardingObjectId, Dictionary<string, EntityReference> ownersCache)
        {
            if (regardingObjectId == null)
            {
                return true;
            }

            // A regarding record of another entity type counts as skipped.
            if (regardingObjectId.LogicalName != config.Entity)
            {
                return true;
            }

            // The regarding record's id is passed with a null owner, along with the shared owner
            // cache.
            return DataQualityRuleResultCalculator.SkippedByOwnerFilter(config, regardingObjectId.Id, null, ownersCache, orgService);
        }

        private static void GetPreAndPostRegarding(DataQualityRuleConfig config, Entity preImage, Entity target, out EntityReference regardingObjectId1, out EntityReference regardingObjectId2)
        {
            regardingObjectId1 = null;
            regardingObjectId2 = null;
            EntityReference preRegardingObjectId = preImage.GetAttributeValue<EntityReference>("regardingobjectid");
            EntityReference postRegardingObjectId = target.GetAttributeValue<EntityReference>("regardingobjectid");

            // The pre value is kept only when its type matches the rule's entity.
            if (preRegardingObjectId != null && preRegardingObjectId.LogicalName == config.Entity)
            {
                regardingObjectId1 = preRegardingObjectId;
            }

            // The post value is dropped when it equals the pre value. Example: pre and post are
            // both account A, so the outputs are A and null, and the filters judge that record
            // once.
            if (postRegardingObjectId != null && postRegardingObjectId.LogicalName == config.Entity && !postRegardingObjectId.Equals(preRegardingObjectId))
            {
                regardingObjectId2 = postRegardingObjectId;
            }
        }

        private bool SkippedByFieldValueFilter(DataQualityRuleConfig config, IOrganizationService orgService, Entity preImage, Entity target)
        {
            if (!config.HasOnlyForFieldFilter)
            {
                return false;
            }

            GetPreAndPostRegarding(config, preImage, target, out EntityReference preRegardingObjectId, out EntityReference postRegardingObjectId);
            if (preRegardingObjectId == null && postRegardingObjectId == null)
            {
                // Invalid use of this filter
                return false;
            }

            // As with the owner filter, the rule is skipped only if both the old and the new
            // regarding record fail the field-value condition.
            return SkippedByFieldValueFilter(config, orgService, preRegardingObjectId) && SkippedByFieldValueFilter(config, orgService, postRegardingObjectId);
        }

        private bool SkippedByFieldValueFilter(DataQualityRuleConfig config, IOrganizationService orgService, EntityReference regardingObjectId)
        {
            if (regardingObjectId == null)
            {
                return true;
            }

            if (regardingObjectId.LogicalName != config.Entity)
            {
                return true;
            }
            // An empty entity of the rule's type is passed in place of a pre-image, with null and
            // true as the remaining arguments.
            Entity tempPreImage = new Entity(config.Entity);
            return DataQualityRuleResultCalculator.SkippedByFieldValueFilter(config, regardingObjectId.Id, orgService, tempPreImage, null, true);
        }

        private void UpdateRecords(IOrganizationService orgService, ITracingService tracingService, DataQualityRuleRequiredUpdate[] requiredUpdates)
        {
            // The set collects each distinct record, so a record changed by several rules has its
            // score recalculated once.
            HashSet<EntityReference> updatedRecords = new HashSet<EntityReference>();
            foreach (var update in requiredUpdates)
            {
                var entityToUpdate = new Entity(update.TargetRef.LogicalName);
                // The primary id attribute is set explicitly, alongside the logical name given to
                // the Entity constructor.
                entityToUpdate[update.PrimaryIdAttribute] = update.TargetRef.Id;
                // The result enum is stored as the integer value of an option set.
                entityToUpdate[update.RuleResultField] = new OptionSetValue((int)update.Result);

                UpdateRequest updateRequest = new UpdateRequest()
                {
                    Target = entityToUpdate
                };
                Common.ExecuteQuiet(orgService, updateRequest);

                // A fresh reference holding only the logical name and id is used as the set key.
                EntityReference targetRef = new EntityReference(update.TargetRef.LogicalName, update.TargetRef.Id);

                if (!updatedRecords.Contains(targetRef))
                {
                    updatedRecords.Add(targetRef);
                }
            }

            foreach (var target in updatedRecords)
            {
                // Scores are updated after every rule field has been written, once for each
                // distinct record.
                DataQualityScoreUpdater.UpdateScore(orgService, tracingService, target.LogicalName, target.Id, null, null, null, null, false);
            }
        }
    }
}
