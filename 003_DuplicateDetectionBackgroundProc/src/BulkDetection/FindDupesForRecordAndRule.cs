using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DuplicateDetection.BackgroundProcessor.Helpers;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Moq;
using Newtonsoft.Json;
using NLog;

namespace DuplicateDetection.BackgroundProcessor.Operations.BulkDetection
{
    // Bulk detection action: find all duplicates for the selected records (resumable).
    // Fires repeatedly until every record was processed.
    //
    // Two switches:
    // - ServerSideExecution.........true : the detection runs inside the platform as
    //                                       cow_ExecDuplicateDetectionOperation.
    // - UseExecuteMultipleWrites....true : passed on to the in-process operation so it
    //                                       writes its rows with ExecuteMultiple.

    public class FindDupesForRecordAndRule : BaseOperation<FindDupesForRecordAndRule.ArgsContainer>
    {
        /// <summary>
        /// Also the size each scheduled step carries in its args; values below 1 are treated as 1
        /// by ConfiguredBatchSize.
        /// </summary>
        public static int BatchSize = 200;
        // How many record chunks a step detects in parallel. Each chunk gets its own clone of the
        // Dataverse connection, so the requests run side by side. 1 = sequential behaviour.
        public static int DegreeOfParallelism = 8;
        /// <summary>
        /// Only read by ExecuteInProcess, so it has no effect while ServerSideExecution is true.
        /// </summary>
        public static bool UseExecuteMultipleWrites = true;
        public static bool ServerSideExecution = true;

        protected override void InternalProcessing()
        {
            var tally = new Tally();
            var processedThisStep = 0;

            // With an empty stack nothing is detected, the tally stays zero and the step goes
            // straight to BulkOperationFinalize.
            if (Args.RecordsToProcess.Count > 0)
            {
                // The size comes from the args, so a repeated run of the same args pops the same
                // records even if BatchSize changed in between.
                var thisStepSize = ThisStepSize();

                // Pull this step's records from the stack. What remains on the stack is passed
                // on to the next step.
                var stepRecords = new List<Guid>();
                while (stepRecords.Count < thisStepSize && Args.RecordsToProcess.Count > 0)
                {
                    stepRecords.Add(Args.RecordsToProcess.Pop());
                }

                // The cleanup must follow the pops, since it works on exactly the records this
                // step owns.
                if (Resumed)
                {
                    // The step was interrupted while running after possibly finishing some of
                    // its chunks. Remove the rows it already wrote for these records before
                    // detecting them again.
                    RemoveRowsOfInterruptedStep(stepRecords);
                }

                tally = ProcessRecords(stepRecords);
                // Only reached when ProcessRecords did not throw; on failure no Next is set and
                // nothing is added to the counters.
                processedThisStep = stepRecords.Count;
            }

            // More records left — schedule the next detection step.
            if (Args.RecordsToProcess.Count > 0)
            {
                // The same stack instance is handed on, already without the records popped above.
                Next = new FindDupesForRecordAndRule
                {
                    Args = new ArgsContainer
                    {
                        RuleId = Args.RuleId,
                        BulkOperationId = Args.BulkOperationId,
                        EntitySchemaName = Args.EntitySchemaName,
                        RecordsToProcess = Args.RecordsToProcess, // what's still on the stack
                        StepSize = ConfiguredBatchSize(),
                        DupeCount = Args.DupeCount + tally.DuplicateRows,
                        ResultRowsFound = Args.ResultRowsFound + tally.ResultRows,
                        ProcessedRecords = Args.ProcessedRecords + processedThisStep,
                        TotalRecords = Args.TotalRecords
                    }
                    }.GetParameters(this);
            }
            else
            {
                Next = new BulkOperationFinalize
                {
                    Args = new BulkOperationFinalize.ArgsContainer
                    {
                        RuleId = Args.RuleId,
                        BulkOperationId = Args.BulkOperationId,
                        DupeCount = Args.DupeCount + tally.DuplicateRows,
                        ResultRowsFound = Args.ResultRowsFound + tally.ResultRows,
                        ProcessedRecords = Args.ProcessedRecords + processedThisStep
                    }
                }.GetParameters(this);
            }
        }

        // ------------------------------------------------------------------
        // Resume cleanup
        // ------------------------------------------------------------------

