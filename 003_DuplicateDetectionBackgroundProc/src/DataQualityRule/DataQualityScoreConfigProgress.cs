/*
 * Looks up and writes the progress fields of an entity's data quality score config record. Both
 * methods swallow every exception, so a failed lookup gives null and a failed update is ignored.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    /// <summary>
    /// Finds and updates the data quality score config (calculation card) record of a calculation run, so its
    /// progress can be displayed and monitored.
    /// </summary>
    internal static class DataQualityScoreConfigProgress
    {
        public static Guid? FindConfigId(IOrganizationService orgService, string entity)
        {
            try
            {
                var query = new QueryExpression("cow_dataqualityscoreconfig")
                {
                    TopCount = 1,
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_dataqualityscoreconfigid")
                };
                query.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, entity);
                var configs = orgService.RetrieveMultiple(query).Entities;
                // Only the first config matching the entity name is used, and no match gives null.
                return configs.Count > 0 ? (Guid?)configs[0].Id : null;
            }
            catch
            {
                return null;
            }
        }

        public static void Update(IOrganizationService orgService, Guid? configId, string progress, bool markAsDone = false, bool markAsError = false)
        {
            if (!configId.HasValue)
            {
                return;
            }
            try
            {
                var target = new Entity("cow_dataqualityscoreconfig", configId.Value);
                target["cow_bulkupdateprogress"] = progress;
                // markAsDone takes precedence over markAsError; when neither is set, the third
                // status value is written.
                target["cow_bulkupdatestatus"] = new OptionSetValue(markAsDone ? 181470002 : (markAsError ? 181470003 : 181470001));
                if (markAsDone)
                {
                    // The last calculated time is written, in UTC, only on completion.
                    target["cow_lastcalculatedon"] = DateTime.UtcNow;
                }
                var request = new UpdateRequest { Target = target };
                // Custom plugins are bypassed for this update, so writing progress does not run
                // the config table's own plugin logic.
                request.Parameters.Add("BypassCustomPluginExecution", true);
                orgService.Execute(request);
            }
            catch
            {
                // Best effort only; progress reporting must never break the calculation itself.
            }
        }
    }
}
