using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using DuplicateDetection.Data;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Picks one due background job and runs a bounded slice of it. Each run:
    ///   1. picks the first due job (in JobQueue order) that is not in this run's exclude list and
    ///      holds no live lease;
    ///   2. claims it with an update guarded by ConcurrencyBehavior.IfRowVersionMatches using the
    ///      row version just read, setting a short lease (cow_leaseexpiry) and promoting a pending
    ///      row to In Progress; a lost race moves on to the next candidate;
    ///   3. runs that job's budget via the driver matching its cow_type;
    ///   4. returns MoreWork (this job or another one is still pending) and Detail.
    /// A job whose driver throws is marked Error; merge poison failures are rethrown.
    /// </summary>
    public class ProcessBackgroundBatchOperation : IPlugin
    {
        private const int TypeBulkDetection = 181470000;
        private const int TypeBulkMerge = 181470001;
        private const int ConcurrencyVersionMismatch = -2147088254; // platform: row version mismatch

        // Candidates tried before giving up on a run (each lost claim excludes one more row).
        private const int MaxClaimAttempts = 24;

        /// <summary>
        /// A run that dies without releasing its lease blocks the row for at most 150 s. After
        /// that, PickDueJob treats it as free.
        /// </summary>
        private const int LeaseSeconds = 150;
        private const string LeaseField = "cow_leaseexpiry";

        /// <summary>
        /// Prefix of the plugin exception messages that mark a merge poison verdict:
        /// MERGE_POISON|&lt;duplicate id&gt;|&lt;message&gt;.
        /// </summary>
        public const string MergePoisonPrefix = "MERGE_POISON|";

        internal static bool IsMergePoison(Exception ex)
        {
            // The prefix must start the message. Text that only contains the marker elsewhere is
            // not a poison verdict.
            return ex != null && ex.Message != null
                && ex.Message.StartsWith(MergePoisonPrefix);
        }

        /// <summary>Extracts the duplicate id from a MERGE_POISON|&lt;id&gt;|&lt;message&gt; message.</summary>
        public static Guid ParsePoisonDuplicateId(string message)
        {
            if (string.IsNullOrEmpty(message) || !message.StartsWith(MergePoisonPrefix))
                return Guid.Empty;
            // Example: "MERGE_POISON|<id>|text" parses <id>. With no second pipe the whole
            // remainder is parsed, and a missing or invalid id gives Guid.Empty.
            var rest = message.Substring(MergePoisonPrefix.Length);
            int pipe = rest.IndexOf('|');
            Guid id;
            return Guid.TryParse(pipe >= 0 ? rest.Substring(0, pipe) : rest, out id) ? id : Guid.Empty;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            var ctx = new PluginContext(serviceProvider);
            bool moreWork = false;
            string detail = "No background work pending.";

            var exclude = new List<Guid>();
            cow_backgroundoperation job = null;
            // Each lost claim adds that row to the exclusions. The loop ends after 24 tries or
            // when no candidate is left.
            for (int attempt = 0; attempt < MaxClaimAttempts; attempt++)
            {
                var candidate = PickDueJob(ctx, exclude);
                if (candidate == null) break;
                if (TryClaim(ctx, candidate))
                {
                    job = candidate;
                    break;
                }
                exclude.Add(candidate.Id); // lost the claim race: try the next candidate
            }

            if (job == null)
            {
                // Checked without the exclusions, so rows lost to other runs this tick still
                // report MoreWork. Rows under a live lease never count.
                moreWork = PickDueJob(ctx, null) != null;
                detail = "No job claimable this tick.";
            }
            else
            {
                try
                {
                    bool moreForJob = RunJobBudget(ctx, job);
                    // The lease is released only when the job has more to do, so the next tick can
                    // pick it up at once. A finished job keeps its lease until it expires.
                    if (moreForJob) ReleaseLease(ctx, job.Id);
                    // Also report more work when another job of any type is pending.
                    moreWork = moreForJob || PickDueJob(ctx, null) != null;
                    detail = $"Processed job {job.Id} (type {job.cow_Type?.Value}); moreForJob={moreForJob}.";
                }
                catch (Exception qex) when (IsMergePoison(qex))
                {
                    // Merge poison verdicts deliberately fail the step.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failing slice ends the job as Error. Other due jobs are still reported
                    // through MoreWork.
                    MarkError(ctx, job.Id, "Background job failed: " + ex.Message);
                    moreWork = PickDueJob(ctx, null) != null;
                    detail = $"Job {job.Id} marked Error: {ex.Message}";
                }
            }
            ctx.ExecutionContext.OutputParameters["MoreWork"] = moreWork;
            ctx.ExecutionContext.OutputParameters["Detail"] = detail;
        }

        private bool RunJobBudget(PluginContext ctx, cow_backgroundoperation job)
        {
            int type = job.cow_Type?.Value ?? 0;
            switch (type)
            {
                case TypeBulkMerge:
                    return new BulkMergeJobDriver().RunBudget(ctx, job);
                case TypeBulkDetection:
                    return new BulkDetectionJobDriver().RunBudget(ctx, job);
                case (int)cow_backgroundoperation_Type.MergeUndo:
                    return new MergeUndoJobDriver().RunBudget(ctx, job);
                case (int)cow_backgroundoperation_Type.MergeRest:
                    return new MergeRestJobDriver().RunBudget(ctx, job);
                default:
                    // Data-quality types (181470003/181470004) are driven by BulkDataQualityJobDriver,
                    // not here.
                    throw new InvalidPluginExecutionException(
                        $"cow_ProcessBackgroundBatch: unsupported job type {job.cow_Type?.Value ?? 0}.");
            }
        }

        /// <summary>
        /// Atomically claims the row via its own row version: the update carries the version we just
        /// read, so a concurrent winner makes our write fail with a version mismatch and false is
        /// returned. The same guarded write promotes a pending row to In Progress.
        /// </summary>
        private bool TryClaim(PluginContext ctx, cow_backgroundoperation job)
        {
            // RowVersion comes from versionnumber as read by PickDueJob. Any write to the row
            // since then makes this update fail.
            var stamp = new Entity(cow_backgroundoperation.EntityLogicalName, job.Id)
            {
                RowVersion = job.RowVersion,
            };
            stamp[LeaseField] = DateTime.UtcNow.AddSeconds(LeaseSeconds);
            // Promotion happens inside the same guarded write as the lease, so only the run that
            // wins the claim moves a pending row to In Progress.
            if (job.statuscode?.Value == (int)cow_backgroundoperation_statuscode.Queued)
            {
                stamp["statecode"] = new OptionSetValue((int)cow_backgroundoperationState.Active);
                stamp["statuscode"] = new OptionSetValue((int)cow_backgroundoperation_statuscode.InProgress);
            }
            try
            {
                ctx.OrganizationServiceAsSystem.Execute(new UpdateRequest
                {
                    Target = stamp,
                    ConcurrencyBehavior = ConcurrencyBehavior.IfRowVersionMatches,
                });
                return true;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Only a version mismatch counts as a lost race. Other faults propagate, and since
                // the claim runs outside the job's try block, they fail the whole step.
                if (ex.Detail != null && ex.Detail.ErrorCode == ConcurrencyVersionMismatch) return false;
                throw;
            }
        }

        private void ReleaseLease(PluginContext ctx, Guid id)
        {
            try
            {
                var release = new Entity(cow_backgroundoperation.EntityLogicalName, id);
                // Writing null clears the lease, which matches PickDueJob's Null condition.
                release[LeaseField] = null;
                ctx.OrganizationServiceAsSystem.Update(release);
            }
            catch { /* best-effort; the lease expires on its own */ }
        }

        private void MarkError(PluginContext ctx, Guid id, string message)
        {
            // All failures are swallowed, so a failed error mark still lets Execute set its output
            // parameters.
            try
            {
                string existing = "";
                try
                {
                    var current = ctx.OrganizationServiceAsSystem.Retrieve("cow_backgroundoperation", id, new ColumnSet("cow_log"));
                    existing = current.GetAttributeValue<string>("cow_log") ?? "";
                }
                catch { /* ignore */ }

                ctx.OrganizationServiceAsSystem.Update(new cow_backgroundoperation
                {
                    Id = id,
                    cow_Log = message + "\r\n" + existing,
                });
                ctx.OrganizationServiceAsSystem.Execute(new SetStateRequest
                {
                    EntityMoniker = new EntityReference("cow_backgroundoperation", id),
                    State = new OptionSetValue((int)cow_backgroundoperationState.Inactive),
                    Status = new OptionSetValue((int)cow_backgroundoperation_statuscode.Error),
                });
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Returns the first due job of a supported type in JobQueue order: active, not excluded, with
        /// no live lease, and either In Progress or pending with no or a past cow_scheduledon.
        /// </summary>
        private cow_backgroundoperation PickDueJob(PluginContext ctx, List<Guid> exclude)
        {
            // Explicit columns read by the drivers; versionnumber supplies the RowVersion used by TryClaim.
            var query = new QueryExpression(cow_backgroundoperation.EntityLogicalName)
            {
                TopCount = 1,
                NoLock = true,
                ColumnSet = new ColumnSet("cow_type", "statuscode", "versionnumber",
                    "cow_parameters", "cow_savedstate", "cow_duplicatedetectionruleid",
                    "cow_recordidsfilter", "cow_filteringviewid", "cow_bulkoperationid",
                    "cow_name", "ownerid", "createdby"),
            };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)cow_backgroundoperationState.Active);
            // The data-quality types are not in this list, so this step never claims those jobs.
            query.Criteria.AddCondition("cow_type", ConditionOperator.In,
                TypeBulkMerge, TypeBulkDetection,
                (int)cow_backgroundoperation_Type.MergeUndo, (int)cow_backgroundoperation_Type.MergeRest);
            // A null or empty exclusion list adds no NotIn condition.
            if (exclude != null && exclude.Count > 0)
                query.Criteria.AddCondition("cow_backgroundoperationid", ConditionOperator.NotIn,
                    exclude.Cast<object>().ToArray());
            // A lease counts as free when it is absent or already past, measured in UTC as
            // TryClaim writes it.
            var leaseFree = new FilterExpression(LogicalOperator.Or);
            leaseFree.AddCondition(LeaseField, ConditionOperator.Null);
            leaseFree.AddCondition(LeaseField, ConditionOperator.LessEqual, DateTime.UtcNow);
            query.Criteria.AddFilter(leaseFree);
            // Resulting filter: In Progress, or pending with a schedule that is missing or due.
            // In-progress rows are picked regardless of schedule.
            var runnable = new FilterExpression(LogicalOperator.Or);
            runnable.AddCondition("statuscode", ConditionOperator.Equal,
                (int)cow_backgroundoperation_statuscode.InProgress);
            var pendingDue = new FilterExpression(LogicalOperator.And);
            pendingDue.AddCondition("statuscode", ConditionOperator.Equal,
                (int)cow_backgroundoperation_statuscode.Queued);
            var due = new FilterExpression(LogicalOperator.Or);
            due.AddCondition("cow_scheduledon", ConditionOperator.Null);
            due.AddCondition("cow_scheduledon", ConditionOperator.LessEqual, DateTime.UtcNow);
            pendingDue.AddFilter(due);
            runnable.AddFilter(pendingDue);
            query.Criteria.AddFilter(runnable);

            // Ordering is applied last, and with TopCount = 1 only the first row in queue order is
            // returned.
            JobQueue.ApplyOrder(query);

            var results = ctx.OrganizationServiceAsSystem.RetrieveMultiple(query);
            return results.Entities.Count > 0 ? results.Entities[0].ToEntity<cow_backgroundoperation>() : null;
        }
    }
}