        /// <summary>
        /// Removes every bulk result row this operation already wrote for the given records,
        /// together with its duplicate rows. Only called for a step that was picked up again
        /// after an interruption.
        /// <para>Deletes go out in ExecuteMultiple batches, since there can be many rows.</para>
        /// </summary>
        
        private void RemoveRowsOfInterruptedStep(List<Guid> recordIds)
        {
            if (recordIds.Count == 0)
                return;

            // Collect the result rows written for these records within this operation.
            var resultIds = new List<Guid>();
            // Clearing first lets a retried attempt start from an empty list instead of adding the
            // same ids twice.
            new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(() =>
            {
                resultIds.Clear();
                var qe = new QueryExpression("cow_duplicatedetectionbulkresult")
                {
                    ColumnSet = new ColumnSet(false),
                    NoLock = true
                };
                qe.Criteria.AddCondition(
                    "cow_duplicatedetectionbulkoperationid",
                    ConditionOperator.Equal,
                    Args.BulkOperationId);
                qe.Criteria.AddCondition(
                    "cow_id",
                    ConditionOperator.In,
                    recordIds.Select(id => (object)id.ToString("B")).ToArray());
                resultIds.AddRange(OrgService.RetrieveMultiple(qe).Entities.Select(e => e.Id));
            });

            
            if (resultIds.Count == 0)
                return;

            // Collect the duplicate rows linked to those results, in parts of at most 100 results.
            var duplicateIds = new List<Guid>();
            // This splits into parts of at most 100 ids each, e.g. 250 results give 3 parts of 84,
            // 84 and 82.
            foreach (var part in SplitIntoChunks(resultIds, (resultIds.Count + 99) / 100))
            {
                new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(() =>
                {
                    var qe = new QueryExpression("cow_duplicatedetectionbulkduplicate")
                    {
                        ColumnSet = new ColumnSet(false),
                        NoLock = true,
                        PageInfo = new PagingInfo
                        {
                            Count = 5000,
                            PageNumber = 1
                        }
                    };
                    qe.Criteria.AddCondition(
                        "cow_duplicatedetectionresultid",
                        Microsoft.Xrm.Sdk.Query.ConditionOperator.In,
                        part.Select(id => (object)id).ToArray());

                    // Pages are gathered locally and added only once paging completes, so a
                    // retried attempt never double-counts.
                    var loaded = new List<Guid>();
                    while (true)
                    {
                        var page = OrgService.RetrieveMultiple(qe);
                        loaded.AddRange(page.Entities.Select(e => e.Id));
                        if (!page.MoreRecords)
                            break;
                        qe.PageInfo.PageNumber++;
                        qe.PageInfo.PagingCookie = page.PagingCookie;
                    }
                    duplicateIds.AddRange(loaded);
                });
            }

            // Duplicate rows are removed before the result rows they point to.
            DeleteAll("cow_duplicatedetectionbulkduplicate", duplicateIds);
            DeleteAll("cow_duplicatedetectionbulkresult", resultIds);

            AddLogAndsWorkingOn(
                $"Resumed after an interruption: removed {resultIds.Count} result rows the interrupted step had written, to detect those records again.");
        }

        /// <summary>
        /// Deletes the given rows with ExecuteMultiple batches of 200. In-batch failures are
        /// tolerated (ContinueOnError).
        /// </summary>
        private void DeleteAll(string entityName, List<Guid> ids)
        {
            // For example, 450 ids go out as batches of 200, 200 and 50; an empty list sends
            // nothing.
            for (var i = 0; i < ids.Count; i += 200)
            {
                var batch = new ExecuteMultipleRequest
                {
                    Settings = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = false },
                    Requests = new OrganizationRequestCollection()
                };
                foreach (var id in ids.Skip(i).Take(200))
                {
                    batch.Requests.Add(new DeleteRequest
                    {
                        Target = new EntityReference(entityName, id)
                    });
                }
                // A retry resends the whole batch; with ContinueOnError set, single failing
                // deletes do not fail it.
                new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(() =>
                {
                    OrgService.Execute(batch);
                });
            }
        }

        // ------------------------------------------------------------------
        // Processing
        // ------------------------------------------------------------------
        
