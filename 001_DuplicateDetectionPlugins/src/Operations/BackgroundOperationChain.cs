/*
 * Keeps the background-operation pipeline supplied with batches. It runs when a qualifying
 * cow_backgroundoperation row is created or updated, or when a completion event reports that a
 * cow_ProcessBackgroundBatch run finished. Each run counts claimable work rows and in-flight batch
 * operations, then submits enough new batches to bring the in-flight count up to eight. Each
 * submitted batch is the custom API wrapped in ExecuteBackgroundOperation, so when its completion
 * event reaches this plugin, Pump runs again. The chain continues until CountClaimable finds
 * nothing. Both counts come from capped queries, so one run never submits more than eight batches.
 */
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Chain trigger for the background-operation engine.
    ///
    /// Runs on cow_backgroundoperation Create/Update for the bulk work types, and on the
    /// `OnBackgroundOperationComplete` message when a <see cref="BatchApi"/> operation finishes
    /// (the completion event carries OutputParameters["OperationName"]).
    ///
    /// Each run tops the pipeline up to <see cref="MaxInflight"/> concurrent batches, bounded by
    /// the amount of work that is currently claimable.
    /// </summary>
    public class BackgroundOperationChain : IPlugin
    {
        /// <summary>
        /// cow_type option values that trigger a pump. Execute and CountClaimable also accept the
        /// job types exposed by MergeUndoJobDriver and MergeRestJobDriver.
        /// </summary>
        private const int TypeBulkDetection = 181470000;
        private const int TypeBulkMerge = 181470001;

        /// <summary>Custom API that processes one batch of background work.</summary>
        public const string BatchApi = "cow_ProcessBackgroundBatch";

        /// <summary>Target concurrent chains and per-pump drain cap.</summary>
        private const int MaxInflight = 8;

        /// <summary>Window, in minutes, within which a batch still counts as in flight.</summary>
        private const int StaleInflightMinutes = 6;

        /// <summary>
        /// There are two entry paths. The completion message pumps only for runs of BatchApi and
        /// then returns. A Create/Update target pumps only for the four bulk job types. Any other
        /// message or target returns without running a query.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // System account so the queries see every user's work.
            var svc = serviceFactory.CreateOrganizationService(null);

            if (context.MessageName == "OnBackgroundOperationComplete")
            {
                // OutputParameters may lack OperationName. A missing or non-string value leaves
                // completedName null, which never equals BatchApi, so no pump happens.
                var completedName = context.OutputParameters.Contains("OperationName")
                    ? context.OutputParameters["OperationName"] as string
                    : null;
                if (completedName == BatchApi)
                {
                    Pump(svc);
                }
                // Returning here means a completion event is never also checked as a record
                // change.
                return;
            }

            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity target && target.LogicalName == "cow_backgroundoperation")
            {
                // A target without cow_type, such as an update that did not touch that field,
                // yields 0. That matches no job type, so the change starts nothing.
                var type = target.GetAttributeValue<OptionSetValue>("cow_type")?.Value ?? 0;
                if (type == TypeBulkMerge || type == TypeBulkDetection || type == MergeUndoJobDriver.JobType || type == MergeRestJobDriver.JobType)
                    Pump(svc);
            }
        }

        /// <summary>
        /// Claimable work is checked first, so an idle pipeline costs only one query. For example,
        /// 5 claimable rows and 6 in-flight batches give min(8 - 6, 5) = 2 new batches, while 8 in
        /// flight gives 0. CountInflight is capped at MaxInflight, so the difference is never
        /// negative.
        /// </summary>
        private void Pump(IOrganizationService svc)
        {
            var claimable = CountClaimable(svc, MaxInflight);
            if (claimable <= 0) return;

            var inflight = CountInflight(svc, MaxInflight);
            var fires = Math.Min(MaxInflight - inflight, claimable);
            for (int i = 0; i < fires; i++)
                FireBatch(svc);
        }

        /// <summary>
        /// Wraps one call of BatchApi in ExecuteBackgroundOperation so it runs asynchronously. The
        /// inner request carries no parameters, so nothing here ties the batch to a particular work
        /// row. Each call submits exactly one batch.
        /// </summary>
        private void FireBatch(IOrganizationService svc)
        {
            var apiRequest = new OrganizationRequest(BatchApi);
            var scheduled = new OrganizationRequest("ExecuteBackgroundOperation")
            {
                Parameters = { { "Request", apiRequest } }
            };
            svc.Execute(scheduled);
        }

        /// <summary>
        /// Number of batch operations still in flight, capped at <paramref name="cap"/>.
        /// </summary>
        private int CountInflight(IOrganizationService svc, int cap)
        {
            // Counts backgroundoperation rows named BatchApi whose state code is not 3 and that
            // either have a state code other than 2 or were created within the last
            // StaleInflightMinutes. A state-2 row older than six minutes therefore stops counting
            // and no longer holds back new batches. Only ids are fetched, and at most cap rows.
            var query = new QueryExpression("backgroundoperation")
            {
                TopCount = cap,
                NoLock = true,
                ColumnSet = new ColumnSet(false)
            };
            query.Criteria.AddCondition("name", ConditionOperator.Equal, BatchApi);
            query.Criteria.AddCondition("backgroundoperationstatecode", ConditionOperator.NotEqual, 3);
            var inFlight = new FilterExpression(LogicalOperator.Or);
            inFlight.AddCondition("backgroundoperationstatecode", ConditionOperator.NotEqual, 2);
            inFlight.AddCondition("createdon", ConditionOperator.GreaterEqual, DateTime.UtcNow.AddMinutes(-StaleInflightMinutes));
            query.Criteria.AddFilter(inFlight);

            return svc.RetrieveMultiple(query).Entities.Count;
        }

        /// <summary>
        /// A work row is claimable when it is Active and has one of the four job types. It must
        /// also be either In Progress, or Queued with an empty or already-passed cow_scheduledon.
        /// Finally, it must have no lease or an expired one. Only the count up to cap matters, so
        /// no columns are read.
        /// </summary>
        private int CountClaimable(IOrganizationService svc, int cap)
        {
            var query = new QueryExpression("cow_backgroundoperation")
            {
                TopCount = cap,
                NoLock = true,
                ColumnSet = new ColumnSet(false)
            };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, (int)global::DuplicateDetection.Data.cow_backgroundoperationState.Active); // Active
            query.Criteria.AddCondition("cow_type", ConditionOperator.In, TypeBulkMerge, TypeBulkDetection, MergeUndoJobDriver.JobType, MergeRestJobDriver.JobType);
            var schedulable = new FilterExpression(LogicalOperator.Or);
            schedulable.AddCondition("statuscode", ConditionOperator.Equal, JobQueue.StatusInProgress);
            var queuedWork = new FilterExpression(LogicalOperator.And);
            queuedWork.AddCondition("statuscode", ConditionOperator.Equal, (int)global::DuplicateDetection.Data.cow_backgroundoperation_statuscode.Queued);
            var due = new FilterExpression(LogicalOperator.Or);
            due.AddCondition("cow_scheduledon", ConditionOperator.Null);
            due.AddCondition("cow_scheduledon", ConditionOperator.LessEqual, DateTime.UtcNow);
            queuedWork.AddFilter(due);
            schedulable.AddFilter(queuedWork);
            query.Criteria.AddFilter(schedulable);

            // The lease check sits at the top level of the And criteria, so it applies to In
            // Progress and Queued rows alike.
            var leaseFree = new FilterExpression(LogicalOperator.Or);
            leaseFree.AddCondition("cow_leaseexpiry", ConditionOperator.Null);
            leaseFree.AddCondition("cow_leaseexpiry", ConditionOperator.LessEqual, DateTime.UtcNow);
            query.Criteria.AddFilter(leaseFree);

            return svc.RetrieveMultiple(query).Entities.Count;
        }
    }
}
