using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Drives a background job that undoes a set of merges a chunk at a time and asks to be run again while there is more to undo.
    ///
    /// The job's "Parameters" string holds the merges still to undo; each pass writes back what is left, which makes the work
    /// restartable. A job whose request does not say which merges to undo, or whose owner does not have the Admin role, fails.
    /// </summary>
    public class MergeUndoJobDriver
    {
        /// <summary>The cow_type value of the Merge Undo job in the cow_BackgroundOperation.cow_Type choice.</summary>
        public const int JobType = 181470007;

        /// <summary>How long an in-CRM pass may run.</summary>
        public static readonly TimeSpan InCrmBudget = TimeSpan.FromSeconds(70);

        /// <summary>
        /// One in-CRM pass over a background job that undoes merges. When the job is set to run as its user, records are handled
        /// as the job's owner; otherwise as the system account.
        /// </summary>
        public bool RunBudget(PluginContext ctx, cow_backgroundoperation job)
        {
            // A job with no owner has an empty id here, which forces the system account below even
            // when run-as-user is set.
            var owner = job.OwnerId != null ? job.OwnerId.Id : Guid.Empty;
            // Run-as-user also needs a service factory; without one the pass quietly uses the
            // system account.
            var records = job.cow_RunAsCurrentUser.GetValueOrDefault() && owner != Guid.Empty && ctx.ServiceFactory != null
                ? ctx.ServiceFactory.CreateOrganizationService(owner)
                : ctx.OrganizationServiceAsSystem;
            var logger = new OptionalLogger(ctx.TracingService, false);
            return RunBudget(records, ctx.OrganizationServiceAsSystem, logger, ctx.ExecutionContext, job.Id, InCrmBudget);
        }

        /// <summary>
        /// One bounded pass over one job: undoes what the request still holds, writes back which rows are left to undo, and either asks for the next pass or
        /// ends the job. The budget is a parameter so the pass can be run with a shorter one than the in-CRM one.
        /// </summary>
        public static bool RunBudget(IOrganizationService records, IOrganizationService system, OptionalLogger logger, IExecutionContext context, Guid jobId, TimeSpan budget)
        {
            // The job is read fresh through the system account each pass, so it sees the remainder
            // the previous pass wrote back.
            var job = system.Retrieve(cow_backgroundoperation.EntityLogicalName, jobId, new ColumnSet("cow_parameters", "ownerid", "cow_log"));
            var owner = job.GetAttributeValue<EntityReference>("ownerid")?.Id ?? Guid.Empty;

            UndoBulkRequest request;
            // A missing or unparseable parameters string counts as no request, so the job ends
            // with a message instead of faulting.
            try { request = JsonConvert.DeserializeObject<UndoBulkRequest>(job.GetAttributeValue<string>("cow_parameters") ?? ""); } catch (Exception) { request = null; }
            // A job that does not say WHICH merges it is undoing must not be able to undo every merge in the environment.
            if (request == null || MergeUndoBatch.IsUnbounded(request))
            {
                End(system, jobId, false, "Undo merges: the job does not say which merges to undo. Start it from the Merge History page.");
                return false;
            }
            // The role check is on the job's owner, not on whoever started the pass or the account
            // that handles the records.
            if (!DqaRoles.IsAdmin(system, owner))
            {
                End(system, jobId, false, "Undo merges: the job's owner needs the Data Quality App - Admin role to undo merges.");
                return false;
            }

            var undo = new MergeUndo(records, system, logger, context, owner);
            var chunk = MergeUndoBatch.Run(undo, system, request, budget);

            var done = new Entity(cow_backgroundoperation.EntityLogicalName, jobId);
            // The remaining request is written back on both paths, so a rerun or next pass starts
            // only from what is left.
            done["cow_parameters"] = JsonConvert.SerializeObject(chunk.Request);
            if (chunk.HasMore)
            {
                done["cow_log"] = "Undoing merges: " + chunk.Totals.Summary() + " So far; still going. (updated " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC)";
                system.Update(done);
                // True asks the caller for another pass; the job stays open.
                return true;
            }
            // The remainder is saved first because End writes only the log and the state.
            system.Update(done);
            var message = chunk.Totals.Problems.Count == 0
                ? ""
                : "\r\n\r\nNot (fully) undone:\r\n" + string.Join("\r\n", chunk.Totals.Problems);
            End(system, jobId, true, "Undo merges finished: " + chunk.Totals.Summary() + " The Merge History page shows each one." + message);
            return false;
        }

        // Records what happened on the operation and ends it, through the system account.
        private static void End(IOrganizationService system, Guid jobId, bool done, string message)
        {
            // The log is cut to 100000 characters so a long problem list cannot make the update
            // fail.
            system.Update(new cow_backgroundoperation { Id = jobId, cow_Log = MergeHistoryRecorder.Truncate(message, 100000) });
            // Success sets status 2 and failure 181470000; both are in
            // RecordsDeleteOperation.DeletableJobStates, so ended jobs can be deleted from the
            // list.
            system.Execute(new SetStateRequest
            {
                EntityMoniker = new EntityReference(cow_backgroundoperation.EntityLogicalName, jobId),
                State = new OptionSetValue((int)cow_backgroundoperationState.Inactive),
                Status = new OptionSetValue(done ? (int)cow_backgroundoperation_statuscode.SucceededSuccessfullyCompleted : (int)cow_backgroundoperation_statuscode.Error),
            });
        }
    }
}