        private Tally ProcessRecords(List<Guid> recordIds)
        {
            var parallelism = DegreeOfParallelism < 1 ? 1 : DegreeOfParallelism;

            // Parallel processing needs cloneable connections, which is what the CrmServiceClient offers.
            // Any other type, or a parallelism of 1, falls back to the sequential path.
            var master = OrgService as CrmServiceClient;

            // A single record is never cloned for; it runs on OrgService directly.
            if (parallelism <= 1 || master == null || recordIds.Count <= 1)
            {
                return ProcessChunk(OrgService, recordIds);
            }

            // For example, 200 records at parallelism 8 give 8 chunks of 25, while 10 records give
            // 5 chunks of 2.
            var chunks = SplitIntoChunks(recordIds, parallelism);
            var total = new Tally();
            var sync = new object();
            var errors = new List<Exception>();

            Parallel.ForEach(chunks, new ParallelOptions { MaxDegreeOfParallelism = parallelism }, chunk =>
            {
                CrmServiceClient clone = null;
                try
                {
                    // Each chunk works only on its own clone, which the finally block disposes, so
                    // the master connection is not shared across threads.
                    clone = master.Clone();
                    if (clone == null || !clone.IsReady)
                    {
                        throw new InvalidOperationException("Failed to clone the Dataverse connection for parallel detection.");
                    }

                    var tally = ProcessChunk(clone, chunk);
                    // Tally is a struct summed from several threads, so updates go under the lock.
                    lock (sync)
                    {
                        total.DuplicateRows += tally.DuplicateRows;
                        total.ResultRows += tally.ResultRows;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are collected instead of rethrown, so the other chunks finish and
                    // every clone gets disposed.
                    lock (sync)
                    {
                        errors.Add(ex);
                    }
                }
                finally
                {
                    clone?.Dispose();
                }
            });

            if (errors.Count > 0)
            {
                // Rows written by chunks that succeeded remain; a resumed run of this step removes
                // them before detecting again.
                throw new AggregateException("Parallel bulk detection failed for one or more record chunks.", errors);
            }

            return total;
        }
        
        private Tally ProcessChunk(IOrganizationService service, List<Guid> recordIds)
        {
            // Build the request text the duplicate detection operation expects.
            var recordsPart = string.Join(
                BaseOperation.SplitCharacter2,
                recordIds.Select(id => id.ToString()));
            // For three records this is the entity name, the three ids joined by SplitCharacter2,
            // the rule id and the bulk operation id, all joined by SplitCharacter.
            var requestText = string.Join(
                BaseOperation.SplitCharacter,
                Args.EntitySchemaName,
                recordsPart,
                Args.RuleId.ToString(),
                Args.BulkOperationId.ToString());

            var responseText = ServerSideExecution
                ? ExecuteServerSide(service, requestText)
                : ExecuteInProcess(service, requestText);

            return SumDupeCounts(responseText);
        }

        /// <summary>Calls the in-platform cow_ExecDuplicateDetectionOperation operation.</summary>
        private string ExecuteServerSide(IOrganizationService service, string requestText)
        {
            var request = new OrganizationRequest("cow_ExecDuplicateDetectionOperation");
            request["Operation"] = "find_dupes_for_records_and_rule";
            request["Request"] = requestText;

            OrganizationResponse response = null;
            new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(() =>
            {
                response = service.Execute(request);
            });

            // A missing Response counts as empty, which SumDupeCounts turns into a zero tally.
            return response != null && response.Results.Contains("Response")
                ? (string)response["Response"]
                : "";
        }

        /// <summary>
        /// Runs FindDupesForRecordAndRule in this process. The operation gets a mocked
        /// service factory that returns the given service.
        /// </summary>
        private string ExecuteInProcess(IOrganizationService service, string requestText)
        {
            // The factory hands back the given service for any user id, so the operation's reads
            // and writes use the per-chunk clone.
            var mockOrganizationServiceFactory = new Mock<IOrganizationServiceFactory>();
            mockOrganizationServiceFactory
                .Setup(m => m.CreateOrganizationService(It.IsAny<Nullable<Guid>>()))
                .Returns(service);

            var context = new Plugins.PluginContext
            {
                OrganizationService = service,
                OrganizationServiceAsSystem = service
            };
            var request = new Data.cow_duplicatedetectionoperation { cow_Request = requestText };

            var operation = new FindDupesForRecordAndRuleOperation
            {
                UseExecuteMultipleWrites = UseExecuteMultipleWrites
            };
            new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(() =>
            {
                operation.FindDupesForRecordAndRule(context, request, mockOrganizationServiceFactory.Object, Guid.Empty);
            });

            // The operation reports back by filling cow_Response on the request entity.
            return request.cow_Response;
        }

        /// <summary>
        /// Sums the duplicate counts (third field of each entry) in the response, and counts
        /// the entries whose fourth field holds a non-empty guid as result rows.
        /// </summary>
        private Tally SumDupeCounts(string responseText)
        {
            var tally = new Tally();
            if (string.IsNullOrEmpty(responseText))
            {
                return tally;
            }

            // Entries are separated by SplitCharacter and fields by SplitCharacter2. For example,
            // an entry with fields a, b, 3 and a non-empty guid adds 3 duplicate rows and 1 result
            // row.
            foreach (var entry in responseText.Split(new[] { BaseOperation.SplitCharacter }, StringSplitOptions.None))
            {
                if (string.IsNullOrEmpty(entry))
                {
                    continue;
                }

                var parts = entry.Split(new[] { BaseOperation.SplitCharacter2 }, StringSplitOptions.None);
                if (parts.Length >= 3 && int.TryParse(parts[2], out var matchedCount))
                {
                    tally.DuplicateRows += matchedCount;
                }

                // An empty or unparsable guid at index 3 counts as no result row.
                if (parts.Length >= 4 && Guid.TryParse(parts[3], out var resultId) && resultId != Guid.Empty)
                {
                    tally.ResultRows++;
                }
            }
            return tally;
        }

        /// <summary>
        /// Splits a list into the given number of contiguous parts of (nearly) equal size, preserving
        /// order.
        /// </summary>
        private static List<List<Guid>> SplitIntoChunks(List<Guid> source, int parts)
        {
            if (parts < 1)
            {
                parts = 1;
            }

            // For example, 5 items in 3 parts give a size of 2 and parts of 2, 2 and 1; fewer
            // parts than asked can result. An empty source yields an empty list.
            var chunkSize = (int)Math.Ceiling(source.Count / (double)parts);
            if (chunkSize < 1)
            {
                chunkSize = 1;
            }

            var result = new List<List<Guid>>();
            for (var i = 0; i < source.Count; i += chunkSize)
            {
                result.Add(source.GetRange(i, Math.Min(chunkSize, source.Count - i)));
            }
            return result;
        }

        internal static int ConfiguredBatchSize()
        {
            return BatchSize >= 1 ? BatchSize : 1;
        }

        /// <summary>The step's own size, falling back to the configured batch size when not set.</summary>
        private int ThisStepSize()
        {
            return Args.StepSize > 0 ? Args.StepSize : ConfiguredBatchSize();
        }

        /// <summary>
        /// For example, with 400 processed, a step size of 200 and 530 in total, this logs
        /// "401-530/530".
        /// </summary>
        protected override void BeforeProcessing()
        {
            // First record of this step (1-based).
            int startingAt = Args.ProcessedRecords + 1;

            // Last record of this step, clamped to the total.
            int endingAt = Math.Min(Args.ProcessedRecords + ThisStepSize(), Args.TotalRecords);

            AddLogAndsWorkingOn(
                $"Processing records {startingAt}-{endingAt}/{Args.TotalRecords}...",
                "Processing records");
        }

        protected override void AfterProcessing() { }

        // ------------------------------------------------------------------
        // Local types
        // ------------------------------------------------------------------

        public struct Tally
        {
            public int DuplicateRows;
            public int ResultRows;
        }

        public class ArgsContainer
        {
            public Guid RuleId { get; set; }
            public string EntitySchemaName { get; set; }
            public Guid BulkOperationId { get; set; }

            // Still to process, with order preserved across serialization.
            [JsonConverter(typeof(OrderPreservingStackConverter<Guid>))]
            public Stack<Guid> RecordsToProcess { get; set; }
            /// <summary>
            /// 0 or less means the configured batch size is used.
            /// </summary>
            public int StepSize { get; set; }
            public int ProcessedRecords { get; set; }
            public int DupeCount { get; set; }
            public int ResultRowsFound { get; set; }
            public int TotalRecords { get; set; }
        }
    }
}
