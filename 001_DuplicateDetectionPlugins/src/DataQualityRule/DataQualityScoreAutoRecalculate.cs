using System;
using System.Linq;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.DataQualityRule
{
    /// <summary>
    /// Re-queues the "Calculate" background job for an entity's data quality score whenever its Data
    /// Quality Scores configuration or a Data Quality Rule for it is saved. Two gates: automatic
    /// recalculation must not be switched off in the Data Quality Scores configuration, and any
    /// in-flight calculation job for the entity suppresses the re-queue. An updated configuration
    /// also re-bakes the registration's filtering attributes.
    /// </summary>
    public class DataQualityScoreAutoRecalculate : IPlugin
    {
        // cow_backgroundoperation type: Data Quality Calculation.
        private const int JobType = 181470005;

        /// <summary>
        /// Runs for saves of rules and score configurations; any other target entity returns
        /// without effect.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            var pluginContext = new PluginContext(serviceProvider);
            if (!pluginContext.ExecutionContext.InputParameters.Contains("Target")) return;
            // Only a full Entity target proceeds, so a message whose Target is an EntityReference
            // stops here.
            if (!(pluginContext.ExecutionContext.InputParameters["Target"] is Entity target)) return;

            var system = pluginContext.OrganizationServiceAsSystem;
            string entitySchemaName;
            bool onlyMissing;
            if (target.LogicalName == "cow_dataqualityrule")
            {
                var isCreate = string.Equals(pluginContext.ExecutionContext.MessageName, "Create", StringComparison.OrdinalIgnoreCase);
                entitySchemaName = target.GetAttributeValue<string>("cow_entityschemaname");
                // An update target carries only the changed columns, so a missing schema name is
                // read from the stored rule row.
                if (string.IsNullOrWhiteSpace(entitySchemaName))
                    entitySchemaName = system.Retrieve("cow_dataqualityrule", target.Id,
                            new ColumnSet("cow_entityschemaname"))
                        .GetAttributeValue<string>("cow_entityschemaname");
                // A new rule only fills scores that are missing, while an edited rule recalculates
                // every record.
                onlyMissing = isCreate;
            }
            else if (target.LogicalName == "cow_dataqualityscoreconfig")
            {
                // Always read from the stored row, because an update target may not include the
                // schema name.
                entitySchemaName = system.Retrieve("cow_dataqualityscoreconfig", target.Id,
                        new ColumnSet("cow_entityschemaname"))
                    .GetAttributeValue<string>("cow_entityschemaname");
                // Config values changed: a full recalculation rewrites every record's score.
                onlyMissing = false;
            }
            else
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(entitySchemaName)) return;

            // The registration is re-baked only when an existing configuration is updated, never
            // on create.
            var rebakeRegistration = target.LogicalName == "cow_dataqualityscoreconfig" &&
                         string.Equals(pluginContext.ExecutionContext.MessageName, "Update", StringComparison.OrdinalIgnoreCase);

            // The job is queued only when automation is on and no recent calculation job is open
            // for the entity.
            if (AutoRecalculateEnabled(system, entitySchemaName) && !JobPending(system, entitySchemaName))
            {
                var job = new Entity("cow_backgroundoperation");
                job["cow_name"] =
                    $"Data Quality Calculation {entitySchemaName} {DateTime.UtcNow:yyyy-MM-dd HH:mm} (automatic)";
                job["cow_type"] = new OptionSetValue(JobType);
                job["cow_parameters"] = JsonConvert.SerializeObject(
                    new BulkDataQualityRuleFill.EntityCalculationJobParameters
                    {
                        Entity = entitySchemaName,
                        OnlyMissing = onlyMissing
                    });
                system.Create(job);
            }

            // Re-baking runs after the job queue, and a failure must not disturb the save being
            // processed.
            if (rebakeRegistration)
            {
                try { new DataQualityRulePluginRegistrationUpdater(system).UpdateRegistration(); }
                catch (Exception exc) { pluginContext.TracingService?.Trace($"Registration re-bake skipped: {exc.Message}"); }
            }
        }

        private static bool AutoRecalculateEnabled(IOrganizationService orgService, string entitySchemaName)
        {
            var query = new QueryExpression("cow_dataqualityscoreconfig")
            {
                TopCount = 1,
                NoLock = true,
                ColumnSet = new ColumnSet("cow_autorecalculate")
            };
            query.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, entitySchemaName);
            var rows = orgService.RetrieveMultiple(query).Entities;
            // With no configuration row for the entity, nothing is recalculated automatically.
            if (rows.Count == 0) return false;
            // A null flag counts as enabled. Only an explicit false switches automation off.
            return rows[0].GetAttributeValue<bool?>("cow_autorecalculate") != false;
        }

        private static bool JobPending(IOrganizationService orgService, string entitySchemaName)
        {
            // Scope to jobs naming this entity and created recently, so the JSON-text match can't
            // wander across the whole table as it grows with job history — and a job a terminate
            // missed can't block the entity's automation indefinitely.
            var query = new QueryExpression("cow_backgroundoperation")
            {
                TopCount = 1,
                NoLock = true,
                ColumnSet = new ColumnSet("cow_backgroundoperationid")
            };
            query.Criteria.AddCondition("cow_type", ConditionOperator.Equal, JobType);
            // The quotes anchor the match to the whole JSON string value, so "account" does not
            // match a job for "accountx".
            query.Criteria.AddCondition("cow_parameters", ConditionOperator.Like, $"%\"{entitySchemaName}\"%");
            // An open job older than 24 hours no longer blocks a new one.
            query.Criteria.AddCondition("createdon", ConditionOperator.GreaterThan, DateTime.UtcNow.AddHours(-24));
            var statuses = new FilterExpression(LogicalOperator.Or);
            // A job with either of these two status codes counts as still in flight.
            statuses.AddCondition("statuscode", ConditionOperator.Equal, JobQueue.StatusScheduled);
            statuses.AddCondition("statuscode", ConditionOperator.Equal, JobQueue.StatusInProgress);
            query.Criteria.AddFilter(statuses);
            return orgService.RetrieveMultiple(query).Entities.Count > 0;
        }
    }
}
