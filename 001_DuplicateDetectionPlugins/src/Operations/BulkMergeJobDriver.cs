/*
 * Runs a bulk-merge background operation as a chain of time-bounded cycles. Execute checks the
 * operation record: it must be a bulk merge, In Progress, and carry a continue token with the
 * expected prefix. It then rebuilds the merge request from the stored JSON parameters. Large jobs
 * are first split into parallel child operations. Otherwise RunForBudget merges batches for up to
 * TimeBudget. The outcome then either finishes the record, writes the next cycle number into the
 * token, or, after MaxCyclesBeforeHandoff cycles, queues a deferred continuation operation. Finish
 * prepends a final line to the log and closes the record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>Drives the bulk-merge background operation in time-bounded cycles.</summary>
    public class BulkMergeJobDriver : IPlugin
    {
        /// <summary>Machine token prefix; the remainder is a small cycle counter.</summary>
        public const string ContinueTokenPrefix = "in-crm-merge:";

        /// <summary>Plain-text column holding the machine token.</summary>
        public const string ContinueTokenField = "cow_continuetoken";

        public void Execute(IServiceProvider serviceProvider)
        {
            var ctx = new PluginContext(serviceProvider);
            // Only targets passed as an Entity are handled; any other trigger shape exits without
            // touching data.
            if (!(ctx.ExecutionContext.InputParameters.Contains("Target") &&
                  ctx.ExecutionContext.InputParameters["Target"] is Entity target))
            {
                return;
            }

            // Returns null when the record can't be retrieved, so a deleted or unreadable
            // operation ends here silently.
            var op = LoadBackgroundOperation(ctx, target.Id);
            if (op == null)
            {
                return;
            }

            if (op.cow_Type == null || op.cow_Type.Value != (int)cow_backgroundoperation_Type.BulkMerge)
            {
                return;
            }

            // Only In Progress operations run; BulkMergeJobKickoff moves a Queued operation into
            // this status.
            if (op.statuscode == null || op.statuscode.Value != (int)cow_backgroundoperation_statuscode.InProgress)
            {
                return;
            }

            var token = op.GetAttributeValue<string>(ContinueTokenField) ?? string.Empty;
            // A missing token becomes the empty string, so records never seeded with the prefix
            // are ignored rather than throwing.
            if (!token.StartsWith(ContinueTokenPrefix))
            {
                return;
            }

            // The token suffix is the number of cycles already done, e.g. "in-crm-merge:3" yields
            // 3.
            var iteration = ParseIteration(token);
            if (iteration >= MaxIterations)
            {
                Finish(ctx, op.Id, "Bulk merge stopped: reached the safety iteration limit.");
                return;
            }

            var request = DeserializeRequest(op);
            if (request == null)
            {
                Finish(ctx, op.Id, "Bulk merge finished: no merge parameters.");
                return;
            }

            // These overrides apply only to the in-memory request and are not written back to the
            // stored parameters.
            request.SkipErrors = true;
            request.MergeJobId = request.MergeJobId ?? op.Id;
            // Whether a merge error aborts the batch follows whether this plugin runs inside a
            // database transaction.
            request.AbortOnMergeError = ctx.ExecutionContext.IsInTransaction;

            if (TrySplit(ctx, op, request))
            {
                return;
            }

            var step = RunForBudget(ctx, request);
            // Stops rather than scheduling another cycle when a full slice merged nothing, so a
            // job that keeps failing cannot loop forever.
            if (step.HasMore && step.Merged == 0)
            {
                Finish(ctx, op.Id, $"Bulk merge stopped: no progress in a full cycle (errors={step.Errors}). Last error: {step.LastError}");
                return;
            }

            // Worked example: the token reads 4, work remains, and 4 + 1 >= 5, so the job is
            // handed off instead of writing token 5.
            if (step.HasMore && iteration + 1 >= MaxCyclesBeforeHandoff)
            {
                HandOff(ctx, op, request, step.Merged, iteration + 1);
                return;
            }

            if (step.HasMore)
            {
                // Writes the next cycle number into the token; the next run reads it back through
                // ParseIteration.
                Continue(ctx, op.Id, iteration + 1, $"Merging duplicates: merged {step.Merged} group(s) in the latest batch (cycle {iteration + 1})... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return;
            }

            Finish(ctx, op.Id, "Bulk merge finished (in-CRM).");
        }

        /// <summary>
        /// Runs one time-bounded merge slice for the operation. Returns true when work remains,
        /// false once the operation has been finished or split into partitions.
        /// </summary>
        public bool RunBudget(PluginContext ctx, cow_backgroundoperation op)
        {
            // Same sequence as Execute, but without the cycle counter or handoff. Progress is
            // reported by overwriting the log, and the caller decides whether to run again based
            // on the return value.
            var request = DeserializeRequest(op);
            if (request == null)
            {
                Finish(ctx, op.Id, "Bulk merge finished: no merge parameters.");
                return false;
            }

            request.SkipErrors = true;
            request.MergeJobId = request.MergeJobId ?? op.Id;
            request.AbortOnMergeError = ctx.ExecutionContext.IsInTransaction;

            if (TrySplit(ctx, op, request))
            {
                return false;
            }

            var step = RunForBudget(ctx, request);
            if (step.HasMore && step.Merged == 0)
            {
                Finish(ctx, op.Id, $"Bulk merge stopped: no progress in a full cycle (errors={step.Errors}). Last error: {step.LastError}");
                return false;
            }

            if (step.HasMore)
            {
                Progress(ctx, op.Id, $"Merging duplicates: merged {step.Merged} group(s) in the latest batch... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return true;
            }

            Finish(ctx, op.Id, "Bulk merge finished (in-CRM).");
            return false;
        }

        /// <summary>Updates the Log on this operation in place.</summary>
        private void Progress(PluginContext ctx, Guid id, string message)
        {
            // Overwrites cow_log with the single message, unlike Finish, which prepends to the
            // existing text.
            ctx.OrganizationServiceAsSystem.Update(new cow_backgroundoperation { Id = id, cow_Log = message });
        }

        private const int MaxIterations = 1000000;

        /// <summary>
        /// Time-based budget per driver invocation: work continuously until this elapses, then stop the slice.
        /// </summary>
        private static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(70);

        /// <summary>
        /// Number of driver cycles after which the remaining work is handed off to a fresh continuation operation.
        /// </summary>
        private const int MaxCyclesBeforeHandoff = 5;

        /// <summary>
        /// When the total unmerged duplicate count exceeds this, the duplicate work is split into
        /// parallel child operations instead of being merged serially in one driver.
        /// </summary>
        private const int SplitThreshold = 500;

        /// <summary>Target number of included duplicates per parallel partition.</summary>
        private const int TargetDupesPerPartition = 175;

        /// <summary>Safety ceiling on partitions created from a single split.</summary>
        private const int MaxPartitions = 80;

        /// <summary>
        /// Brief deferral on a handed-off continuation so it passes through the wait workflow before it runs.
        /// </summary>
        private static readonly TimeSpan HandoffDelay = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Result of one RunForBudget slice. Merged counts batches that reported a source record,
        /// and Errors counts batches that reported an error.
        /// </summary>
        private class StepResult
        {
            public bool HasMore;

            public int Merged;

            public int Errors;

            public string LastError = string.Empty;
        }

        private bool TrySplit(PluginContext ctx, cow_backgroundoperation op, MergeBulkRequest request)
        {
            // A request with a filter is already a partition, because SplitIntoChildren gives each
            // child one. Children are therefore never split again.
            if (!string.IsNullOrEmpty(request.MergeOrderFetchXmlFilter))
            {
                return false;
            }

            var clusters = MergePartitioner.BuildClusters(ctx.OrganizationServiceAsSystem, request.BulkOperationId);
            var totalDupes = clusters.Sum(c => c.UnmergedDuplicateCount);
            // Splitting needs both more than 500 unmerged duplicates and at least two clusters,
            // since a single cluster cannot be spread over partitions.
            if (totalDupes <= SplitThreshold || clusters.Count <= 1)
            {
                return false;
            }

            // Worked example: 600 duplicates / 175 = 3.43, which rounds up to 4 partitions. 501
            // gives 3. The result is never below 2 or above 80.
            var partitionCount = Math.Min(MaxPartitions, Math.Max(2, (int)Math.Ceiling(totalDupes / (double)TargetDupesPerPartition)));
            var created = SplitIntoChildren(ctx, op, request, clusters, partitionCount);
            // If no child was created, the parent falls back to merging serially in this same run.
            if (created <= 0)
            {
                return false;
            }

            // Finishing the parent here leaves the work to the queued children.
            Finish(ctx, op.Id, $"Bulk merge split into {created} parallel partition(s) of ~{TargetDupesPerPartition} duplicate(s) each for {totalDupes} duplicate(s); partitions run concurrently and merge to the same result.");
            return true;
        }

        private int SplitIntoChildren(PluginContext ctx, cow_backgroundoperation parent, MergeBulkRequest request, List<MergeCluster> clusters, int partitionCount)
        {
            SourceEntityInfo sourceInfo = SharedMergeHelpers.GetSourceEntityInfoFromBulkOperation(ctx.OrganizationServiceAsSystem, request.BulkOperationId);
            // The source entity and primary key attribute are needed to build each child's filter,
            // so without them nothing is split.
            if (sourceInfo == null || string.IsNullOrEmpty(sourceInfo.SourceEntity) || string.IsNullOrEmpty(sourceInfo.SourcePrimaryIdAttribute))
            {
                return 0;
            }

            // Up to partitionCount buckets of whole clusters; a cluster's records are never
            // divided between children.
            var buckets = MergePartitioner.GreedyBuckets(clusters, partitionCount);
            var owner = JobOwnership.UserOwner(ctx.OrganizationServiceAsSystem, parent.Id);
            var created = 0;

            foreach (var bucket in buckets)
            {
                // Empty buckets are skipped, and the name numbering uses created + 1, so partition
                // numbers have no gaps.
                var recordIds = bucket.SelectMany(c => c.RecordIds).ToList();
                if (recordIds.Count == 0)
                {
                    continue;
                }

                // Each child gets its own request rebuilt from the parent's stored parameters;
                // only the filter and job id differ.
                var childRequest = DeserializeRequest(parent);
                if (childRequest == null)
                {
                    continue;
                }

                childRequest.MergeOrderFetchXmlFilter = MergePartitioner.BuildInFilterFetchXml(sourceInfo.SourceEntity, sourceInfo.SourcePrimaryIdAttribute, recordIds);
                // All partitions share the parent's merge job id, or the parent's own id when none
                // was set.
                childRequest.MergeJobId = request.MergeJobId ?? parent.Id;

                // Children are Queued with no scheduled time and no continue token, which matches
                // what BulkMergeJobKickoff requires before it starts a job.
                var child = new cow_backgroundoperation
                {
                    cow_name = $"{parent.cow_name ?? "Bulk merge"} (partition {created + 1})",
                    cow_Type = new OptionSetValue((int)cow_backgroundoperation_Type.BulkMerge),
                    statuscode = new OptionSetValue((int)cow_backgroundoperation_statuscode.Queued),
                    cow_Parameters = JsonConvert.SerializeObject(childRequest),
                    cow_BulkOperationId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, request.BulkOperationId)
                };

                // Created under the same user owner as the parent.
                JobOwnership.CreateOwnedBy(ctx.OrganizationServiceAsSystem, child, owner);
                created++;
            }

            return created;
        }

        /// <summary>
        /// Runs merge batches until the time budget elapses or the work is exhausted, so each driver
        /// invocation does a slice bounded by TimeBudget rather than exactly one batch.
        /// </summary>
        private StepResult RunForBudget(PluginContext ctx, MergeBulkRequest request)
        {
            var operations = new BulkMergeOperation(ctx.OrganizationService, ctx.OrganizationServiceAsSystem, ctx.TracingService, ctx.ExecutionContext);
            var watch = Stopwatch.StartNew();
            var result = new StepResult();

            // The do-while always runs at least one batch, even though only elapsed time is
            // checked afterwards. A slice can overrun TimeBudget by up to one batch.
            do
            {
                var response = new cow_duplicatedetectionoperation();
                operations.PerformMergeBulk(response, request);

                // An empty response is treated as no more work, which leads Execute to finish the
                // operation.
                if (string.IsNullOrEmpty(response.cow_Response))
                {
                    result.HasMore = false;
                    break;
                }

                var bulkResponse = JsonConvert.DeserializeObject<MergeBulkResponse>(response.cow_Response);
                // Passes the returned cache into the next batch's request, so later batches in the
                // slice can build on earlier ones.
                request.Cache = bulkResponse.Cache;
                result.HasMore = bulkResponse.HasMoreResults;

                // An error batch counts toward Errors, not Merged, even if it has a source id.
                // Because SkipErrors is set, the loop carries on while HasMoreResults is true.
                if (bulkResponse.HasError)
                {
                    result.Errors++;
                    result.LastError = bulkResponse.ErrorDetails;
                }
                else if (bulkResponse.SourceId != Guid.Empty)
                {
                    result.Merged++;
                }
            }
            while (result.HasMore && watch.Elapsed < TimeBudget);

            return result;
        }

        private static int ParseIteration(string token)
        {
            // A suffix that is not a number parses as 0, which restarts the cycle count instead of
            // throwing.
            return int.TryParse(token.Substring(ContinueTokenPrefix.Length), out var n) ? n : 0;
        }

        private cow_backgroundoperation LoadBackgroundOperation(PluginContext ctx, Guid id)
        {
            try
            {
                // Only the columns Execute and DeserializeRequest need are read; cow_name is not,
                // so in Execute's path child names fall back to "Bulk merge".
                return ctx.OrganizationServiceAsSystem
                    .Retrieve(cow_backgroundoperation.EntityLogicalName, id, new ColumnSet("cow_type", "statuscode", ContinueTokenField, "cow_parameters"))
                    .ToEntity<cow_backgroundoperation>();
            }
            catch
            {
                return null;
            }
        }

        private MergeBulkRequest DeserializeRequest(cow_backgroundoperation op)
        {
            // Missing parameters or invalid JSON both give null; callers finish the operation with
            // the "no merge parameters" message.
            if (string.IsNullOrWhiteSpace(op.cow_Parameters))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<MergeBulkRequest>(op.cow_Parameters);
            }
            catch
            {
                return null;
            }
        }

        private void Continue(PluginContext ctx, Guid id, int nextIteration, string progress)
        {
            var update = new Entity(cow_backgroundoperation.EntityLogicalName, id);
            // Only the token and log change; the status stays In Progress.
            update[ContinueTokenField] = ContinueTokenPrefix + nextIteration;
            update["cow_log"] = progress;
            ctx.OrganizationServiceAsSystem.Update(update);
        }

        /// <summary>
        /// Hands the remaining cluster work off to a fresh, deferred continuation operation instead of looping
        /// inside one driver invocation, then finishes the current operation.
        /// </summary>
        private void HandOff(PluginContext ctx, cow_backgroundoperation op, MergeBulkRequest request, int mergedThisCycle, int cycles)
        {
            // Re-reads the name and repetition settings, which LoadBackgroundOperation does not
            // fetch, so the continuation can copy them.
            var current = ctx.OrganizationServiceAsSystem
                .Retrieve(cow_backgroundoperation.EntityLogicalName, op.Id,
                    new ColumnSet("cow_name", "cow_repeated", "cow_repetitiontype", "cow_repetitionvalue", "cow_dataqualityruleid"))
                .ToEntity<cow_backgroundoperation>();

            var owner = JobOwnership.UserOwner(ctx.OrganizationServiceAsSystem, op.Id);

            // Built from the stored parameters, so the in-memory cache and overrides are not
            // carried over; only the job id is copied so the chain shares one id.
            var continuationRequest = DeserializeRequest(op);
            continuationRequest.MergeJobId = request.MergeJobId;

            var continuation = new cow_backgroundoperation
            {
                cow_name = (current.cow_name ?? "Bulk merge") + " (continuation)",
                cow_Type = new OptionSetValue((int)cow_backgroundoperation_Type.BulkMerge),
                statuscode = new OptionSetValue((int)cow_backgroundoperation_statuscode.Queued),
                cow_ScheduledOn = DateTime.UtcNow.Add(HandoffDelay),
                cow_Parameters = JsonConvert.SerializeObject(continuationRequest),
                cow_BulkOperationId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, request.BulkOperationId),
                cow_Repeated = current.cow_Repeated,
                cow_RepetitionType = current.cow_RepetitionType,
                cow_RepetitionValue = current.cow_RepetitionValue,
                cow_DataQualityRuleId = current.cow_DataQualityRuleId
            };

            JobOwnership.CreateOwnedBy(ctx.OrganizationServiceAsSystem, continuation, owner);

            // Repetition moves to the continuation: the current record stops being repeated, so
            // only one record in the chain carries the schedule.
            if (current.cow_Repeated == true)
            {
                ctx.OrganizationServiceAsSystem.Update(new cow_backgroundoperation { Id = op.Id, cow_Repeated = false });
            }

            Finish(ctx, op.Id, $"Bulk merge reached the cycle limit ({cycles} cycles, merged {mergedThisCycle} this cycle); " +
                               $"handed remaining work to a fresh continuation (depth reset via the wait-workflow). (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
        }

        private void Finish(PluginContext ctx, Guid id, string message)
        {
            // Append the final status to the existing Log (initial prompt + per-cycle progress) rather than
            // overwriting it with just one short line.
            var previousLog = string.Empty;
            try
            {
                // The log is optional context. If it cannot be read, the final message is written
                // alone and the record is still closed.
                previousLog = ctx.OrganizationServiceAsSystem
                    .Retrieve(cow_backgroundoperation.EntityLogicalName, id, new ColumnSet("cow_log"))
                    .GetAttributeValue<string>("cow_log") ?? string.Empty;
            }
            catch
            {
            }

            var update = new cow_backgroundoperation
            {
                Id = id,
                cow_Log = message + "\r\n" + previousLog
            };
            ctx.OrganizationServiceAsSystem.Update(update);

            // Every ending goes through here with the same succeeded status, including stops and
            // splits; only the log message tells them apart.
            ctx.OrganizationServiceAsSystem.Execute(new SetStateRequest
            {
                EntityMoniker = new EntityReference(cow_backgroundoperation.EntityLogicalName, id),
                State = new OptionSetValue((int)cow_backgroundoperationState.Inactive),
                Status = new OptionSetValue((int)cow_backgroundoperation_statuscode.SucceededSuccessfullyCompleted)
            });
        }
    }
}
