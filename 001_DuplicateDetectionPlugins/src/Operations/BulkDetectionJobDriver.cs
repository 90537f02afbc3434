/*
 * Runs bulk duplicate detection as a chain of short, resumable steps, keeping a JSON DetectState
 * on a cow_backgroundoperation record between steps. There are two entry points. Execute is a
 * plugin that continues its chain by writing a new continue token. RunBudget is ticked by an
 * outside caller and returns whether to tick again. A new job first creates a bulk operation, then
 * streams record-id pages; a small run then detects in place, while a large one is split into
 * branch child jobs of up to 4000 ids, and each branch splits into leaf partitions of 50 ids.
 * Leaves detect in time-boxed batches, and the last leaf to finish completes the run and creates
 * one auto-merge job; a single unsplit run finalizes itself.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Drives bulk detection as a chain of SHORT tasks, each in its own fresh
    /// CRM background worker (so the per-task 2-minute limit never bites):
    ///   each iteration:  detect a time budget's worth of records
    ///                    (within the same task), save resumable state + a
    ///                    "continue" token and end. The update triggers the next step.
    /// Because nothing is held in one process, a bulk's worth of work is not
    /// bounded by the 2-minute ceiling.
    /// </summary>
    public class BulkDetectionJobDriver : IPlugin
    {
        /// <summary>
        /// Execute only acts when the continue token starts with this prefix; the digits after it
        /// are the iteration count, so "in-crm-detect:7" is parsed as iteration 7.
        /// </summary>
        public const string ContinueTokenPrefix = "in-crm-detect:";
        /// <summary>
        /// Written by ContinueWithState in the same update as the saved state, so the token change
        /// is what the next step sees.
        /// </summary>
        public const string ContinueTokenField = "cow_continuetoken";
        /// <summary>
        /// Safety ceiling on chained steps: once the parsed iteration reaches it, Execute finishes
        /// the job instead of running another step.
        /// </summary>
        const int MaxIterations = 1_000_000;

        /// <summary>
        /// Each call runs at most one step and ends either through ContinueWithState, which writes
        /// the next token, or through Finish, which deactivates the job so the guards below stop
        /// the chain.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            var context = new PluginContext(serviceProvider);

            // A message without an entity Target is ignored.
            if (!context.ExecutionContext.InputParameters.Contains("Target"))
                return;
            if (!(context.ExecutionContext.InputParameters["Target"] is Entity triggerTarget))
                return;

            // An update Target carries only the changed columns, so the job is read again with
            // every field a step needs; LoadJob returns null when that read fails.
            var job = LoadJob(context, triggerTarget.Id);
            if (job == null)
                return;

            // Only in-progress bulk-detection jobs are driven here; merge jobs, queued jobs and
            // finished jobs return unchanged.
            if (job.cow_Type == null || job.cow_Type.Value != (int)cow_backgroundoperation_Type.BulkDetection)
                return;
            if (job.statuscode == null || job.statuscode.Value != (int)cow_backgroundoperation_statuscode.InProgress)
                return;

            // A job that was never given a token reads as empty, fails the prefix check and is
            // left alone.
            var token = job.GetAttributeValue<string>(ContinueTokenField) ?? string.Empty;
            if (!token.StartsWith(ContinueTokenPrefix))
                return;

            int iteration = ParseIteration(token);
            if (iteration >= MaxIterations)
            {
                Finish(context, job.Id, "Bulk detection stopped: reached the safety iteration limit.");
                return;
            }

            // Blank or unreadable saved state both lead to the initialization branch below, which
            // creates a new bulk operation.
            DetectState state = null;
            if (!string.IsNullOrWhiteSpace(job.cow_SavedState))
            {
                state = SafeDeserialize(job.cow_SavedState);
            }

            // The first step only creates the bulk operation and saves an Enumerating state;
            // paging through records starts on the following step.
            if (state == null)
            {
                // First iteration: create the bulk operation
                state = InitializeBulkOp(context, job);
                if (state == null)
                {
                    Finish(context, job.Id, "Bulk detection finished: no rule configured.");
                    return;
                }
                ContinueWithState(context, job.Id, iteration + 1, state);
                return;
            }

            // Dispatch order: the enumerating parent first, then branch children (Enumerating
            // false, IsBranch true), then leaf or single-partition detection.
            if (state.Enumerating)
            {
                StreamPartitionStep(context, job, state, iteration);
                return;
            }

            if (state.IsBranch)
            {
                BranchStep(context, job, state, iteration);
                return;
            }

            // Leaf or single-partition path: detect as many 50-id batches as the time budget
            // allows.
            DetectWithinBudget(context, state);

            // Ids still left: save the shortened list and hand over to the next iteration.
            if (state.Remaining.Count > 0)
            {
                ContinueWithState(context, job.Id, iteration + 1, state);
                return;
            }

            // Failed batches are reported by count, with only the most recent error message kept.
            string errNote = state.Errors > 0
                ? $" Skipped {state.Errors} record(s) after errors (last: {state.LastError})."
                : "";

            // Finish deactivates this job before coordination, so a sibling leaf running its own
            // check at the same time no longer sees this one as active.
            Finish(context, job.Id, $"Bulk detection finished (in-CRM) [endDepth={context.ExecutionContext.Depth}]. Processed {state.Processed} record(s), found {state.DupeCount} duplicate(s).{errNote}");
            // Partition children share one result and must coordinate completion; a run that was
            // never split completes it directly.
            if (state.IsPartitionChild)
                TryCoordinateMerge(context, job.Id, state);
            else
                Finalize(context, state);
        }

        /// <summary>
        /// Runs one time budget of work for a cow_backgroundoperation that is driven
        /// by an external caller instead of the update trigger. Returns true to keep
        /// going (the caller ticks again), false when done / stopped.
        /// </summary>
        public bool RunBudget(PluginContext ctx, cow_backgroundoperation op)
        {
            // Missing or unreadable state starts a new bulk operation, exactly as in Execute.
            DetectState state = string.IsNullOrWhiteSpace(op.cow_SavedState) ? null : SafeDeserialize(op.cow_SavedState);
            if (state == null)
            {
                state = InitializeBulkOp(ctx, op);
                if (state == null)
                {
                    Finish(ctx, op.Id, "Bulk detection finished: no rule configured.");
                    return false;
                }
                // The first tick only creates the bulk operation; enumeration begins on the next
                // tick.
                PersistProgress(ctx, op.Id, state,
                    $"Detecting duplicates: starting (background, streamed)... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return true; // re-tick on the next call
            }
            // Enumerating parents and branch children return their own re-tick decision.
            if (state.Enumerating) return StreamPartitionBudget(ctx, op, state);
            if (state.IsBranch) return BranchBudget(ctx, op, state);

            DetectWithinBudget(ctx, state);

            // Ids remain after the budget: save state and ask for another tick.
            if (state.Remaining.Count > 0)
            {
                // Persist resumable state + a progress log (visible status), then the
                // caller re-ticks.
                PersistProgress(ctx, op.Id, state,
                    $"Detecting duplicates: processed {state.Processed} / {state.Total} record(s), found {state.DupeCount} duplicate(s) so far... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return true;
            }

            string errNote = state.Errors > 0
                ? $" Skipped {state.Errors} record(s) after errors (last: {state.LastError})."
                : "";

            // Finish runs before coordination for the same reason as in Execute.
            Finish(ctx, op.Id, $"Bulk detection finished (background, streamed). Processed {state.Processed} record(s), found {state.DupeCount} duplicate(s).{errNote}");
            if (state.IsPartitionChild)
                TryCoordinateMerge(ctx, op.Id, state);
            else
                Finalize(ctx, state);
            return false;
        }

        // Streaming partition tick (RunBudget path): enumerate+branch or leaf-run within
        // the time budget. Returns true = re-tick, false = done/flushed.
        bool StreamPartitionBudget(PluginContext ctx, cow_backgroundoperation op, DetectState state)
        {
            var stopwatch = Stopwatch.StartNew();
            int created = 0;
            // The limits are checked before each page fetch, so one slow page can run past the
            // 60-second EnumBudget.
            while (!state.EnumFinished && stopwatch.Elapsed < EnumBudget && created < MaxChildrenPerCycle)
            {
                var chunk = EnumerateNextChunk(ctx, state.EntitySchema, state.BulkOperationId, state.EnumPage, state.EnumCookie);
                state.Remaining.AddRange(chunk.Ids);
                state.EnumPage = chunk.NextPage;
                state.EnumCookie = chunk.NextCookie;
                if (chunk.Done) state.EnumFinished = true;

                // Size is decided once: more than one page, or more than PartitionThreshold ids,
                // makes the run large.
                if (!state.DecidedLarge)
                {
                    if (!chunk.Done || state.Remaining.Count > PartitionThreshold)
                        state.DecidedLarge = true;
                }
                // Full 4000-id branches are cut off while paging, so the buffered id list stays
                // bounded.
                if (state.DecidedLarge)
                    while (state.Remaining.Count >= BranchSize && created < MaxChildrenPerCycle) { CreateChild(ctx, op, state, BranchSize, true); created++; }

                if (chunk.Done) break;
            }

            // Paging not finished: save the page number, cookie and buffered ids, then re-tick.
            if (!state.EnumFinished)
            {
                PersistProgress(ctx, op.Id, state,
                    $"Detecting duplicates: enumerated {state.Total + state.Remaining.Count} record(s), created {state.ChildrenCreated} partition(s) so far... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return true;
            }
            // A small run becomes a single partition and detects in place; Total was still 0 here
            // because children are only created once DecidedLarge is set.
            if (!state.DecidedLarge)
            {
                state.Enumerating = false;
                state.Total = state.Remaining.Count;
                PersistProgress(ctx, op.Id, state,
                    $"Detecting duplicates: {state.Total} record(s) (single partition), starting... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return true;
            }

            // Remainder flush: the last branch may be short, e.g. 900 buffered ids give one branch
            // of 900.
            while (state.Remaining.Count > 0 && created < MaxChildrenPerCycle)
            { CreateChild(ctx, op, state, Math.Min(BranchSize, state.Remaining.Count), true); created++; }
            if (state.Remaining.Count > 0)
            {
                PersistProgress(ctx, op.Id, state,
                    $"Detecting duplicates: created {state.ChildrenCreated} branch(es), flushing remainder... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return true;
            }
            // Enumeration done and every record handed to a branch.
            DetectionRunCompletion.StoreScannedCount(ctx.OrganizationServiceAsSystem, state.BulkOperationId, state.Total);
            // The parent ends here; completing the run is left to the leaf partitions through
            // TryCoordinateMerge.
            Finish(ctx, op.Id, $"Bulk detection split into {state.ChildrenCreated} branch(es) of up to {BranchSize} record(s) (background, streamed); each branch sub-partitions into leaf detectors processed concurrently against the same detection result.");
            return false;
        }

        // Branch tick (RunBudget path): flush this branch to leaf partitions. false = done.
        bool BranchBudget(PluginContext ctx, cow_backgroundoperation op, DetectState state)
        {
            int created = 0;
            while (state.Remaining.Count > 0 && created < MaxChildrenPerCycle)
            { CreateChild(ctx, op, state, Math.Min(TargetPartitionSize, state.Remaining.Count), false); created++; }
            if (state.Remaining.Count > 0)
            {
                PersistProgress(ctx, op.Id, state,
                    $"Branch: created {state.ChildrenCreated} leaf partition(s), more to flush... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return true;
            }
            Finish(ctx, op.Id, $"Branch split into {state.ChildrenCreated} leaf partition(s) of up to {TargetPartitionSize} record(s) (background).");
            return false;
        }

        /// <summary>
        /// Pops batches from the front of Remaining. The first batch always runs, so every call
        /// makes progress; later batches stop once 75 s have passed, or when elapsed time plus
        /// twice the last batch time would exceed 100 s (e.g. 70 s + 2 × 16 s = 102 s stops).
        /// </summary>
        void DetectWithinBudget(PluginContext ctx, DetectState state)
        {
            var stopwatch = Stopwatch.StartNew();
            // Every FindDupes call in this budget gets the same system service, whatever user id
            // it asks the factory for.
            var serviceFactory = new CachedServiceFactory(ctx.OrganizationServiceAsSystem);
            var userId = ctx.ExecutionContext.InitiatingUserId;
            double lastBatchMs = 0;
            bool progressed = false;
            while (state.Remaining.Count > 0)
            {
                if (progressed)
                {
                    if (stopwatch.Elapsed >= TimeBudget)
                        break;
                    // Don't start a batch that would run into the hard cycle cutoff (~2 batch-times headroom).
                    if (stopwatch.Elapsed.TotalMilliseconds + lastBatchMs * 2 > HardCycleCutoff.TotalMilliseconds)
                        break;
                }
                // Ids leave Remaining before the call, so a failing batch is not retried later.
                var batchWatch = Stopwatch.StartNew();
                var batch = PopBatch(state.Remaining, BatchSize);
                try
                {
                    var tally = FindDupesForBatch(ctx, serviceFactory, userId, state, batch);
                    state.DupeCount += tally.DuplicateRows;
                    state.ResultRows += tally.ResultRows;
                }
                catch (Exception ex)
                {
                    // The whole failed batch is counted as errored and, below, as processed.
                    state.Errors += batch.Count;
                    state.LastError = ex.Message;
                    // Continue with next batch instead of aborting
                }
                state.Processed += batch.Count;
                lastBatchMs = batchWatch.Elapsed.TotalMilliseconds;
                progressed = true;
            }
        }

        /// <summary>
        /// Overwrites both the saved state and the visible log, and leaves the continue token as it
        /// was.
        /// </summary>
        void PersistProgress(PluginContext ctx, Guid id, DetectState state, string log)
        {
            ctx.OrganizationServiceAsSystem.Update(new cow_backgroundoperation
            {
                Id = id,
                cow_SavedState = JsonConvert.SerializeObject(state),
                cow_Log = log
            });
        }

        DetectState Initialize(PluginContext ctx, cow_backgroundoperation op)
        {
            Guid ruleId = op.cow_DuplicateDetectionRuleId?.Id ?? Guid.Empty;
            if (ruleId == Guid.Empty)
                return null;

            var createReq = new CreateBulkOperationRequest
            {
                RuleId = ruleId,
                ClientDateAndTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                RecordsIdFilter = op.cow_RecordIdsFilter,
                FilteringViewId = op.cow_FilteringViewId,
                ScopeUserId = JobQueue.ScopeUserId(op)
            };
            var createOp = new cow_duplicatedetectionoperation
            {
                cow_Request = JsonConvert.SerializeObject(createReq)
            };
            new CreateBulkOperationOperation().CreateBulkOperation(ctx, createOp);
            var resp = JsonConvert.DeserializeObject<CreateBulkOperationResponse>(createOp.cow_Response);

            // Store the bulk-op id on the tracking entity for the UI
            ctx.OrganizationServiceAsSystem.Update(new cow_backgroundoperation
            {
                Id = op.Id,
                cow_BulkOperationId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, resp.BulkOperationId)
            });

            var allIds = GetAllRecordIds(ctx, resp.SourceEntity, resp.BulkOperationId);

            var state = new DetectState
            {
                RuleId = ruleId,
                EntitySchema = resp.SourceEntity,
                BulkOperationId = resp.BulkOperationId,
                Remaining = allIds,
                Processed = 0,
                DupeCount = 0,
                Total = allIds.Count
            };
            return state;
        }

        List<Guid> GetAllRecordIds(PluginContext ctx, string entitySchema, Guid bulkOperationId)
        {
            var ids = new List<Guid>();
            int? continueFromPage = null;
            string continueFromCookie = null;
            bool more = false;
            do
            {
                var req = new GetAllRecordsRequest
                {
                    EntitySchemaName = entitySchema,
                    BulkOperationId = bulkOperationId,
                    ContinueFromPageNumber = continueFromPage,
                    ContinueFromPagingCookie = continueFromCookie
                };
                var op = new cow_duplicatedetectionoperation
                {
                    cow_operation = "get_all_records",
                    cow_Request = JsonConvert.SerializeObject(req)
                };
                new GetAllRecordsOperation().GetAllRecords(ctx, op);

                more = false;
                if (string.IsNullOrEmpty(op.cow_Response))
                    break;
                foreach (var noteId in op.cow_Response.Split(new string[] { "###" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var note = ctx.OrganizationServiceAsSystem.Retrieve(Annotation.EntityLogicalName, Guid.Parse(noteId), new ColumnSet("subject", "documentbody", "notetext")).ToEntity<Annotation>();
                    if (note.Subject == "Records")
                    {
                        var json = Encoding.UTF8.GetString(Convert.FromBase64String(note.DocumentBody));
                        ids.AddRange(JsonConvert.DeserializeObject<Guid[]>(json));
                    }
                    else if (note.Subject != null && note.Subject.StartsWith("CONTINUE_FROM_PAGE="))
                    {
                        more = true;
                        continueFromPage = int.Parse(note.Subject.Replace("CONTINUE_FROM_PAGE=", ""));
                        continueFromCookie = note.NoteText;
                    }
                }
            } while (more);

            return ids;
        }

        /// <summary>Returns the row-level tally: rows with duplicates, and result rows written.</summary>
        Tally FindDupesForBatch(PluginContext ctx, IOrganizationServiceFactory factory, Guid userId, DetectState state, List<Guid> batch)
        {
            string ids = string.Join(BaseOperation.SplitCharacter2, batch.Select(id => id.ToString()));
            string data = string.Join(BaseOperation.SplitCharacter, new string[]
            {
                state.EntitySchema, ids, state.RuleId.ToString(), state.BulkOperationId.ToString()
            });
            var op = new cow_duplicatedetectionoperation
            {
                cow_operation = "find_dupes_for_records_and_rule",
                cow_Request = data
            };
            new FindDupesForRecordAndRuleOperation().FindDupesForRecordAndRule(ctx, op, factory, userId);
            return SumDupeCounts(op.cow_Response);
        }

        /// <summary>
        /// Row-level tally from a FindDupes response: the duplicate count of each row
        /// (third field) is summed, and every row whose fourth field is a non-empty
        /// Guid counts as a result row written.
        /// </summary>
        Tally SumDupeCounts(string responseText)
        {
            var tally = new Tally();
            if (string.IsNullOrEmpty(responseText))
                return tally;
            foreach (var field in responseText.Split(new string[] { BaseOperation.SplitCharacter }, StringSplitOptions.None))
            {
                // Empty pieces, such as those left by a trailing separator, are skipped.
                if (string.IsNullOrEmpty(field)) continue;
                var parts = field.Split(new string[] { BaseOperation.SplitCharacter2 }, StringSplitOptions.None);
                if (parts.Length >= 3 && int.TryParse(parts[2], out var dupes))
                    tally.DuplicateRows += dupes;
                if (parts.Length >= 4 && Guid.TryParse(parts[3], out var resultId) && resultId != Guid.Empty)
                    tally.ResultRows++;
            }
            return tally;
        }

        /// <summary>
        /// Completes a run that was never split, using the counts held in its own state, then tries
        /// to create the auto-merge job.
        /// </summary>
        void Finalize(PluginContext ctx, DetectState state)
        {
            if (state.IsPartitionChild)
                return;

            DetectionRunCompletion.Complete(ctx.OrganizationServiceAsSystem, state.BulkOperationId);
            DetectionRunCompletion.StoreCounts(ctx.OrganizationServiceAsSystem,
                state.BulkOperationId, state.Processed, state.ResultRows, state.DupeCount);

            // If the rule has auto-merge on, spawn an auto-merge cow_backgroundoperation for this bulk op.
            CreateAutoMergeJob(ctx, state.RuleId, state.BulkOperationId);
        }

        /// <summary>
        /// Reads the rule's auto-merge settings. Returns Guid.Empty, creating nothing, when the
        /// rule cannot be read or the settings are blank; otherwise returns the id of a new queued
        /// BulkMerge job owned by the detection run's owner.
        /// </summary>
        Guid CreateAutoMergeJob(PluginContext ctx, Guid ruleId, Guid bulkOperationId)
        {
            string parameterJson = null;
            try
            {
                var rule = ctx.OrganizationServiceAsSystem.Retrieve(cow_duplicatedetectionrule.EntityLogicalName, ruleId,
                    new ColumnSet(cow_duplicatedetectionrule.Fields.cow_AutoMergeBackgroundSettings)).ToEntity<cow_duplicatedetectionrule>();
                parameterJson = rule.cow_AutoMergeBackgroundSettings;
            }
            catch { /* rule retrieval failed — skip auto-merge */ }

            if (string.IsNullOrWhiteSpace(parameterJson))
                return Guid.Empty;

            // Plain text replacement fills the bulk operation id only into the exact spelling with
            // one space after the colon and an empty string value.
            parameterJson = parameterJson.Replace("\"BulkOperationId\": \"\"",
                $"\"BulkOperationId\": \"{bulkOperationId}\"");

            return JobOwnership.CreateOwnedBy(ctx.OrganizationServiceAsSystem, new cow_backgroundoperation
            {
                cow_name = "Auto bulk merge " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                cow_Type = new OptionSetValue((int)cow_backgroundoperation_Type.BulkMerge),
                statuscode = new OptionSetValue((int)cow_backgroundoperation_statuscode.Queued),
                cow_BulkOperationId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, bulkOperationId),
                cow_Repeated = false,
                cow_Parameters = parameterJson,
                // ~1 min delay so the detection results are settled before the merge reads them.
                cow_ScheduledOn = DateTime.UtcNow.AddMinutes(1)
            }, JobOwnership.DetectionRunOwner(ctx.OrganizationServiceAsSystem, bulkOperationId));
        }

        /// <summary>
        /// Partition children cooperate instead of each spawning their own auto-merge job:
        /// the child that finds no other active detection sibling for the bulk operation
        /// completes the run, stores the counts from the result rows and creates the
        /// single merge job. If a merge job already exists nothing is created; if two
        /// were created concurrently, the one that is not the oldest deletes its own.
        /// Failing to coordinate never affects the detection outcome.
        /// </summary>
        void TryCoordinateMerge(PluginContext ctx, Guid selfId, DetectState state)
        {
            // Any exception in the steps below is swallowed, so the detection result written by
            // this job stands.
            try
            {
                // Any sibling still active => we're not last.
                var siblingQuery = new QueryExpression(cow_backgroundoperation.EntityLogicalName)
                {
                    TopCount = 1,
                    ColumnSet = new ColumnSet(false)
                };
                // The sibling test matches every active BulkDetection job on this bulk operation,
                // including branches and the parent, so no leaf completes the run while those are
                // still active.
                siblingQuery.Criteria.AddCondition(cow_backgroundoperation.Fields.cow_Type, ConditionOperator.Equal, (int)cow_backgroundoperation_Type.BulkDetection);
                siblingQuery.Criteria.AddCondition(cow_backgroundoperation.Fields.statecode, ConditionOperator.Equal, (int)cow_backgroundoperationState.Active);
                siblingQuery.Criteria.AddCondition(cow_backgroundoperation.Fields.cow_BulkOperationId, ConditionOperator.Equal, state.BulkOperationId);
                siblingQuery.Criteria.AddCondition(cow_backgroundoperation.Fields.cow_backgroundoperationId, ConditionOperator.NotEqual, selfId);
                if (ctx.OrganizationServiceAsSystem.RetrieveMultiple(siblingQuery).Entities.Count > 0)
                    return;

                // Last done: complete the run and count from the result rows.
                DetectionRunCompletion.Complete(ctx.OrganizationServiceAsSystem, state.BulkOperationId);
                // Counts come from stored result rows because each leaf only knows its own totals.
                DetectionRunCompletion.StoreCountsFromRows(ctx.OrganizationServiceAsSystem, state.BulkOperationId);

                // Dedupe: if any merge batch for this run exists, bail.
                var mergeQuery = new QueryExpression(cow_backgroundoperation.EntityLogicalName)
                {
                    TopCount = 1,
                    ColumnSet = new ColumnSet(false)
                };
                mergeQuery.Criteria.AddCondition(cow_backgroundoperation.Fields.cow_Type, ConditionOperator.Equal, (int)cow_backgroundoperation_Type.BulkMerge);
                mergeQuery.Criteria.AddCondition(cow_backgroundoperation.Fields.cow_BulkOperationId, ConditionOperator.Equal, state.BulkOperationId);
                if (ctx.OrganizationServiceAsSystem.RetrieveMultiple(mergeQuery).Entities.Count > 0)
                    return;

                // Empty settings mean no merge job, so there is nothing to deduplicate.
                var mergeJobId = CreateAutoMergeJob(ctx, state.RuleId, state.BulkOperationId);
                if (mergeJobId == Guid.Empty)
                    return;
                // Concurrent creation tiebreaker: the oldest merge job wins; a newer one deletes itself.
                var mergeSiblings = new QueryExpression(cow_backgroundoperation.EntityLogicalName)
                {
                    TopCount = 10,
                    ColumnSet = new ColumnSet("createdon")
                };
                mergeSiblings.Criteria.AddCondition(cow_backgroundoperation.Fields.cow_Type, ConditionOperator.Equal, (int)cow_backgroundoperation_Type.BulkMerge);
                mergeSiblings.Criteria.AddCondition(cow_backgroundoperation.Fields.cow_BulkOperationId, ConditionOperator.Equal, state.BulkOperationId);
                mergeSiblings.AddOrder("createdon", OrderType.Ascending);
                mergeSiblings.AddOrder(cow_backgroundoperation.Fields.cow_backgroundoperationId, OrderType.Ascending);
                var siblings = ctx.OrganizationServiceAsSystem.RetrieveMultiple(mergeSiblings);
                // Ordering by createdon and then by id gives every racing creator the same winner;
                // only the first row matters, and a loser deletes its own job.
                if (siblings.Entities.Count > 1 && siblings.Entities[0].Id != mergeJobId)
                    ctx.OrganizationServiceAsSystem.Delete(cow_backgroundoperation.EntityLogicalName, mergeJobId);
            }
            catch { /* coordination must never affect detection outcome */ }
        }

        /// <summary>
        /// Requires a rule reference. It creates the bulk operation through
        /// CreateBulkOperationOperation with a JSON request, reads back the bulk operation id and
        /// source entity, records the bulk operation on the job, and returns a state ready for
        /// streamed enumeration.
        /// </summary>
        DetectState InitializeBulkOp(PluginContext ctx, cow_backgroundoperation op)
        {
            Guid ruleId = op.cow_DuplicateDetectionRuleId?.Id ?? Guid.Empty;
            if (ruleId == Guid.Empty)
                return null;

            var createReq = new CreateBulkOperationRequest
            {
                RuleId = ruleId,
                ClientDateAndTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                RecordsIdFilter = op.cow_RecordIdsFilter,
                FilteringViewId = op.cow_FilteringViewId,
                ScopeUserId = JobQueue.ScopeUserId(op)
            };
            var createOp = new cow_duplicatedetectionoperation
            {
                cow_Request = JsonConvert.SerializeObject(createReq)
            };
            new CreateBulkOperationOperation().CreateBulkOperation(ctx, createOp);
            var resp = JsonConvert.DeserializeObject<CreateBulkOperationResponse>(createOp.cow_Response);

            // The bulk operation reference is saved at once, before any paging.
            ctx.OrganizationServiceAsSystem.Update(new cow_backgroundoperation
            {
                Id = op.Id,
                cow_BulkOperationId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, resp.BulkOperationId)
            });

            // No upfront full-ID enumeration.
            // Start in Enumerating mode; the loop streams pages while forming partitions.
            return new DetectState
            {
                RuleId = ruleId,
                EntitySchema = resp.SourceEntity,
                BulkOperationId = resp.BulkOperationId,
                Remaining = new List<Guid>(),
                Enumerating = true,
                EnumPage = 0,
                EnumCookie = null,
                ChildrenCreated = 0,
                DecidedLarge = false,
                Total = 0
            };
        }

        /// <summary>
        /// Done defaults to true, so a response without a continue note ends enumeration.
        /// </summary>
        class EnumChunk
        {
            public List<Guid> Ids = new List<Guid>();
            public int NextPage;
            public string NextCookie;
            public bool Done = true;
        }

        /// <summary>
        /// Fetch one page of record Ids through the get_all_records operation and
        /// delete its result notes once they are read.
        /// </summary>
        EnumChunk EnumerateNextChunk(PluginContext ctx, string entitySchema, Guid bulkOperationId, int page, string cookie)
        {
            var req = new GetAllRecordsRequest
            {
                EntitySchemaName = entitySchema,
                BulkOperationId = bulkOperationId,
                ContinueFromPageNumber = page <= 0 ? (int?)null : page,
                ContinueFromPagingCookie = cookie
            };
            var op = new cow_duplicatedetectionoperation
            {
                cow_operation = "get_all_records",
                cow_Request = JsonConvert.SerializeObject(req)
            };
            new GetAllRecordsOperation().GetAllRecords(ctx, op);

            // An empty response returns no ids, leaves page and cookie unchanged and ends
            // enumeration.
            var chunk = new EnumChunk { NextPage = page, NextCookie = cookie, Done = true };
            if (string.IsNullOrEmpty(op.cow_Response))
                return chunk;

            var noteIds = new List<Guid>();
            foreach (var noteIdText in op.cow_Response.Split(new string[] { "###" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var noteId = Guid.Parse(noteIdText);
                var note = ctx.OrganizationServiceAsSystem.Retrieve(Annotation.EntityLogicalName, noteId, new ColumnSet("subject", "documentbody", "notetext")).ToEntity<Annotation>();
                if (note.Subject == "Records")
                {
                    var json = Encoding.UTF8.GetString(Convert.FromBase64String(note.DocumentBody));
                    chunk.Ids.AddRange(JsonConvert.DeserializeObject<Guid[]>(json));
                }
                else if (note.Subject != null && note.Subject.StartsWith("CONTINUE_FROM_PAGE="))
                {
                    chunk.Done = false;
                    chunk.NextPage = int.Parse(note.Subject.Replace("CONTINUE_FROM_PAGE=", ""));
                    chunk.NextCookie = note.NoteText;
                }
                // Every note read is queued for deletion, recognized or not.
                noteIds.Add(noteId);
            }

            // The notes only carry this page's ids; drop them once read.
            DetectionRunCompletion.DeleteNotes(ctx.OrganizationServiceAsSystem, noteIds);
            return chunk;
        }

        /// <summary>
        /// Enumerating parent for the Execute path. It pages ids within EnumBudget and creates up
        /// to 50 children per step. For example, a first page that has a continuation marks the run
        /// large, and 5000 buffered ids yield one 4000-id branch with 1000 left buffered.
        /// </summary>
        void StreamPartitionStep(PluginContext ctx, cow_backgroundoperation op, DetectState state, int iteration)
        {
            var stopwatch = Stopwatch.StartNew();
            int created = 0;
            while (!state.EnumFinished && stopwatch.Elapsed < EnumBudget && created < MaxChildrenPerCycle)
            {
                var chunk = EnumerateNextChunk(ctx, state.EntitySchema, state.BulkOperationId, state.EnumPage, state.EnumCookie);
                state.Remaining.AddRange(chunk.Ids);
                state.EnumPage = chunk.NextPage;
                state.EnumCookie = chunk.NextCookie;
                if (chunk.Done) state.EnumFinished = true;

                if (!state.DecidedLarge)
                {
                    // More than one page, or more records than one leaf handles: split.
                    if (!chunk.Done || state.Remaining.Count > PartitionThreshold)
                        state.DecidedLarge = true;
                }
                if (state.DecidedLarge)
                {
                    // created <= MaxChildrenPerCycle keeps one call from creating too many children.
                    while (state.Remaining.Count >= BranchSize && created < MaxChildrenPerCycle) { CreateChild(ctx, op, state, BranchSize, true); created++; }
                }

                if (chunk.Done) break;
            }

            // Paging not finished: save the cookie and buffered ids, then chain the next step.
            if (!state.EnumFinished)
            {
                ContinueWithState(ctx, op.Id, iteration + 1, state,
                    $"Detecting duplicates: enumerated {state.Total + state.Remaining.Count} record(s), created {state.ChildrenCreated} partition(s) so far... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return;
            }
            // A single page of at most 800 ids stays one partition: Enumerating is cleared so the
            // next step detects in place with Total set to the buffer size.
            if (!state.DecidedLarge)
            {
                state.Enumerating = false;
                state.Total = state.Remaining.Count;
                ContinueWithState(ctx, op.Id, iteration + 1, state,
                    $"Detecting duplicates: {state.Total} record(s) (single partition), starting... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return;
            }

            while (state.Remaining.Count > 0 && created < MaxChildrenPerCycle)
            { CreateChild(ctx, op, state, Math.Min(BranchSize, state.Remaining.Count), true); created++; }
            if (state.Remaining.Count > 0)
            {
                ContinueWithState(ctx, op.Id, iteration + 1, state,
                    $"Detecting duplicates: created {state.ChildrenCreated} branch(es), flushing remainder... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return;
            }
            // Total here is the sum of ids handed to all branches.
            DetectionRunCompletion.StoreScannedCount(ctx.OrganizationServiceAsSystem, state.BulkOperationId, state.Total);
            Finish(ctx, op.Id, $"Bulk detection split into {state.ChildrenCreated} branch(es) of up to {BranchSize} record(s) (streamed) [parentEndDepth={ctx.ExecutionContext.Depth}]; each branch sub-partitions into leaf detectors that run concurrently against the same detection result.");
        }

        /// <summary>
        /// Execute-path twin of BranchBudget: a branch flushes its ids into leaf partitions of up
        /// to 50, chaining more steps while ids remain.
        /// </summary>
        void BranchStep(PluginContext ctx, cow_backgroundoperation op, DetectState state, int iteration)
        {
            int created = 0;
            while (state.Remaining.Count > 0 && created < MaxChildrenPerCycle)
            { CreateChild(ctx, op, state, Math.Min(TargetPartitionSize, state.Remaining.Count), false); created++; }
            if (state.Remaining.Count > 0)
            {
                ContinueWithState(ctx, op.Id, iteration + 1, state,
                    $"Branch: created {state.ChildrenCreated} leaf partition(s), more to flush... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                return;
            }
            Finish(ctx, op.Id, $"Branch split into {state.ChildrenCreated} leaf partition(s) of up to {TargetPartitionSize} record(s) [branchEndDepth={ctx.ExecutionContext.Depth}].");
        }

        /// <summary>
        /// Moves up to take ids from the front of the parent's Remaining into a new queued
        /// BulkDetection job. It raises the parent's ChildrenCreated and Total, so the parent's
        /// Total counts ids handed out. A branch child gets IsBranch and a leaf gets
        /// IsPartitionChild; neither is Enumerating.
        /// </summary>
        void CreateChild(PluginContext ctx, cow_backgroundoperation parent, DetectState state, int take, bool asBranch)
        {
            take = Math.Min(take, state.Remaining.Count);
            var head = state.Remaining.GetRange(0, take);
            state.Remaining.RemoveRange(0, take);
            state.ChildrenCreated++;
            state.Total += take;

            // Child names number from the running count, e.g. "Bulk detection (branch 3)" when the
            // parent has no name.
            var baseName = string.IsNullOrEmpty(parent.cow_name) ? "Bulk detection" : parent.cow_name;
            var childState = new DetectState
            {
                RuleId = state.RuleId,
                EntitySchema = state.EntitySchema,
                BulkOperationId = state.BulkOperationId,
                Remaining = head,
                Processed = 0,
                DupeCount = 0,
                Total = head.Count,
                IsPartitionChild = !asBranch,
                IsBranch = asBranch
            };

            var child = new cow_backgroundoperation
            {
                cow_name = string.Format("{0} ({1} {2})", baseName, asBranch ? "branch" : "partition", state.ChildrenCreated),
                cow_Type = new OptionSetValue((int)cow_backgroundoperation_Type.BulkDetection),
                statuscode = new OptionSetValue((int)cow_backgroundoperation_statuscode.Queued),
                cow_DuplicateDetectionRuleId = new EntityReference(cow_duplicatedetectionrule.EntityLogicalName, state.RuleId),
                cow_BulkOperationId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, state.BulkOperationId),
                cow_SavedState = JsonConvert.SerializeObject(childState)
            };
            ctx.OrganizationServiceAsSystem.Create(child);
        }

        int SplitIntoChildren(PluginContext ctx, cow_backgroundoperation parent, DetectState state)
        {
            int count = 0;
            while (state.Remaining.Count > 0)
            {
                CreateChild(ctx, parent, state, TargetPartitionSize, false);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Any retrieval failure yields null, and Execute then exits without a trace.
        /// </summary>
        cow_backgroundoperation LoadJob(PluginContext ctx, Guid id)
        {
            try
            {
                return ctx.OrganizationServiceAsSystem.Retrieve(
                    cow_backgroundoperation.EntityLogicalName,
                    id,
                    new ColumnSet(
                        cow_backgroundoperation.Fields.cow_Type,
                        cow_backgroundoperation.Fields.statuscode,
                        ContinueTokenField,
                        cow_backgroundoperation.Fields.cow_SavedState,
                        cow_backgroundoperation.Fields.cow_name,
                        cow_backgroundoperation.Fields.cow_DuplicateDetectionRuleId,
                        cow_backgroundoperation.Fields.cow_RecordIdsFilter,
                        cow_backgroundoperation.Fields.cow_FilteringViewId,
                        cow_backgroundoperation.Fields.CreatedBy,
                        cow_backgroundoperation.Fields.OwnerId)).ToEntity<cow_backgroundoperation>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes from the front in place; 120 ids with size 50 come out as batches of 50, 50 and
        /// 20.
        /// </summary>
        static List<Guid> PopBatch(List<Guid> remaining, int size)
        {
            int take = Math.Min(size, remaining.Count);
            var head = remaining.GetRange(0, take);
            remaining.RemoveRange(0, take);
            return head;
        }

        /// <summary>
        /// Missing or non-numeric digits after the prefix count as iteration 0.
        /// </summary>
        static int ParseIteration(string token)
        {
            if (!int.TryParse(token.Substring(ContinueTokenPrefix.Length), out var n))
                return 0;
            return n;
        }

        /// <summary>
        /// Unreadable JSON yields null, which callers treat as having no saved state.
        /// </summary>
        static DetectState SafeDeserialize(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<DetectState>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// State, log and the next token go out in one update, so the next step never sees a token
        /// without its matching state.
        /// </summary>
        void ContinueWithState(PluginContext ctx, Guid id, int nextIteration, DetectState state, string log = null)
        {
            var update = new cow_backgroundoperation
            {
                Id = id,
                cow_SavedState = JsonConvert.SerializeObject(state),
                cow_Log = log ?? $"Detecting duplicates: processed {state.Processed} / {state.Total} record(s), found {state.DupeCount} duplicate(s) so far... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)"
            };
            update[ContinueTokenField] = ContinueTokenPrefix + nextIteration;
            ctx.OrganizationServiceAsSystem.Update(update);
        }

        /// <summary>
        /// The log is written before SetState deactivates the job; a failed read of the old log
        /// just starts the log over from this message.
        /// </summary>
        void Finish(PluginContext ctx, Guid id, string message)
        {
            // Prepend so the log is always newest-first.
            var stale = "";
            try
            {
                stale = ctx.OrganizationServiceAsSystem.Retrieve(
                    cow_backgroundoperation.EntityLogicalName, id,
                    new ColumnSet(cow_backgroundoperation.Fields.cow_Log))
                        .GetAttributeValue<string>(cow_backgroundoperation.Fields.cow_Log) ?? "";
            } catch { }
            ctx.OrganizationServiceAsSystem.Update(new cow_backgroundoperation
            {
                Id = id,
                cow_Log = message + "\r\n" + stale
            });
            ctx.OrganizationServiceAsSystem.Execute(new SetStateRequest
            {
                EntityMoniker = new EntityReference(cow_backgroundoperation.EntityLogicalName, id),
                State = new OptionSetValue((int)cow_backgroundoperationState.Inactive),
                Status = new OptionSetValue((int)cow_backgroundoperation_statuscode.SucceededSuccessfullyCompleted)
            });
        }

        /// <summary>
        /// Soft limit: after it, no new detection batch starts.
        /// </summary>
        static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(75);
        /// <summary>
        /// Hard limit used with twice the last batch time to avoid starting a batch that would
        /// overrun.
        /// </summary>
        static readonly TimeSpan HardCycleCutoff = TimeSpan.FromSeconds(100);
        /// <summary>
        /// Ids per FindDupes call.
        /// </summary>
        const int BatchSize = 50;
        const int MaxRecordsInState = 24000;
        const int PartitionThreshold = 800;        // up to this many records run as one single partition
        /// <summary>
        /// Equal to BatchSize, so each leaf partition finishes in a single detection batch.
        /// </summary>
        const int TargetPartitionSize = 50;        // records per leaf partition created by a branch
        /// <summary>
        /// Time allowed for paging in one enumeration step.
        /// </summary>
        static readonly TimeSpan EnumBudget = TimeSpan.FromSeconds(60);
        const int MaxChildrenPerCycle = 50;        // per-call child cap
        const int BranchSize = 4000;               // per-branch record count

        /// <summary>
        /// Serialized to cow_SavedState between steps. The flags give four roles: an enumerating
        /// parent, a branch (IsBranch), a leaf (IsPartitionChild), and a single unsplit run (none
        /// set).
        /// </summary>
        [DataContract]
        class DetectState
        {
            [DataMember] public Guid RuleId { get; set; }
            [DataMember] public string EntitySchema { get; set; }
            [DataMember] public Guid BulkOperationId { get; set; }
            /// <summary>
            /// Ids not yet detected or handed to a child; always consumed from the front.
            /// </summary>
            [DataMember] public List<Guid> Remaining { get; set; }
            [DataMember] public int Processed { get; set; }
            [DataMember] public int DupeCount { get; set; }
            [DataMember] public int ResultRows { get; set; }
            /// <summary>
            /// For a parent, the ids handed to children, or the run size once it turns
            /// single-partition; for a child, its starting id count.
            /// </summary>
            [DataMember] public int Total { get; set; }
            [DataMember] public int Errors { get; set; }
            [DataMember] public string LastError { get; set; }
            [DataMember] public bool IsPartitionChild { get; set; }
            // Streaming partition-count (no upfront full-ID enumeration)
            [DataMember] public bool Enumerating { get; set; }
            [DataMember] public bool EnumFinished { get; set; }
            /// <summary>
            /// 0 means no page has been fetched yet.
            /// </summary>
            [DataMember] public int EnumPage { get; set; }
            [DataMember] public string EnumCookie { get; set; }
            [DataMember] public int ChildrenCreated { get; set; }
            /// <summary>
            /// Once set it is never cleared, so a run judged large keeps splitting into branches.
            /// </summary>
            [DataMember] public bool DecidedLarge { get; set; }
            [DataMember] public bool IsBranch { get; set; }   // Remaining holds branch ids that the branch op flushes to leaf partitions
        }

        /// <summary>Row-level tally of one batch: duplicate ROWS and result rows actually written.</summary>
        public struct Tally
        {
            public int DuplicateRows;
            public int ResultRows;
        }

        /// <summary>
        /// Returns the SAME IOrganizationService for every CreateOrganizationService call,
        /// so all batches of one budget share a single service instance.
        /// </summary>
        class CachedServiceFactory : IOrganizationServiceFactory
        {
            private readonly IOrganizationService service;
            public CachedServiceFactory(IOrganizationService service)
            {
                this.service = service;
            }
            public IOrganizationService CreateOrganizationService(Guid? userId)
            {
                return service;
            }
        }
    }
}
