using System;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins
{
    public class BackgroundOperationPreCreate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            // Jobs created by the system account itself pass unchecked.
            if (IsCreatedBySystem(pluginContext))
            {
                return;
            }

            // A job not run as the current user runs as the system account, so its creator needs
            // that right. An unset flag counts as false.
            if (!(target.ToEntity<cow_backgroundoperation>().cow_RunAsCurrentUser.GetValueOrDefault()))
            {
                var checkCanRunBulkAsSystemUserOperation = new CheckCanRunBulkAsSystemUserOperation();
                if (!checkCanRunBulkAsSystemUserOperation.CanRun(pluginContext))
                {
                    throw new InvalidPluginExecutionException("Current user cannot run bulk operations as system user.");
                }
            }

            // Some job types need an administrator or bulk operator, whatever status they are created with.
            RequireMayStart(pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId, target);
        }

        /// <summary>Whether the SDK request behind this create came from our own service account.</summary>
        public static bool IsCreatedBySystem(PluginContext pluginContext)
        {
            // The request counts as the system account's own only when its user equals the account
            // the system service runs as. A missing user id never counts.
            var userId = pluginContext.ExecutionContext?.UserId ?? Guid.Empty;
            if (userId == Guid.Empty || pluginContext.OrganizationServiceAsSystem == null)
            {
                return false;
            }
            try
            {
                var response = (Microsoft.Crm.Sdk.Messages.WhoAmIResponse)pluginContext.OrganizationServiceAsSystem
                    .Execute(new Microsoft.Crm.Sdk.Messages.WhoAmIRequest());
                return response != null && response.UserId == userId;
            }
            catch (Exception)
            {
                // An unreadable WhoAmI is no basis for waving a request through.
                return false;
            }
        }

        /// <summary>Who may create a job of the type being asked for.</summary>
        public static void RequireMayStart(Microsoft.Xrm.Sdk.IOrganizationService system, Guid userId, Entity job)
        {
            // A missing type reads as 0 and, like any type not listed, needs no role.
            switch (job?.GetAttributeValue<OptionSetValue>("cow_type")?.Value ?? 0)
            {
                case BackgroundJobOperations.TypeBulkMerge: // Merge duplicates
                    DqaRoles.RequireAdminOrBulkOperator(system, userId, "Starting a bulk merge job");
                    RequireMayUseMergeJobId(system, userId, job.GetAttributeValue<string>("cow_parameters"));
                    break;
                case BackgroundJobOperations.TypeFillPhonetic:
                    DqaRoles.RequireAdminOrBulkOperator(system, userId, "Filling match keys");
                    break;
                case BackgroundJobOperations.TypeDqInitial:
                    var ruleRef = job.GetAttributeValue<EntityReference>("cow_dataqualityruleid");
                    // A job with no rule, or with a rule the user cannot edit, needs an
                    // administrator or bulk operator.
                    if (ruleRef == null || !BulkDataQualityRuleFill.CanEditRule(system, userId, ruleRef.Id))
                    {
                        DqaRoles.RequireAdminOrBulkOperator(system, userId, "Calculating a data quality rule you cannot edit");
                    }
                    break;
                case BackgroundJobOperations.TypeDqScoreRecalc:
                    DqaRoles.RequireAdminOrBulkOperator(system, userId, "Clearing and recalculating data quality scores");
                    break;
                case BackgroundJobOperations.TypeDqCalculation:
                    DqaRoles.RequireAdminOrBulkOperator(system, userId, "Recalculating data quality scores for a whole table");
                    break;
                case MergeUndoJobDriver.JobType: // Undo merges
                    DqaRoles.RequireAdmin(system, userId, "Undoing merges");
                    break;
                case MergeRestJobDriver.JobType: // Move rest of merge
                    DqaRoles.RequireAdminOrBulkOperator(system, userId, "Moving the rest of a merge");
                    break;
            }
        }

        /// <summary>A bulk merge whose settings name an earlier merge job may only be created by someone
        /// who may rerun that job.</summary>
        private static void RequireMayUseMergeJobId(Microsoft.Xrm.Sdk.IOrganizationService system, Guid userId, string parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters))
            {
                return;
            }

            MergeBulkRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<MergeBulkRequest>(parameters);
            }
            catch (Exception)
            {
                return; // garbage parameters are that job's run-time problem, not a creation gate's
            }

            // Settings that name no earlier merge job need no further check.
            if (request?.MergeJobId == null || request.MergeJobId.Value == Guid.Empty)
            {
                return;
            }

            Entity job = null;
            try
            {
                job = system.Retrieve(
                    "cow_backgroundoperation",
                    request.MergeJobId.Value,
                    new Microsoft.Xrm.Sdk.Query.ColumnSet(
                        "cow_type", "ownerid", "createdby"));
            }
            catch (Exception)
            {
                // Not retrievable as the system account: the job may no longer exist - decide from who is asking.
            }

            if (job == null)
            {
                // Settings that name a missing merge job may only be run by an administrator.
                if (userId == Guid.Empty
                    || !DqaRoles.IsAdmin(system, userId))
                {
                    throw new InvalidPluginExecutionException(
                        "This merge job's settings name a merge job that no longer exists. Only a Data Quality"
                        + " App administrator can run it.");
                }
                return;
            }

            // The rerun check treats the named job as a bulk merge, whatever type is stored on it.
            job["cow_type"] = new OptionSetValue(BackgroundJobOperations.TypeBulkMerge);
            BackgroundJobOperations.EnsureMayRerun(job, system, userId);
        }
    }
}
