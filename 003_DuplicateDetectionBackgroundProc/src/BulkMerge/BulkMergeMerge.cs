using DuplicateDetection.BackgroundProcessor.Helpers;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Moq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DuplicateDetection.BackgroundProcessor.Operations.BulkMerge
{
    public class BulkMergeMerge : BaseOperation<BulkMergeMerge.ArgsContainer>
    {
        /// <summary>
        /// This bounds Number plus calls in the current step, which is roughly all merges across
        /// the run.
        /// </summary>
        private const int MaxServerSideIterations = 1_000_000;
        /// <summary>
        /// This many consecutive calls with neither the group count nor the row count dropping,
        /// while counts are exact, ends the run as stalled.
        /// </summary>
        private const int MaxCallsWithoutProgress = 3;
        /// <summary>
        /// This is the TopCount of the capped checks. Below 1000, a capped result equals the real
        /// count, so such values are still treated as exact.
        /// </summary>
        private const int RemainingCountCap = 1000;
        /// <summary>
        /// This starts true for each instance and turns false once the capped group check is used.
        /// </summary>
        bool countsAreExact = true;
        // Aggregate queries can be rejected by an environment. A run may not keep failing because
        // of that, so once a query has been rejected permanently the process stops asking it and
        // counts another way instead.
        bool groupAggregateUnavailable;
        bool doneAggregateUnavailable;
        bool rowAggregateUnavailable;
        bool rowCountCapped;
        /// <summary>
        /// The bound is 400 pages of 5000 rows, which is 2,000,000 rows. Past that, the paged total
        /// is marked inexact.
        /// </summary>
        const int MaxPagesForExactTotal = 400;
        const int ExactTotalPageSize = 5000;

        /// <summary>
        /// These values are carried from step to step. Number is merges so far, Total is the
        /// remaining count at the start, and TotalRows is the paged count of all the run's rows.
        /// </summary>
        public class ArgsContainer
        {
            public MergeBulkRequest Request { get; set; }
            public int Number { get; set; }
            public int Total { get; set; }
            public bool TotalIsExact { get; set; }
            public int TotalRows { get; set; }
        }

        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        // Server-side merge: each merge is requested by creating a duplicate detection operation record.
        // When off, the plug-in merge code runs in this process instead.
        public static bool ServerSideExecution = true;

        // Merges performed per background step. Each step re-reads the remaining group count, so this is a
        // step-size guard rather than a performance knob.
        public static int MergesPerStep = 20;

        // Parallel server-side merge in this process. Each worker uses its own cloned connection, since
        // the CrmServiceClient is not a safe target for concurrent calls.
        // 1 = the sequential loop (default), >1 = cluster-partitioned parallel merging.
        public static int DegreeOfParallelism = 1;

        protected override void BeforeProcessing()
        {
        }

        protected override void AfterProcessing()
        {
        }

        protected override void InternalProcessing()
        {
            // A row that blocks a merge must not stop the run, so errors are skipped and recorded
            // on the result instead.
            Args.Request.SkipErrors = true;

            // The request can reach this step without the job link; the background operation id
            // stands in for it then.
            Args.Request.MergeJobId = Args.Request.MergeJobId
                                      ?? (BackgroundOperationId != Guid.Empty ? BackgroundOperationId : (Guid?)null);

            if (!ServerSideExecution)
            {
                AddLogAndsWorkingOn($"Merging duplicate {Args.Number}...", "Processing");

                bool moreResults = MergeOneGroupInProcess();

                // The in-process path advances Number by one per step, whether the merge succeeded
                // or was left unchanged.
                SetNextSequential(moreResults, 1);

                return;
            }

            // Parallel merging needs Clone, so any other service type falls back to the sequential
            // loop even when DegreeOfParallelism is above 1.
            if (DegreeOfParallelism > 1 && OrgService is Microsoft.Xrm.Tooling.Connector.CrmServiceClient master)
            {
                ParallelClusterMerge(master);
                // The whole run happens in this one step, then goes to finalize, including when a
                // stop ended the workers early. If ParallelClusterMerge throws, this line is never
                // reached.
                Next = new BulkMergeFinalize().GetParameters(this);
                return;
            }

            // Server-side: MergesPerStep new merges per step. Each step re-counts the resumable set rather
            // than trusting that a merged group disappears - the only reliable detector of a group that
            // never left the set.
            int batch = MergesPerStep < 1 ? 1 : MergesPerStep;
            // The cache is carried forward through this ref string within one step only.
            // Args.Request itself is never updated, so the next step starts without a cache.
            string requestJson = JsonConvert.SerializeObject(Args.Request);
            int groupsRemaining = CountUnmergedGroups(OrgService, Args.Request.BulkOperationId);

            // CountUnmergedGroups may already have set Total from the paging count. In that case
            // this block, including its start message, is skipped.
            if (Args.Total <= 0)
            {
                Args.Total = groupsRemaining;
                Args.TotalIsExact = countsAreExact;
                AddLogAndsWorkingOn(StartMessage(groupsRemaining), groupsRemaining > 0 ? "Processing" : "Done");
            }

            if (groupsRemaining <= 0)
            {
                SetNextSequential(false, 0);
                return;
            }

            int mergedThisStep = 0;
            int stalledCalls = 0;
            bool hasMore = true;
            bool stalled = false;

            // This baseline is refreshed only on calls where the group count did not move.
            int rowsRemaining = CountUnmergedDuplicateRows(OrgService, Args.Request.BulkOperationId);

            for (int i = 0; i < batch; i++)
            {
                // The limit compares Number plus the number of calls made in this step. Number
                // grows by merged groups across steps, so the limit spans the whole run.
                if (Args.Number + i >= MaxServerSideIterations)
                {
                    AddLogAndsWorkingOn($"Bulk merge stopped after reaching the safety limit of {MaxServerSideIterations} merges.",
                                        "Processing");
                    hasMore = false;
                    break;
                }

                // Merges are created as the current user when that service exists, while all
                // counts are read through OrgService.
                MergeOneServerSide(OrgServiceAsCurrentUser ?? OrgService, ref requestJson);

                int remainingAfter = CountUnmergedGroups(OrgService, Args.Request.BulkOperationId);

                // The group count is the progress signal by default; when it does not move, the row
                // count detects progress instead.
                bool mergedOne = remainingAfter < groupsRemaining;

                if (mergedOne)
                {
                    mergedThisStep += groupsRemaining - remainingAfter;
                }
                else
                {
                    int rowsAfter = CountUnmergedDuplicateRows(OrgService, Args.Request.BulkOperationId);
                    mergedOne = rowsAfter < rowsRemaining;
                    rowsRemaining = rowsAfter;
                }

                groupsRemaining = remainingAfter;

                // && binds tighter than ||, so this reads (countsAreExact && !rowCountCapped) ||
                // (both counts under the cap). A capped check that returned 1000 may hide real
                // progress, so such a value never counts as a stall.
                bool remainingIsExact = countsAreExact && !rowCountCapped
                                        || (groupsRemaining < RemainingCountCap
                                            && rowsRemaining < RemainingCountCap);

                // The stall counter only grows while counts are exact. With capped counts the loop
                // always runs the full batch and never ends as stalled.
                stalledCalls = mergedOne || !remainingIsExact ? 0 : stalledCalls + 1;

                if (groupsRemaining <= 0)
                {
                    hasMore = false;
                    break;
                }

                // A stall ends the whole run and hands over to finalize, not just this step.
                if (stalledCalls >= MaxCallsWithoutProgress)
                {
                    // Neither the group count nor the row count moved for several calls - groups that
                    // persistently fail stay resumable. Finish and let per-pair results describe what
                    // is left.
                    hasMore = false;
                    stalled = true;
                    break;
                }
            }

            AddLogAndsWorkingOn(ProgressMessage(mergedThisStep, groupsRemaining, hasMore, stalled),
                                hasMore ? "Processing" : "Done");

            // Number advances by groups merged, not by calls made.
            SetNextSequential(hasMore, mergedThisStep);
        }

        static string Duplicates(int count)
        {
            // "N0" uses the current culture's group separator, so 1234 becomes "1,234" under
            // en-US.
            return count == 1 ? "1 duplicate" : $"{count.ToString("N0")} duplicates";
        }

        string StartMessage(int total)
        {
            if (total <= 0)
            {
                return "Bulk merge started. Nothing to merge - all duplicates are already merged.";
            }

            // When counts are inexact and the total is at the cap, the number is only a lower
            // bound, so it is left out.
            return countsAreExact || total < RemainingCountCap
                       ? $"Bulk merge started. {Duplicates(total)} to merge."
                       : "Bulk merge started.";
        }

        string ProgressMessage(int mergedThisStep, int remaining, bool hasMore, bool stalled)
        {
            // With an exact total, merged equals Total minus remaining. For example, Total 120 and
            // remaining 35 gives "Merged 85 of 120 duplicates."
            string done = Args.Total > 0 && Args.TotalIsExact
                              ? $"Merged {(Args.Total - remaining).ToString("N0")} of {Duplicates(Args.Total)}."
                              : (countsAreExact || mergedThisStep > 0
                                     ? $"Merged {Duplicates(mergedThisStep)}."
                                     : "Still merging.");

            if (stalled)
            {
                return $"{done} {Duplicates(remaining)} could not be merged and were left unchanged - open the bulk operation to review them.";
            }

            // When counts are inexact, this shows the fixed cap text rather than the value passed
            // in.
            string remainingText = countsAreExact
                                       ? remaining.ToString("N0")
                                       : $"more than {RemainingCountCap.ToString("N0")}";

            return hasMore ? $"{done} {remainingText} remaining." : $"{done} None remaining.";
        }

        void SetNextSequential(bool hasMore, int merged)
        {
            if (hasMore)
            {
                // The next step shares the same Request object. Only the counters are copied.
                Next = new BulkMergeMerge
                {
                    Args = new ArgsContainer
                    {
                        Request = Args.Request,
                        Number = Args.Number + merged,
                        Total = Args.Total,
                        TotalIsExact = Args.TotalIsExact,
                        TotalRows = Args.TotalRows,
                    },
                }.GetParameters(this);

                return;
            }

            Next = new BulkMergeFinalize().GetParameters(this);
        }

        /// <summary>
        /// Connected duplicate groups never overlap - a row is either already merged or it belongs to
        /// exactly one still-resumable group - so clusters partition cleanly across parallel workers.
        /// Each worker clones the master <see cref="Microsoft.Xrm.Tooling.Connector.CrmServiceClient"/>
        /// (a CrmServiceClient is not safe for concurrent calls) and merges its own clusters.
        /// </summary>
        void ParallelClusterMerge(Microsoft.Xrm.Tooling.Connector.CrmServiceClient master)
        {
            SourceEntityInfo sourceInfo = SharedMergeHelpers.GetSourceEntityInfoFromBulkOperation(OrgService, Args.Request.BulkOperationId);
            List<Cluster> clusters = BuildClusters(Args.Request.BulkOperationId);
            // This total sums unmerged duplicate rows, not groups.
            int total = clusters.Sum(c => c.UnmergedDuplicateCount);

            if (clusters.Count == 0 || total == 0)
            {
                AddLogAndsWorkingOn("Bulk merge started. Nothing to merge - all duplicates are already merged.", "Done");
                return;
            }

            // There are never more workers than clusters, so no bucket starts empty.
            int workers = Math.Min(DegreeOfParallelism, clusters.Count);
            AddLogAndsWorkingOn($"Bulk merge started. {Duplicates(total)} to merge.", "Processing");

            // Greedy least-loaded assignment of whole clusters to workers, biggest clusters first.
            var buckets = new List<List<Cluster>>();
            var bucketLoads = new long[workers];
            for (int i = 0; i < workers; i++) buckets.Add(new List<Cluster>());

            // Biggest first, each cluster goes to the least-loaded bucket. With sizes 9, 5, 4, 3
            // and two workers, the buckets become [9, 3] = 12 and [5, 4] = 9.
            foreach (var c in clusters.OrderByDescending(c => c.UnmergedDuplicateCount))
            {
                int min = 0;
                // Strict < sends ties to the lowest index.
                for (int i = 1; i < workers; i++)
                    if (bucketLoads[i] < bucketLoads[min]) min = i;
                buckets[min].Add(c);
                bucketLoads[min] += c.UnmergedDuplicateCount;
            }

            // Workers re-issue the same base request once per assigned merge, differing only in the fetch
            // filter that scopes the cached group to their cluster.
            string baseRequestJson = JsonConvert.SerializeObject(Args.Request);

            var stopLock = new object();
            bool stopped = false;
            // A stop, once seen, latches. The lock lets only one worker at a time query
            // StoppedHandler.
            Func<bool> isStopped = () =>
            {
                lock (stopLock)
                {
                    if (!stopped && StoppedHandler != null && StoppedHandler.IsStopped(BackgroundOperationId))
                        stopped = true;
                    return stopped;
                }
            };

            int mergedTotal = 0;
            object countLock = new object();
            var errors = new List<Exception>();

            Parallel.ForEach(buckets,
                new ParallelOptions { MaxDegreeOfParallelism = workers },
                bucket =>
                {
                    Microsoft.Xrm.Tooling.Connector.CrmServiceClient worker = null;
                    try
                    {
                        // Each worker gets its own clone, and it is disposed in finally even when
                        // the bucket fails.
                        worker = master.Clone();
                        if (worker == null || !worker.IsReady)
                            throw new InvalidOperationException("Failed to clone the Dataverse connection for parallel merge.");

                        foreach (var cluster in bucket)
                        {
                            if (isStopped()) break;
                            int merged = MergeClusterScoped(worker, sourceInfo, baseRequestJson, cluster, isStopped);
                            // This adds calls made, not merges confirmed by a count.
                            lock (countLock) mergedTotal += merged;
                        }
                    }
                    catch (Exception e)
                    {
                        // An error ends only this worker's bucket while the others continue. All
                        // errors are rethrown together after the join, which skips the final
                        // message.
                        lock (countLock) errors.Add(e);
                    }
                    finally
                    {
                        worker?.Dispose();
                    }
                });

            // ForEach has returned by now, so errors is read without the lock.
            if (errors.Count > 0)
                throw new AggregateException("Parallel bulk merge failed for one or more clusters.", errors);

            AddLogAndsWorkingOn($"Merged {Duplicates(mergedTotal)}. None remaining.", "Done");
        }

        int MergeClusterScoped(IOrganizationService service,
                               SourceEntityInfo sourceInfo,
                               string baseRequestJson,
                               Cluster cluster,
                               Func<bool> isStopped)
        {
            // Each worker is scoped to its own disjoint cluster.
            // The base request is cloned by deserialising its snapshot, so the only field that differs
            // per cluster is the fetch filter; everything else is the same value the workers were handed.
            var request = JsonConvert.DeserializeObject<MergeBulkRequest>(baseRequestJson);
            request.MergeOrderFetchXmlFilter = BuildInFilterFetchXml(sourceInfo, cluster.RecordIds);
            string requestJson = JsonConvert.SerializeObject(request);

            int merged = 0;

            // One call is made per unmerged row in the cluster. Counts are not re-read between
            // calls.
            for (int i = 0; i < cluster.UnmergedDuplicateCount; i++)
            {
                if (isStopped()) break;
                MergeOneServerSide(service, ref requestJson);
                merged++;
            }

            return merged;
        }

        void MergeOneServerSide(IOrganizationService service, ref string requestJson)
        {
            var operation = new cow_duplicatedetectionoperation
            {
                cow_operation = "merge_bulk",
                cow_Request = requestJson,
            };

            Guid operationId = Guid.Empty;

            // Only Create runs under retry. A failure in the read-back that follows loses the
            // cache, not the merge request.
            new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(
                () => operationId = service.Create(operation));

            // The response carries the cache so the next call reuses it rather than sorting the group
            // again. One extra read round trip per merge.
            try
            {
                Entity created = service.Retrieve("cow_duplicatedetectionoperation", operationId,
                                                  new ColumnSet("cow_response"));
                string responseJson = created.GetAttributeValue<string>("cow_response");

                if (string.IsNullOrEmpty(responseJson))
                    return;

                var response = JsonConvert.DeserializeObject<MergeBulkResponse>(responseJson);

                if (response == null || response.Cache == null)
                    return;

                // The current requestJson is re-read so the per-cluster filter survives. Only
                // Cache is replaced.
                var nextRequest = JsonConvert.DeserializeObject<MergeBulkRequest>(requestJson);
                nextRequest.Cache = response.Cache;
                requestJson = JsonConvert.SerializeObject(nextRequest);
            }
            catch (Exception e)
            {
                // Without a cache the next call sorts the run from scratch; the result stays correct,
                // only the per-step cost changes.
                NLog.LogManager.GetCurrentClassLogger().Warn(e, "Could not read the merge cache back; the next call sorts the run again.");
            }
        }

        static string BuildInFilterFetchXml(SourceEntityInfo sourceInfo, List<Guid> recordIds)
        {
            // Restricts the merge order to the records of one cluster.
            var sb = new System.Text.StringBuilder();
            sb.Append("<fetch><entity name='").Append(sourceInfo.SourceEntity).Append("'><filter type='and'>");
            sb.Append("<condition attribute='").Append(sourceInfo.SourcePrimaryIdAttribute).Append("' operator='in'>");
            foreach (var id in recordIds)
                sb.Append("<value>").Append(id.ToString()).Append("</value>");
            sb.Append("</condition></filter></entity></fetch>");
            return sb.ToString();
        }

        class Cluster
        {
            public List<Guid> RecordIds { get; set; }
            public int UnmergedDuplicateCount { get; set; }
        }

        /// <summary>
        /// Partitions this bulk operation's unmerged duplicate rows into connected components linked
        /// through their shared row (master). Records can appear under any role across different
        /// masters, so union-find over (r.cow_id, c.cow_id) keeps every row in its cluster.
        /// </summary>
        List<Cluster> BuildClusters(Guid bulkOperationId)
        {
            // Each unmerged, unfailed duplicate row links to its result row, aliased r. Both ids
            // are read as cow_id.
            var query = new QueryExpression("cow_duplicatedetectionbulkduplicate")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_id"),
            };

            var unmergedFilter = new FilterExpression(LogicalOperator.Or);
            unmergedFilter.AddCondition("cow_merged", ConditionOperator.Null);
            unmergedFilter.AddCondition("cow_merged", ConditionOperator.Equal, false);
            var notFailedFilter = new FilterExpression(LogicalOperator.Or);
            notFailedFilter.AddCondition("cow_mergefailed", ConditionOperator.Null);
            notFailedFilter.AddCondition("cow_mergefailed", ConditionOperator.Equal, false);

            query.Criteria.FilterOperator = LogicalOperator.And;
            query.Criteria.AddFilter(unmergedFilter);
            query.Criteria.AddFilter(notFailedFilter);

            var linkResult = query.AddLink("cow_duplicatedetectionbulkresult", "cow_duplicatedetectionresultid",
                                           "cow_duplicatedetectionbulkresultid");
            linkResult.EntityAlias = "r";
            linkResult.Columns = new ColumnSet("cow_id");
            linkResult.LinkCriteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal,
                                                 bulkOperationId);

            // Every matching row is loaded into memory before clustering.
            var entities = Common.GetAllWithPaging(query, OrgService)
                                 .ToList();

            var parent = new Dictionary<Guid, Guid>();
            var rowCounts = new Dictionary<Guid, int>();

            foreach (var entity in entities)
            {
                // A row missing either id is skipped and adds nothing to any cluster's count.
                if (!TryGetGuid(entity, "cow_id", out var duplicateRecordId) ||
                    !TryGetAliasedGuid(entity, "r.cow_id", out var resultRecordId))
                {
                    continue;
                }

                // Roots can change after a later union, so the count stored under this root is
                // regrouped by calling Find again when clusters are built.
                Union(parent, duplicateRecordId, resultRecordId);

                Guid root = Find(parent, duplicateRecordId);
                rowCounts.TryGetValue(root, out int c);
                rowCounts[root] = c + 1;
            }

            var groups = new Dictionary<Guid, HashSet<Guid>>();
            // Keys are copied first because Find writes parent entries through path halving, and
            // changing a Dictionary through its indexer while enumerating its Keys throws.
            foreach (var rowId in parent.Keys.ToList())
            {
                Guid root = Find(parent, rowId);
                if (!groups.TryGetValue(root, out var members))
                {
                    members = new HashSet<Guid>();
                    groups[root] = members;
                }

                members.Add(rowId);
            }

            var clusters = new List<Cluster>();

            foreach (var group in groups)
            {
                // Each group scans every counted root, so this costs groups times counted roots.
                int rows = 0;
                foreach (var kv in rowCounts)
                {
                    if (Find(parent, kv.Key) == group.Key)
                        rows += kv.Value;
                }

                if (rows <= 0)
                    continue;

                clusters.Add(new Cluster
                {
                    RecordIds = group.Value.ToList(),
                    UnmergedDuplicateCount = rows,
                });
            }

            return clusters;
        }

        static bool TryGetGuid(Entity entity, string attribute, out Guid value)
        {
            value = Guid.Empty;

            if (!entity.Contains(attribute) || entity[attribute] == null)
                return false;

            // Any value whose string form parses as a Guid is accepted.
            return Guid.TryParse(entity[attribute].ToString(), out value);
        }

        static bool TryGetAliasedGuid(Entity entity, string aliasedAttribute, out Guid value)
        {
            value = Guid.Empty;

            if (!entity.Contains(aliasedAttribute) || !(entity[aliasedAttribute] is AliasedValue aliased) ||
                aliased.Value == null)
            {
                return false;
            }

            return Guid.TryParse(aliased.Value.ToString(), out value);
        }

        static Guid Find(Dictionary<Guid, Guid> parent, Guid x)
        {
            if (!parent.ContainsKey(x))
            {
                // Find also registers an unseen id as its own root, so it changes parent even on a
                // lookup.
                parent[x] = x;
                return x;
            }

            // Path halving keeps find amortised near-constant without touching children lists.
            while (parent[x] != x)
            {
                parent[x] = parent[parent[x]];
                x = parent[x];
            }

            return x;
        }

        static void Union(Dictionary<Guid, Guid> parent, Guid a, Guid b)
        {
            var ra = Find(parent, a);
            var rb = Find(parent, b);
            if (ra != rb)
                parent[ra] = rb;
        }

        bool MergeOneGroupInProcess()
        {
            var log = new NLogTracer(logger);
            var sharedParameters = new ParameterCollection();
            // Only SharedVariables is set up. Other context members return Moq defaults.
            var executionContext = new Mock<IPluginExecutionContext>();

            executionContext.Setup(m => m.SharedVariables)
                            .Returns(sharedParameters);

            var merge = new BulkMergeOperation(OrgServiceAsCurrentUser, OrgService, log, executionContext.Object)
            {
                LinksTimeLimit = false,
            };
            var operation = PrepareOperation("");

            new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(
                () => merge.PerformMergeBulk(operation, Args.Request));

            var response = JsonConvert.DeserializeObject<MergeBulkResponse>(operation.cow_Response);

            if (response.HasError)
            {
                AddLogAndsWorkingOn(
                    $"Duplicate {Args.Number} could not be merged and was left unchanged.\r\n{response.ErrorDetails}",
                    "Processing");
            }
            else
            {
                AddLogAndsWorkingOn($"Merged duplicate {Args.Number}.", "Processing");
            }

            // HasMoreResults alone decides whether another in-process step follows.
            return response.HasMoreResults;
        }

        /// <summary>
        /// Unmerged groups remaining, by the cheapest measure available: an aggregate count first,
        /// then a count derived from the run's total and its finished rows, and as a last resort a
        /// capped check.
        /// </summary>
        int CountUnmergedGroups(IOrganizationService service, Guid bulkOperationId)
        {
            // This counts the run's result rows that are neither merged nor failed.
            string fetchXml = "<fetch aggregate='true'>"
                            + "<entity name='cow_duplicatedetectionbulkresult'>"
                            + "<attribute name='cow_duplicatedetectionbulkresultid' alias='unmerged' aggregate='count' />"
                            + "<filter type='and'>"
                            + $"<condition attribute='cow_duplicatedetectionbulkoperationid' operator='eq' value='{bulkOperationId}' />"
                            + "<filter type='or'><condition attribute='cow_merged' operator='null' /><condition attribute='cow_merged' operator='eq' value='0' /></filter>"
                            + "<filter type='or'><condition attribute='cow_mergefailed' operator='null' /><condition attribute='cow_mergefailed' operator='eq' value='0' /></filter>"
                            + "</filter></entity></fetch>";

            int? counted = TryAggregateCount(service, fetchXml, "unmerged", ref groupAggregateUnavailable);

            if (counted != null)
            {
                return counted.Value;
            }

            // No aggregate, so the remaining-groups measure cannot count a big run. Use the paging
            // count once, bounded, and after that resolve the remaining set against a total taken
            // from the run's rows.
            if (Args.Total <= 0 || !Args.TotalIsExact)
            {
                // The paging count runs only while no exact total is known. It covers every row of
                // the run, done or not. For example, 12,000 rows with 2,000 done gives Total
                // 10,000.
                int totalRows = CountAllGroupsByPaging(service, bulkOperationId, out bool complete);

                if (complete)
                {
                    // When the done count is unavailable, all rows are treated as remaining.
                    int doneRows = CountDoneGroups(service, bulkOperationId) ?? 0;

                    Args.Total = totalRows - doneRows;
                    Args.TotalIsExact = true;
                    Args.TotalRows = totalRows;
                }
            }

            // Remaining is taken by subtraction from the paged total. For example, TotalRows
            // 12,000 and 2,500 now done returns 9,500. The Max keeps the result at zero or above.
            if (Args.Total > 0 && Args.TotalIsExact && Args.TotalRows > 0)
            {
                int? doneGroups = CountDoneGroups(service, bulkOperationId);

                if (doneGroups != null)
                {
                    return Math.Max(0, Args.TotalRows - doneGroups.Value);
                }
            }

            // Once this capped fallback is reached, countsAreExact stays false for the rest of
            // this instance.
            countsAreExact = false;

            // Last resort: a capped check of whether anything is still unmerged. It is not an exact
            // count, so counts are marked inexact from here on.
            var query = new QueryExpression("cow_duplicatedetectionbulkresult")
            {
                TopCount = RemainingCountCap,
                NoLock = true,
                ColumnSet = new ColumnSet(false),
            };

            query.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal,
                                        bulkOperationId);

            // Filter for unmerged groups without failure.
            var unmergedFilter = new FilterExpression(LogicalOperator.Or);
            unmergedFilter.AddCondition("cow_merged", ConditionOperator.Null);
            unmergedFilter.AddCondition("cow_merged", ConditionOperator.Equal, false);
            var notFailedFilter = new FilterExpression(LogicalOperator.Or);
            notFailedFilter.AddCondition("cow_mergefailed", ConditionOperator.Null);
            notFailedFilter.AddCondition("cow_mergefailed", ConditionOperator.Equal, false);
            query.Criteria.AddFilter(unmergedFilter);
            query.Criteria.AddFilter(notFailedFilter);

            EntityCollection results = null;

            new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(
                () => results = service.RetrieveMultiple(query));

            // This is at most 1000, so it is a bounded check rather than a count.
            return results?.Entities.Count ?? 0;
        }

        // A full count of the run's rows by paging, bounded so it cannot become a runaway request;
        // the count is marked inexact when the bound is reached.
        int CountAllGroupsByPaging(IOrganizationService service, Guid bulkOperationId, out bool exact)
        {
            var query = new QueryExpression("cow_duplicatedetectionbulkresult")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false),
                PageInfo = new PagingInfo { Count = ExactTotalPageSize, PageNumber = 1, ReturnTotalRecordCount = false },
            };

            query.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal,
                                        bulkOperationId);

            int total = 0;
            exact = true;

            AddLogAndsWorkingOn("Counting the run's records (a big run; done once)...", "Processing");

            // Pages are chained through the paging cookie until MoreRecords is false or the page
            // bound is hit.
            for (int page = 1; ; page++)
            {
                if (page > MaxPagesForExactTotal)
                {
                    exact = false;
                    break;
                }

                query.PageInfo.PageNumber = page;

                EntityCollection result = null;
                new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(
                    () => result = service.RetrieveMultiple(query));

                // A null page ends the count and marks it inexact.
                if (result == null)
                {
                    exact = false;
                    break;
                }

                total += result.Entities.Count;

                if (!result.MoreRecords)
                {
                    break;
                }

                query.PageInfo.PagingCookie = result.PagingCookie;
            }

            return total;
        }

        // The finished rows of the run, so the remaining number can be taken by subtraction.
        int? CountDoneGroups(IOrganizationService service, Guid bulkOperationId)
        {
            string fetchXml = "<fetch aggregate='true'>"
                            + "<entity name='cow_duplicatedetectionbulkresult'>"
                            + "<attribute name='cow_duplicatedetectionbulkresultid' alias='done' aggregate='count' />"
                            + "<filter type='and'>"
                            + $"<condition attribute='cow_duplicatedetectionbulkoperationid' operator='eq' value='{bulkOperationId}' />"
                            + "<filter type='or'><condition attribute='cow_merged' operator='eq' value='1' /><condition attribute='cow_mergefailed' operator='eq' value='1' /></filter>"
                            + "</filter></entity></fetch>";

            return TryAggregateCount(service, fetchXml, "done", ref doneAggregateUnavailable);
        }

        /// <summary>
        /// Runs an aggregate count query. Returns null when the query fails; a permanent failure
        /// marks the aggregate as unavailable so it is not asked again.
        /// </summary>
        int? TryAggregateCount(IOrganizationService service, string fetchXml, string alias, ref bool unavailable)
        {
            // Once marked unavailable, the query is never sent again by this instance.
            if (unavailable)
                return null;

            try
            {
                EntityCollection results = null;
                new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(
                    () => results = service.RetrieveMultiple(new FetchExpression(fetchXml)));

                // No rows means a count of zero.
                if (results == null || results.Entities.Count == 0)
                    return 0;

                var value = results.Entities[0].GetAttributeValue<AliasedValue>(alias)?.Value;
                // Convert.ToInt32 accepts either an int or a long aggregate value.
                return value == null ? 0 : Convert.ToInt32(value);
            }
            catch (Exception e)
            {
                // Only a permanent failure disables the query. A transient failure returns null
                // now and is asked again on the next call.
                if (RetryExecutor.IsPermanent(e))
                    unavailable = true;

                return null;
            }
        }

        int CountUnmergedDuplicateRows(IOrganizationService service, Guid bulkOperationId)
        {
            string fetchXml = "<fetch aggregate='true'>"
                            + "<entity name='cow_duplicatedetectionbulkduplicate'>"
                            + "<attribute name='cow_duplicatedetectionbulkduplicateid' alias='unmerged' aggregate='count' />"
                            + "<filter type='and'>"
                            + "<filter type='or'><condition attribute='cow_merged' operator='null' /><condition attribute='cow_merged' operator='eq' value='0' /></filter>"
                            + "<filter type='or'><condition attribute='cow_mergefailed' operator='null' /><condition attribute='cow_mergefailed' operator='eq' value='0' /></filter>"
                            + "</filter>"
                            + "<link-entity name='cow_duplicatedetectionbulkresult' from='cow_duplicatedetectionbulkresultid' to='cow_duplicatedetectionresultid' link-type='inner'>"
                            + $"<filter><condition attribute='cow_duplicatedetectionbulkoperationid' operator='eq' value='{bulkOperationId}' /></filter>"
                            + "</link-entity>"
                            + "</entity></fetch>";

            int? counted = TryAggregateCount(service, fetchXml, "unmerged", ref rowAggregateUnavailable);

            if (counted != null)
            {
                return counted.Value;
            }

            // Capped, so the value is a capped check rather than a count; the paging fallback would
            // walk the full linked row set on every step.
            rowCountCapped = true;

            var query = new QueryExpression("cow_duplicatedetectionbulkduplicate")
            {
                TopCount = RemainingCountCap,
                NoLock = true,
                ColumnSet = new ColumnSet(false),
            };

            var unmergedFilter = new FilterExpression(LogicalOperator.Or);
            unmergedFilter.AddCondition("cow_merged", ConditionOperator.Null);
            unmergedFilter.AddCondition("cow_merged", ConditionOperator.Equal, false);

            var notFailedFilter = new FilterExpression(LogicalOperator.Or);
            notFailedFilter.AddCondition("cow_mergefailed", ConditionOperator.Null);
            notFailedFilter.AddCondition("cow_mergefailed", ConditionOperator.Equal, false);

            query.Criteria.FilterOperator = LogicalOperator.And;
            query.Criteria.AddFilter(unmergedFilter);
            query.Criteria.AddFilter(notFailedFilter);

            var linkResult = query.AddLink("cow_duplicatedetectionbulkresult", "cow_duplicatedetectionresultid",
                                           "cow_duplicatedetectionbulkresultid");
            linkResult.LinkCriteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal,
                                                 bulkOperationId);

            EntityCollection results = null;

            new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(
                () => results = service.RetrieveMultiple(query));

            return results?.Entities.Count ?? 0;
        }
    }
}
