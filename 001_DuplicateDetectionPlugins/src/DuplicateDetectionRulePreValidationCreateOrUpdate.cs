/*
 * Before a duplicate detection rule is saved, makes sure the rule's source and target tables carry
 * a Merged With column when the rule's Store Merged With setting is on. Execute picks the
 * pre-image on update, or the target on create, and resolves the setting through TrueValue.
 * EnsureTracking resolves both table names the same way and then handles each distinct table once.
 */
using Microsoft.Xrm.Sdk;
using System.ServiceModel;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models;
using System;
using System.Linq.Expressions;
using DuplicateDetection.Plugins.Helpers.DataQualityRules;
using DuplicateDetection.Plugins.Helpers;

namespace DuplicateDetection.Plugins
{
    public class DuplicateDetectionRulePreValidationCreateOrUpdate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            var ddRule = target.ToEntity<cow_duplicatedetectionrule>();
            var preDdRule = ddRule;

            if (pluginContext.ExecutionContext != null &&
                pluginContext.ExecutionContext.MessageName.ToLower() == "update")
            {
                // Needs a pre-image registered as PreImage on the update step. On create the
                // target stands in for it.
                preDdRule = pluginContext.ExecutionContext.PreEntityImages["PreImage"].ToEntity<cow_duplicatedetectionrule>();
            }

            // The resolved value is cast with as to bool?, so a null, a false or a non-boolean
            // result leaves tracking untouched.
            var storeMergedWith = TrueValue(preDdRule.cow_StoreMergedWithOnMergedRecord, ddRule.cow_StoreMergedWithOnMergedRecord,
                                            ddRule, () => ddRule.cow_StoreMergedWithOnMergedRecord) as bool?;

            if (storeMergedWith == true)
            {
                EnsureTracking(pluginContext, ddRule, preDdRule);
            }
        }

        /// <summary>
        /// Makes sure that the tables in the rule have the Merged With column, since that is where the
        /// decision to store the surviving record is recorded.
        /// </summary>
        /// <param name="pluginContext">The plugin context.</param>
        /// <param name="duplicateDetectionRule">The rule entity.</param>
        /// <param name="preDuplicateDetectionRule">The rule entity as it was before the save.</param>
        private void EnsureTracking(PluginContext pluginContext, cow_duplicatedetectionrule duplicateDetectionRule, cow_duplicatedetectionrule preDuplicateDetectionRule)
        {
            var sourceEntity = TrueValue(preDuplicateDetectionRule.cow_SourceEntity, duplicateDetectionRule.cow_SourceEntity,
                                         duplicateDetectionRule, () => duplicateDetectionRule.cow_SourceEntity) as string;

            var targetEntity = TrueValue(preDuplicateDetectionRule.cow_TargetEntity, duplicateDetectionRule.cow_TargetEntity,
                                         duplicateDetectionRule, () => duplicateDetectionRule.cow_TargetEntity) as string;

            EnsureTracking(pluginContext, sourceEntity);

            // The names are compared case-sensitively, so the target table is skipped only when
            // both names are identical strings.
            if (sourceEntity != targetEntity)
            {
                EnsureTracking(pluginContext, targetEntity);
            }
        }

        private void EnsureTracking(PluginContext pluginContext, string table)
        {
            // A blank name, such as a rule with no target table, is skipped rather than sent to
            // metadata calls.
            if (string.IsNullOrWhiteSpace(table)) return;

            var orgServiceAsSystem = pluginContext.OrganizationServiceAsSystem;

            // Either the current lookup column or the legacy column counts as tracking already
            // enabled, so neither column is created alongside the other.
            if (ColumnProbe.Exists(orgServiceAsSystem, table, MergeTracking.LookupColumn) ||
                ColumnProbe.Exists(orgServiceAsSystem, table, MergeTracking.LegacyColumn))
            {
                return;
            }

            // A failure to create the column is only traced, so the rule still saves without it.
            // The null-conditional skips tracing when no tracing service is available.
            try
            {
                MergeTracking.Enable(orgServiceAsSystem, orgServiceAsSystem, table);
            }
            catch (Exception ex)
            {
                pluginContext.TracingService?.Trace($"Merged With column not created on {table}: {ex.Message}");
            }
        }
    }
}
