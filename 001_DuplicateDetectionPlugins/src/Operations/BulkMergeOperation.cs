/*
 * Runs one step of a bulk merge of duplicate records on each call. It picks the next open bulk
 * result (the target) of a bulk operation, picks one open duplicate pair under it, merges that
 * source record into the target, and writes a JSON response that says whether work remains.
 * PerformMergeBulk reads the request, checks the licence, asks
 * GetMergeTargetByDefinedSortOrderAsBulkResultList for targets and hands the first one to
 * MergeCore, which chooses the source and merges it. Date orderings sort in the query and keep a
 * page of target ids in the request's cache. Activity, filled-field and quality-score orderings
 * compute a value per record and memoise it in that same cache. The cache is written back into the
 * response, so a caller that passes it in again with the next request reuses the saved targets,
 * counts and table info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Text;
using System.ServiceModel;
using static DuplicateDetection.Data.Models.Requests.SortOrderHelper;
using cow_duplicatedetectionoperation = DuplicateDetection.Data.cow_duplicatedetectionoperation;
using cow_duplicatedetectionbulkduplicate = DuplicateDetection.Data.cow_duplicatedetectionbulkduplicate;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Holds state that lasts across calls on one instance: the start time, the cached job starter,
    /// the lazily built suppression lookup and the latest REST note. One instance may therefore
    /// serve several PerformMergeBulk calls and share these values between them.
    /// </summary>
    public class BulkMergeOperation
    {

        /// <summary>
        /// Passed unchanged to every CommonMergeLogic this instance builds. It is true unless the
        /// caller sets it before calling PerformMergeBulk.
        /// </summary>
        public bool LinksTimeLimit { get; set; } = true;
        /// <summary>
        /// When did this run start, in UTC. Handed to every merge this run
        /// performs, for its history record.
        /// </summary>
        private readonly DateTime executionStartedUtc;
        /// <summary>
        /// The note the REST queue returned for the latest merge, or null when it
        /// was never asked.
        /// </summary>
        private string restNote;
        /// <summary>
        /// Who started the current merge job, cached per job id.
        /// </summary>
        private Guid? startedBy;
        /// <summary>
        /// The job id that startedBy was read for. StartedBy compares against it, so the queue row
        /// is read again only when a request names a different job. A null result is cached as
        /// well, so a job whose row yields no user is not read a second time.
        /// </summary>
        private Guid? startedByJob;
        /// <summary>
        /// The user the merge history records as having started the run. Only a run
        /// that belongs to a merge job has one; it is read from the job's queue row.
        /// </summary>
        private Guid? StartedBy(MergeBulkRequest request)
        {
            // A run without a job of its own records no one.
            if (request.MergeJobId == null || request.MergeJobId == Guid.Empty)
            {
                return null;
            }
            // The job does not change while it runs, so its row is read once.
            if (startedByJob != request.MergeJobId)
            {
                // The job id is stored before the read, so a failed or empty lookup is still
                // remembered for this job.
                startedByJob = request.MergeJobId;
                // The read goes through the system service. The request's bulk operation id is
                // passed along, so a job that belongs to another bulk operation yields null.
                startedBy = JobStartedBy(OrganizationServiceAsSystem, request.MergeJobId.Value, request.BulkOperationId);
            }
            return startedBy;
        }

        /// <summary>
        /// The user a merge job is recorded as having started, read from its queue row:
        /// the owning user, or else the creator.
        /// </summary>
        /// <remarks>
        /// Null when the row is not a bulk job, when it belongs to a different bulk
        /// operation than the one given, or when it cannot be read.
        /// </remarks>
        public static Guid? JobStartedBy(IOrganizationService system,
                                         Guid jobId,
                                         Guid bulkOperationId)
        {
            // Any failure to read or interpret the row lands in the catch below and yields null,
            // so a merge never fails because its starter cannot be found.
            try
            {
                // Only the four columns tested below are read.
                var job = system.Retrieve("cow_backgroundoperation",
                                          jobId,
                                          new ColumnSet("ownerid",
                                                        "createdby",
                                                        "cow_type",
                                                        "cow_bulkoperationid"));
                // 181470001: bulk job
                if (job.GetAttributeValue<OptionSetValue>("cow_type")?.Value
                    != BackgroundJobOperations.TypeBulkMerge)
                {
                    // A row of any other type, or a row with no type set, records no one.
                    return null;
                }

                // The bulk operation check is skipped when the row has no bulk operation or the
                // caller passes Guid.Empty. Only a definite mismatch between two real ids rejects
                // the job.
                var jobBulk = job.GetAttributeValue<EntityReference>("cow_bulkoperationid");
                if (jobBulk != null
                    && bulkOperationId != Guid.Empty
                    && jobBulk.Id != bulkOperationId)
                {
                    return null;
                }

                // The owner is used only when it is a user. A team owner, for example, falls
                // through to the creator.
                var owner = job.GetAttributeValue<EntityReference>("ownerid");
                if (owner != null
                    && owner.LogicalName == "systemuser"
                    && owner.Id != Guid.Empty)
                {
                    return owner.Id;
                }

                // Example: a job owned by a team and created by user U returns U. If the row has
                // no creator either, the result is null.
                var creator = job.GetAttributeValue<EntityReference>("createdby");
                return creator != null && creator.Id != Guid.Empty ? creator.Id : (Guid?)null;
            }
            catch (Exception)
            {
                // An old or missing job row records no one.
                return null;
            }
        }
        /// <summary>
        /// Constants
        /// </summary>
        private readonly String SplitCharacter = "###";
        private readonly String SplitCharacter2 = "@@@";


        /// <summary>
        /// Properties
        /// </summary>
        public IOrganizationService OrganizationService { get; private set; }
        /// <summary>
        /// Reads, queries and bulk counts go through the system service. The caller's service is
        /// also handed to CommonMergeLogic alongside it.
        /// </summary>
        public IOrganizationService OrganizationServiceAsSystem { get; private set; }
        public ITracingService TracingService { get; private set; }
        public IPluginExecutionContext ExecutionContext { get; private set; }



        /// <summary>
        /// Targets read per retrieve when ordering by date; the ones after the first
        /// are kept in the cache for the following calls.
        /// </summary>
        private const int TargetsPerSort = 50;

        /// <summary>
        /// The pairs marked as not duplicates, created on first use.
        /// </summary>
        private NotDuplicateSuppression suppression;

        /// <summary>
        /// Constructor
        /// </summary>
        public BulkMergeOperation(IOrganizationService orgService,
                                    IOrganizationService orgServiceAsSystem,
                                    ITracingService tracingService, IPluginExecutionContext executionContext)
        {
            OrganizationService = orgService;
            OrganizationServiceAsSystem = orgServiceAsSystem;
            TracingService = tracingService;
            ExecutionContext = executionContext;
            // Taken once per instance, so every merge made through this object shares the same
            // start time in its history record.
            executionStartedUtc = DateTime.UtcNow;
        }

    
        


        /// <summary>
        /// Perform Merge
        /// </summary>
        public void PerformMergeBulk(cow_duplicatedetectionoperation operation, MergeBulkRequest overrideRequest = null)
        {
            //if override Request is given(through job for example) this request has higher priority

            MergeBulkRequest request = overrideRequest ?? JsonConvert.DeserializeObject<MergeBulkRequest>(operation.cow_Request);

            //cache (for using sort criterias)
            request.Cache = request.Cache ?? new MergeDataCache();


            // Extra tracing is written only when the request asks for it. The cache was made
            // non-null just above, and later code relies on that when it reads the count
            // dictionaries without a null check.
            OptionalLogger optionalLogger = new OptionalLogger(TracingService, request.ExtraLogging);
            var order = request.OrderParsed;
            var orderType = request.OrderTypeParsed;

            // Returns up to two targets for the date and ranked orderings. The first is merged in
            // this call; a second entry, real or a placeholder, only signals that more work
            // exists.
            List<Entity> mergeTargetEntities = GetMergeTargetByDefinedSortOrderAsBulkResultList(request, orderType, optionalLogger);

            // These defaults mean that work continues. TrialHandling and the merge below may clear
            // them.
            var hasMore = true;
            var continueProcessing = true;
            var margedResultComplete = true;

            // These stay empty when no target or no source is found, and they are reported empty
            // in the response.
            var targetId = Guid.Empty;
            var sourceId = Guid.Empty;

            var targetName = "";
            var sourceName = "";

            var sbError = new StringBuilder();
            var hasError = false;

            // Stays null unless TrialHandling stops the run; the note then reaches the caller in
            // the response.
            String stopNote = null;
            optionalLogger.Log("License validation");
            // Runs after the targets are read. When it stops the run it sets the target list to
            // null, so no merge happens below.
            TrialHandling(request, ref mergeTargetEntities, ref hasMore, ref margedResultComplete,
                          ref continueProcessing, ref stopNote);
            optionalLogger.Log("/License validation");

            // Filled by MergeCore only for the in-memory orderings. It stays empty for the date
            // orderings.
            var processingListSource = new List<BulkMergeProcessingRecord>();

            // Only the first target is used, and MergeCore merges at most one pair of it per call.
            if (continueProcessing && mergeTargetEntities != null && mergeTargetEntities.Count >= 1)
            {
                var bulkResultTarget = mergeTargetEntities[0].ToEntity<cow_duplicatedetectionbulkresult>();
                MergeCore(request, orderType, bulkResultTarget, out margedResultComplete, out targetId, ref sourceId, out targetName,
                            ref sourceName, sbError, ref hasError, ref processingListSource,
                            request.BypassExecutionSettings, optionalLogger);
                // A date-ordered target with pairs still open comes first again in the next call.
                if (!margedResultComplete && request.Cache.NextTargets != null && (orderType == SortOrderType.CreatedOn || orderType == SortOrderType.ModifiedOn))
                    request.Cache.NextTargets.Insert(0, bulkResultTarget.Id);
            }

            // A target that still has open pairs keeps hasMore true whatever the target count.
            // Otherwise work remains only when a second entry was returned. Example: one target
            // whose last pair was just merged gives hasMore false. The same target with a
            // placeholder second entry from the cache keeps hasMore true, and the next call runs a
            // fresh query.
            if (margedResultComplete)
            {
                if (mergeTargetEntities == null || mergeTargetEntities.Count <= 1)
                {

                    hasMore = false;
                }
            }

            // The cache goes back out with the saved target ids, counts and table info, so the
            // next call can continue from it.
            var response = new MergeBulkResponse
            {
                HasMoreResults = hasMore,
                TargetId = targetId,
                SourceId = sourceId,
                TargetName = targetName,
                SourceName = sourceName,
                HasError = hasError,
                ErrorDetails = sbError.ToString(),
                Cache = request.Cache,
                StopNote = stopNote,
                RestNote = restNote
            };
            optionalLogger.Log("Setting response");
            // The serialized response on the operation row is the only output of this method.
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }



        /// <summary>
        /// Merges at most one source into the given target and reports whether the target has no
        /// open pairs left. The pair query leaves out dismissed partners, closed pairs and pairs
        /// outside the match scope. Date orderings read two pairs already sorted by the query,
        /// while other orderings read every pair and rank them in memory. After the merge, the
        /// target is marked merged once no more than the current pair was left.
        /// </summary>
        private void MergeCore(MergeBulkRequest request, SortOrderType sortOrderType, cow_duplicatedetectionbulkresult targetBulkResult, out bool margedResultComplete,
                                    out Guid targetId, ref Guid sourceId, out String targetName, ref String sourceName,
                                    StringBuilder sbError, ref bool hasError, ref List<BulkMergeProcessingRecord> processingListSource,
                                    BypassExecutionSettings bypassExecutionSettings, OptionalLogger optionalLogger)
        {
            optionalLogger?.Log("MergeCore");

            string schemaName = null;

            // One merge helper is built per call and shares the request's cache. History is kept
            // unless KeepHistory is explicitly false, and an empty bulk operation id is stored as
            // no id.
            CommonMergeLogic merge = new CommonMergeLogic(OrganizationServiceAsSystem, OrganizationService, TracingService, ExecutionContext, bypassExecutionSettings, optionalLogger, request.Cache)
            {
                // 181470001: bulk flow
                HistoryFlow = MergeHistoryRecorder.FlowBulk,
                KeepHistory = request.KeepHistory != false,
                HistoryBulkOperationId = request.BulkOperationId == Guid.Empty ? (Guid?)null : request.BulkOperationId,
                HistoryMergedBy = StartedBy(request),
                ExecutionStartedUtc = executionStartedUtc,
                LinksTimeLimit = LinksTimeLimit
            };

            // Set together with sourceId when a pair is picked. It names the pair row that
            // PerformMerge closes.
            Guid bulkDuplicateId = Guid.Empty; //id of bulk duplicate

            schemaName = targetBulkResult.cow_TypeName;
            // cow_id holds the target record's id as text. Guid.Parse throws if it is not a valid
            // guid, which fails the whole call.
            targetId = Guid.Parse(targetBulkResult.cow_id);
            targetName = targetBulkResult.cow_name;
            var bulkResultId = targetBulkResult.Id;

            List<Entity> mergeSourceEntities = null;
            // Pairs are read with no lock and carry only the columns used to pick and name the
            // source.
            var queryDupes = new QueryExpression(cow_duplicatedetectionbulkduplicate.EntityLogicalName) { NoLock = true };
            queryDupes.ColumnSet = new ColumnSet(cow_duplicatedetectionbulkduplicate.Fields.Id, cow_duplicatedetectionbulkduplicate.Fields.cow_ID, cow_duplicatedetectionbulkduplicate.Fields.cow_name, cow_duplicatedetectionbulkduplicate.Fields.cow_CreatedOn, cow_duplicatedetectionbulkduplicate.Fields.cow_TypeName);
            queryDupes.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_DuplicateDetectionResultId, ConditionOperator.Equal, bulkResultId);
            // Partners the user has marked as not a duplicate of this record are left out.
            foreach (var dismissedId in DismissedPartners(schemaName, targetBulkResult.cow_id))
            {
                // Each condition is ANDed with the rest, so a record dismissed as a partner never
                // shows up as a source for this target.
                queryDupes.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_ID, ConditionOperator.NotEqual, dismissedId);
            }
            // Merged or failed pairs are closed.
            queryDupes.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_Merged, ConditionOperator.NotEqual, true);
            queryDupes.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_MergeFailed, ConditionOperator.NotEqual, true);
            // Applies the request's matched groups and minimum score to the pair query. This is
            // the same scoping used on the pair link when targets are picked.
            MatchScoring.AddPairScoping(queryDupes, request.MatchedGroups, request.MinScore);

            if (sortOrderType == SortOrderType.CreatedOn || sortOrderType == SortOrderType.ModifiedOn)
            {
                optionalLogger?.Log("SortByCreatedOnMergePrepare");
                // Returns at most two pairs, already in the requested date order.
                mergeSourceEntities = SortByCreatedOnMergePrepare(request, sortOrderType, queryDupes, optionalLogger);
                optionalLogger?.Log("/SortByCreatedOnMergePrepare");
            }
            else
            {
                optionalLogger?.Log("mergeSourceEntities");
                // Reads every matching pair across all pages. They are ranked afterwards in
                // ComplexSortMergePrepare.
                mergeSourceEntities = Common.GetAllWithPaging(queryDupes, OrganizationServiceAsSystem, optionalLogger);
                optionalLogger?.Log("/mergeSourceEntities");
            }

            //If source is picked - if this first step get empty source, it can be empty by filters
            if (sortOrderType == SortOrderType.CreatedOn ||
                sortOrderType == SortOrderType.ModifiedOn)
            {
                // The first pair in date order becomes the source. With no pairs, sourceId stays
                // empty and nothing is merged.
                if (mergeSourceEntities.Count >= 1)
                {
                    var bulkTemp = mergeSourceEntities[0].ToEntity<cow_duplicatedetectionbulkduplicate>();
                    sourceId = Guid.Parse(bulkTemp.cow_ID);
                    bulkDuplicateId = bulkTemp.Id;
                    sourceName = bulkTemp.cow_name;
                }
            }
            else
            {
                // Ranks all pairs by the ordering's per-record value and takes the source from the
                // best one. With no pairs it leaves sourceId empty.
                optionalLogger?.Log("ComplexSortMergePrepare");
                ComplexSortMergePrepare(request, sortOrderType, ref sourceId, ref sourceName, ref processingListSource, schemaName, ref bulkDuplicateId, mergeSourceEntities);
                optionalLogger?.Log("/ComplexSortMergePrepare");
            }

            // No source means nothing to merge, but the target can still be marked done below.
            if (sourceId != Guid.Empty)
            {
                optionalLogger?.Log("PerformMerge");
                PerformMerge(request, ref targetId, ref sourceId, sbError, ref hasError, merge, schemaName, bulkDuplicateId);
                // The REST queue is asked only after a successful merge that left something for
                // later. Its note reaches the response through restNote.
                if (!hasError && merge.LeftForLaterHistoryId != null)
                {
                    restNote = MergeRestQueue.AfterMerge(
                        OrganizationServiceAsSystem,
                        merge.HistoryMergedBy ?? (ExecutionContext?.InitiatingUserId ?? Guid.Empty),
                        merge.LeftForLaterHistoryId.Value, merge.LeftForLaterName, optionalLogger);
                }
                optionalLogger?.Log("/PerformMerge");
            }

            // The bulk result is done once no more than the current pair is left for it.
            if ((sortOrderType == SortOrderType.CreatedOn || sortOrderType == SortOrderType.ModifiedOn) && mergeSourceEntities.Count <= 1 ||
                (sortOrderType != SortOrderType.CreatedOn && sortOrderType != SortOrderType.ModifiedOn) && processingListSource.Count <= 1) //we need to decide if should merge whole bulk results
            {
                optionalLogger?.Log("PerformMerge");
                // Reached when at most the current pair was left. For date orderings only two
                // pairs were read, and for ranked orderings the list was cut to two. Example:
                // three open pairs ranked by activities give a list of two, so the target stays
                // open. A single open pair gives one, so after its merge the target is marked
                // merged. With no pairs at all, the target is marked merged without any merge.
                merge.MarkBulkResultMerged(bulkResultId, hasError, request.MatchedGroups,
                                            request.MinScore);
                optionalLogger?.Log("/PerformMerge");
                margedResultComplete = true;
            }
            else
            {
                // The target still has open pairs, so the caller is told to come back to it.
                margedResultComplete = false;
            }
            optionalLogger?.Log("/MergeCore");
        }

        /// <summary>
        /// Merges one pair and closes its row, turning failures into text in sbError. With
        /// AbortOnMergeError the call throws before the pair is closed. Otherwise the pair is
        /// closed, and marked failed on error. The call then throws unless SkipErrors is set, in
        /// which case the error only shows through hasError and the response's error details.
        /// </summary>
        private static void PerformMerge(MergeBulkRequest request, ref Guid targetId, ref Guid sourceId, StringBuilder sbError, ref bool hasError, CommonMergeLogic merge, String schemaName, Guid bulkDuplicateId)
        {
            try
            {
                merge.PerformMerge(schemaName, targetId, sourceId,
                                   request.IncludeRelated, request.Fields,
                                   request.InactiveState, request.InactiveStatus,
                                   request.IncludeOneToMany, request.IncludeManyToMany, false);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Platform faults carry an error code and a detail message, so they get the fuller
                // format.
                hasError = true;
                FaultExceptionErrorHandling(ref targetId, ref sourceId, sbError, ex);
            }
            catch (Exception ex)
            {
                hasError = true;
                GeneralExceptionErrorHandling(ref targetId, ref sourceId, sbError, ex);
            }

            // Aborting leaves the pair open and names it in the message.
            if (hasError && request.AbortOnMergeError)
            {
                // The message layout is MERGE_POISON, the pair row id and the collected error
                // text, separated by '|'. The pair row is not marked, so it stays open.
                throw new InvalidPluginExecutionException("MERGE_POISON|" + bulkDuplicateId.ToString() + "|" + sbError.ToString());
            }

            // Recording the outcome closes the pair, failed or not.
            merge.MarkBulkDuplicateAsMerged(bulkDuplicateId, hasError);

            // With SkipErrors the failed pair is already closed, so the next call moves on to the
            // next pair.
            if (hasError && !request.SkipErrors)
            {
                //Throw it dierectly
                throw new InvalidPluginExecutionException(sbError.ToString());
            }
        }

        /// <summary>
        /// Builds one record per pair that holds only the value the ordering needs, sorts the
        /// records, keeps the best two and takes the source from the first. Values come from the
        /// cache when UseCachedSourceCounts can fill it in bulk; otherwise each is read per record.
        /// For any ordering other than activities, filled fields or quality score, the list is
        /// neither sorted nor cut. The first pair in query order is then the source, and MergeCore
        /// counts all open pairs.
        /// </summary>
        private void ComplexSortMergePrepare(MergeBulkRequest request, SortOrderType sortOrderType, ref Guid sourceId, ref String sourceName, ref List<BulkMergeProcessingRecord> processingListSource, String schemaName, ref Guid bulkDuplicateId, List<Entity> mergeSourceEntities)
        {
            // cow_ID on each pair holds the source record id as text, and an invalid value throws
            // here.
            var mergeSourceIds = new List<Guid>();
            foreach (var mse in mergeSourceEntities)
            {
                mergeSourceIds.Add(Guid.Parse(mse.ToEntity<cow_duplicatedetectionbulkduplicate>().cow_ID));
            }

            if (sortOrderType == SortOrderType.DataQualityScore)
            {
                // Throws before any read or merge when the table has no score column.
                RefuseIfTableHasNoScore(request.Cache, schemaName);
            }

            // True means the cache now holds every value the loop below asks for, read in bulk
            // rather than record by record.
            var useCachedCountProcessing = UseCachedSourceCounts(request, sortOrderType, schemaName, mergeSourceIds);

            var processingList = new List<BulkMergeProcessingRecord>();

            foreach (Entity item in mergeSourceEntities)
            {
                var bulkDuplicateTemp = item.ToEntity<cow_duplicatedetectionbulkduplicate>();

                var sourceIdTemp = Guid.Parse(bulkDuplicateTemp.cow_ID);

                // int.MinValue stands for no score, both under other orderings and for a record
                // the cache has no score for. HasQualityScore is derived from it.
                int qualityScore = sortOrderType == SortOrderType.DataQualityScore
                                        ? (useCachedCountProcessing ? CachedScore(request, sourceIdTemp)
                                                                    : SharedMergeHelpers.GetQualityScore(OrganizationServiceAsSystem,
                                                                                                         schemaName, sourceIdTemp))
                                        : int.MinValue;

                processingList.Add(new BulkMergeProcessingRecord
                {
                    BulkDuplicate = bulkDuplicateTemp,
                    ActivityCount = sortOrderType == SortOrderType.Activities
                                        ? (useCachedCountProcessing ? CachedCount(request.Cache.ActivityCountCache, sourceIdTemp)
                                                                    : SharedMergeHelpers.GetActivityCount(OrganizationServiceAsSystem, schemaName, sourceIdTemp))
                                        : 0,
                    FilledFieldsCount = sortOrderType == SortOrderType.FilledFields
                                            ? (useCachedCountProcessing ? CachedCount(request.Cache.FilledFieldCountCache, sourceIdTemp)
                                                                        : SharedMergeHelpers.GetFilledFields(OrganizationServiceAsSystem, schemaName, sourceIdTemp))
                                            : 0,
                    QualityScore = qualityScore,
                    HasQualityScore = qualityScore != int.MinValue,
                    CreatedOn = bulkDuplicateTemp.cow_CreatedOn,
                    RecordId = sourceIdTemp
                });
            }

            processingListSource = processingList.ToList();

            switch (sortOrderType)
            {
                case SortOrderType.Activities:
                    // Take(2) keeps the source plus one more pair. That is all MergeCore needs to
                    // tell whether pairs remain after this one.
                    processingListSource = request.OrderParsed == SortOrder.CountAscending ? processingListSource.OrderBy(r => r.ActivityCount).Take(2).ToList() : processingListSource.OrderByDescending(r => r.ActivityCount).Take(2).ToList();

                    break;
                case SortOrderType.FilledFields:
                    processingListSource = request.OrderParsed == SortOrder.CountAscending ? processingListSource.OrderBy(r => r.FilledFieldsCount).Take(2).ToList() : processingListSource.OrderByDescending(r => r.FilledFieldsCount).Take(2).ToList();

                    break;
                case SortOrderType.DataQualityScore:
                    processingListSource = ByQualityScore(processingListSource, request.OrderParsed).Take(2).ToList();
                    break;
            }

            // With an empty list, the ref outputs keep the values the caller passed in.
            if (processingListSource.Count >= 1)
            {
                cow_duplicatedetectionbulkduplicate bulkTemp = processingListSource[0].BulkDuplicate;
                sourceId = Guid.Parse(bulkTemp.cow_ID);
                bulkDuplicateId = bulkTemp.Id;
                sourceName = bulkTemp.cow_name;
            }
        }

        /// <summary>
        /// Adds paging and sort order to the caller's query object itself, so the caller's query
        /// changes too. Only the first page of two rows is read: the source and, if present, one
        /// more pair showing that the target is not finished.
        /// </summary>
        private List<Entity> SortByCreatedOnMergePrepare(MergeBulkRequest request, SortOrderType sortOrderType, QueryExpression queryDupes, OptionalLogger optionalLogger)
        {
            //Paging by count
            queryDupes.PageInfo = new PagingInfo { Count = 2, PageNumber = 1 };

            //Paging - order by core when we want fire just "take 2" entities
            queryDupes.AddOrder(sortOrderType == SortOrderType.CreatedOn ? cow_duplicatedetectionbulkduplicate.Fields.cow_CreatedOn : cow_duplicatedetectionbulkduplicate.Fields.cow_ModifiedOn, request.OrderParsed == SortOrder.TimeAscending ? OrderType.Ascending : OrderType.Descending);

            // Serializing the query costs time, so it is done only when extra logging is on.
            if (optionalLogger?.IsLogging == true)
            {
                optionalLogger.Log("Executing query: " + JsonConvert.SerializeObject(queryDupes));
            }
            var resultDupes = OrganizationServiceAsSystem.RetrieveMultiple(queryDupes);

            var mergeSourceEntities = new List<Entity>();
            mergeSourceEntities.AddRange(resultDupes.Entities);

            return mergeSourceEntities;
        }

        /// <summary>
        /// Appends one fixed-format line for each failure, and the 'B' format writes each id in
        /// braces. When the exception wraps a platform fault one level down, that fault's code and
        /// detail are added too.
        /// </summary>
        private static void GeneralExceptionErrorHandling(ref Guid targetId, ref Guid sourceId, StringBuilder sbError, Exception ex)
        {
            sbError.AppendFormat("Source ID: {0}; ", sourceId.ToString("B"));
            sbError.AppendFormat("Target ID: {0}; ", targetId.ToString("B"));
            sbError.AppendFormat("Message: {0}; ", ex.Message);

            if (ex.InnerException != null)
            {
                sbError.AppendFormat("Inner Message: {0}; ", ex.InnerException.Message);

                // Only a fault directly inside the exception is unwrapped. Anything nested deeper
                // contributes just the inner message.
                var fex = ex.InnerException as FaultException<OrganizationServiceFault>;
                if (fex != null)
                {
                    sbError.AppendFormat("Fault Message: {0}; ", fex.Message);
                    sbError.AppendFormat("Fault Detail Code: {0}; ", fex.Detail.ErrorCode);
                    sbError.AppendFormat("Fault Detail Message: {0}; ", fex.Detail.Message);
                }
            }
        }

        /// <summary>
        /// Uses the same layout as the general handler, with the fault's own error code and detail
        /// message added.
        /// </summary>
        private static void FaultExceptionErrorHandling(ref Guid targetId, ref Guid sourceId, StringBuilder sbError, FaultException<OrganizationServiceFault> ex)
        {
            sbError.AppendFormat("Source ID: {0}; ", sourceId.ToString("B"));
            sbError.AppendFormat("Target ID: {0}; ", targetId.ToString("B"));
            sbError.AppendFormat("Message: {0}; ", ex.Message);
            sbError.AppendFormat("Detail Code: {0}; ", ex.Detail.ErrorCode);
            sbError.AppendFormat("Detail Message: {0}; ", ex.Detail.Message);
        }

        /// <summary>
        /// Stops the run when the licence is no longer usable, and in the trial once
        /// the bulk operation has reached the trial's merge limit.
        ///
        /// Both cases leave the same state: marged result complete, hasMoreResults
        /// cleared and no targets left.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="mergeTargetEntities"></param>
        /// <param name="hasMoreResults"></param>
        /// <param name="margedResultComplete"></param>
        private void TrialHandling(MergeBulkRequest request, 
                                    ref List<Entity> mergeTargetEntities,
                                    ref bool hasMoreResults, 
                                    ref bool margedResultComplete,
                                    ref bool continueProcessing, ref String stopNote)
        {
            // Both checks run on every call, so a licence that stops being usable ends the run at
            // its next step.
            var licence = LicenseValidation.CheckLicenseResultOnly(OrganizationServiceAsSystem);
            if (!licence.IsUsable)
            {
                continueProcessing = false;
                margedResultComplete = true;
                mergeTargetEntities = null;
                hasMoreResults = false;
                stopNote = "The licence is no longer usable, so no more records were merged. Open the License page.";
            }

            // Runs even when the licence check above has already stopped the run. Both checks set
            // the same outputs.
            if (licence.IsTrial)
            {
                // Counts the closed bulk results of this bulk operation, whether merged or failed.
                // The ids are brought into memory and counted there.
                var mergedCount = new DataContextNoLock(OrganizationServiceAsSystem)
                                    .cow_duplicatedetectionbulkresultSet
                                    .Where(ddbr => ddbr.cow_DuplicateDetectionBulkOperationId != null &&
                                                    ddbr.cow_DuplicateDetectionBulkOperationId.Id == request.BulkOperationId &&
                                                    
                                                    (ddbr.cow_Merged == true || ddbr.cow_MergeFailed == true))
                                    .Select(ddbr => ddbr.cow_duplicatedetectionbulkresultId)
                                    .ToList()
                                    .Count();

                // Each call closes at most one bulk result, and this check runs before that. So
                // once the closed count reaches the trial limit, every later call of the run stops
                // without merging.
                if (mergedCount >= LicenseValidation.MaxMergeRecordsInTrial)
                {
                    continueProcessing = false;
                    margedResultComplete = true;
                    mergeTargetEntities = null;
                    hasMoreResults = false;
                    stopNote = $"The trial merges {LicenseValidation.MaxMergeRecordsInTrial} records per run, and this run has reached that. The remaining pairs stay open; a full licence merges without the limit.";
                }
            }
        }

        /// <summary>
        /// The next target kept in the cache by an earlier retrieve that is still
        /// neither merged nor failed, followed by the id of the one after it (or a
        /// placeholder), or null when the cache holds none.
        /// </summary>
        private List<Entity> TakeCachedTarget(MergeBulkRequest request, ColumnSet columns)
        {
            // Pops ids from the front until one is still open. Each popped id leaves the cache
            // whether it was used or not.
            while (request.Cache != null && request.Cache.NextTargets != null &&
                   request.Cache.NextTargets.Count > 0)
            {
                var nextId = request.Cache.NextTargets[0];
                request.Cache.NextTargets.RemoveAt(0);
                try
                {
                    // Reads the caller's columns plus the two closed flags tested just below.
                    var target = OrganizationServiceAsSystem.Retrieve("cow_duplicatedetectionbulkresult", nextId, new ColumnSet(columns.Columns.Concat(new[] { "cow_merged", "cow_mergefailed" }).ToArray()));
                    if (!target.GetAttributeValue<bool?>("cow_merged").GetValueOrDefault() &&
                        !target.GetAttributeValue<bool?>("cow_mergefailed").GetValueOrDefault())
                    {
                        var result = new List<Entity> { target };
                        if (request.Cache.NextTargets.Count > 0)
                        {
                            // The second entry is a bare entity carrying only an id. In
                            // PerformMergeBulk only its presence matters, because it keeps hasMore
                            // true.
                            result.Add(new Entity("cow_duplicatedetectionbulkresult", request.Cache.NextTargets[0]));
                        }
                        else
                        {
                            // With nothing left in the cache, a new random id still stands in as
                            // the second entry. hasMore therefore stays true, and the next call
                            // finds the cache empty and runs a fresh query.
                            result.Add(new Entity("cow_duplicatedetectionbulkresult", Guid.NewGuid()));
                        }
                        return result;
                    }
                }
                catch (Exception) { /* deleted, or not readable - try the next one */ }
            }
            // Null sends the caller back to a fresh query.
            return null;
        }

        /// <summary>
        /// Take 1 and 2 and sort/filter by specific criterias
        /// </summary>
        /// <returns></returns>
        private List<Entity> GetMergeTargetByDefinedSortOrderAsBulkResultList(MergeBulkRequest request, SortOrderType sortOrderType, OptionalLogger optionalLogger)
        {
            // Returns the candidate targets: open bulk results of this bulk operation, narrowed by
            // the request's FetchXML filter and, when the run is scoped, by having an open pair in
            // scope. Date orderings sort in the query, return two targets and keep a page of ids
            // in the cache. The three ranked orderings read every target and keep the best two by
            // cached per-record values; any other ordering returns all of them in query order.
            optionalLogger.Log("GetMergeTargetByDefinedSortOrderAsBulkResultList");

            List<Entity> mergeTargetEntities;

            //Logical filter
            var queryResults = new QueryExpression(cow_duplicatedetectionbulkresult.EntityLogicalName) { NoLock = true };
            // cow_id is named by its logical name because the ranking step below indexes the
            // entity with it directly.
            queryResults.ColumnSet = new ColumnSet(cow_duplicatedetectionbulkresult.Fields.cow_duplicatedetectionbulkresultId, "cow_id", cow_duplicatedetectionbulkresult.Fields.cow_TypeName, cow_duplicatedetectionbulkresult.Fields.cow_name, cow_duplicatedetectionbulkresult.Fields.cow_CreatedOn);
            queryResults.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, request.BulkOperationId);
            queryResults.Criteria.AddCondition("cow_merged", ConditionOperator.NotEqual, true);
            queryResults.Criteria.AddCondition("cow_mergefailed", ConditionOperator.NotEqual, true);

            // The source table's info is read once per run and kept in the cache.
            var info = request.Cache?.SourceEntityInfo;
            if (info == null)
            {
                optionalLogger.Log("GetSourceEntityInfoFromBulkOperation");
                info = SharedMergeHelpers.GetSourceEntityInfoFromBulkOperation(OrganizationServiceAsSystem, request.BulkOperationId);
                optionalLogger.Log("/GetSourceEntityInfoFromBulkOperation");
                if (request.Cache != null)
                {
                    request.Cache.SourceEntityInfo = info;
                }
            }

            // Uses the cached table info, so later calls skip the bulk operation lookup.
            SharedMergeHelpers.AddSourceFilteringToQuery(OrganizationServiceAsSystem, queryResults, request.MergeOrderFetchXmlFilter, info);

            // When the run is scoped to matched groups, only targets with an open pair
            // inside that scope are read.
            if (MatchScoring.IsScoped(request.MatchedGroups, request.MinScore))
            {
                // An inner join, so a target with no open pair in scope drops out entirely.
                var pairLink = queryResults.AddLink(
                    cow_duplicatedetectionbulkduplicate.EntityLogicalName,
                    cow_duplicatedetectionbulkresult.Fields.cow_duplicatedetectionbulkresultId,
                    cow_duplicatedetectionbulkduplicate.Fields.cow_DuplicateDetectionResultId,
                    JoinOperator.Inner);
                pairLink.EntityAlias = "scopedpair";
                pairLink.LinkCriteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_Merged, ConditionOperator.NotEqual, true);
                pairLink.LinkCriteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_MergeFailed, ConditionOperator.NotEqual, true);
                MatchScoring.AddPairScoping(pairLink.LinkCriteria, request.MatchedGroups, request.MinScore);
                // Without this, a target with several matching pairs would come back once per
                // pair.
                queryResults.Distinct = true;
            }

            if (request.OrderTypeParsed == SortOrderType.CreatedOn ||
                request.OrderTypeParsed == SortOrderType.ModifiedOn)
            {
                // Targets left over from the previous retrieve are used first.
                var cached = TakeCachedTarget(request, queryResults.ColumnSet);
                // A cached hit skips the query entirely, including its sort.
                if (cached != null)
                {
                    return cached;
                }

                // Example: 50 open targets T1 to T50 in date order return T1 and T2, and the cache
                // keeps T2 to T50. The next call then starts from T2 without a query.
                queryResults.PageInfo = new PagingInfo { Count = TargetsPerSort, PageNumber = 1 };
                queryResults.AddOrder(request.OrderTypeParsed == SortOrderType.CreatedOn ? cow_duplicatedetectionbulkduplicate.Fields.cow_CreatedOn : cow_duplicatedetectionbulkduplicate.Fields.cow_ModifiedOn, request.OrderParsed == SortOrder.TimeAscending ? OrderType.Ascending : OrderType.Descending);

                // Id as tiebreak, to keep paging stable
                queryResults.AddOrder(cow_duplicatedetectionbulkduplicate.Fields.cow_ID, OrderType.Ascending);

                var resultDupes = OrganizationServiceAsSystem.RetrieveMultiple(queryResults);

                //fetchXML - take 2 fire only
                mergeTargetEntities = new List<Entity>();
                // Only the first two are returned, and the first is merged now.
                mergeTargetEntities.AddRange(resultDupes.Entities.Take(2));

                if (request.Cache != null)
                {
                    // Skip(1) rather than Skip(2): the second target is kept as the next one to
                    // work on, since this call merges only the first.
                    request.Cache.NextTargets = resultDupes.Entities.Skip(1).Select(e => e.Id).ToList();
                }
            }
            else
            {
                // Every matching target across all pages is read, because ranking needs all of
                // them.
                optionalLogger.Log("Get mergeTargetEntities");
                //fetchXML is limited for now
                mergeTargetEntities = Common.GetAllWithPaging(queryResults, OrganizationServiceAsSystem, optionalLogger);
                optionalLogger.Log("/Get mergeTargetEntities");
            }

            //We need give order criteria to reduce result
            if (sortOrderType != SortOrderType.CreatedOn && sortOrderType != SortOrderType.ModifiedOn)
            {
                var processingList = new List<BulkMergeProcessingRecord>();
                // Collects the record ids and the table name of the targets. The first target's
                // type name is used for the bulk reads of all of them, and it is null when there
                // are no targets.
                var bulkIdsTemp = mergeTargetEntities.Select(mt => Guid.Parse((String)mt["cow_id"])).ToArray();
                var type = mergeTargetEntities.Select(mt => (String)mt[cow_duplicatedetectionbulkresult.Fields.cow_TypeName]).FirstOrDefault();

                if (sortOrderType == SortOrderType.Activities)
                {
                    // The cache was made non-null in PerformMergeBulk. Only ids without a value
                    // are requested, each of them once.
                    bulkIdsTemp = bulkIdsTemp.Distinct().Where(id => !request.Cache.ActivityCountCache.ContainsKey(id)).ToArray();
                }
                else if (sortOrderType == SortOrderType.FilledFields)
                {
                    bulkIdsTemp = bulkIdsTemp.Distinct().Where(id => !request.Cache.FilledFieldCountCache.ContainsKey(id)).ToArray();
                }
                else if (sortOrderType == SortOrderType.DataQualityScore)
                {
                    // Only the ids whose score is not cached yet are fetched.
                    bulkIdsTemp = bulkIdsTemp.Distinct().Where(id => !request.Cache.QualityScoreCache.ContainsKey(id)).ToArray();
                }

                // One bulk read for all the missing ids.
                FillMissingCache(sortOrderType, type, bulkIdsTemp, request.Cache, request.TargetPrimaryIdAttribute);



                // An id the bulk read gave no value for ranks with a count of 0, or as unscored
                // under the quality-score ordering.
                foreach (var mt in mergeTargetEntities)
                {
                    var bulkResultTemp = mt.ToEntity<cow_duplicatedetectionbulkresult>();
                    var idTemp = Guid.Parse(bulkResultTemp.cow_id);
                    var qualityScore = CachedScore(request, idTemp);

                    processingList.Add(new BulkMergeProcessingRecord
                    {
                        BulkResult = bulkResultTemp,
                        ActivityCount = sortOrderType == SortOrderType.Activities && request.Cache.ActivityCountCache.ContainsKey(idTemp) ? request.Cache.ActivityCountCache[idTemp] : 0,
                        FilledFieldsCount = sortOrderType == SortOrderType.FilledFields && request.Cache.FilledFieldCountCache.ContainsKey(idTemp) ? request.Cache.FilledFieldCountCache[idTemp] : 0,
                        QualityScore = sortOrderType == SortOrderType.DataQualityScore ? qualityScore : int.MinValue,
                        HasQualityScore = sortOrderType == SortOrderType.DataQualityScore && qualityScore != int.MinValue,
                        CreatedOn = bulkResultTemp.cow_CreatedOn,
                        RecordId = idTemp
                    });

                }

                switch (sortOrderType)
                {
                    case SortOrderType.Activities:
                        // LINQ's OrderBy is stable, so ties keep their query order.
                        processingList = request.OrderParsed == SortOrder.CountAscending ? processingList.OrderBy(r => r.ActivityCount).Take(2).ToList() : processingList.OrderByDescending(r => r.ActivityCount).Take(2).ToList();

                        break;
                    case SortOrderType.FilledFields:
                        processingList = request.OrderParsed == SortOrder.CountAscending ? processingList.OrderBy(r => r.FilledFieldsCount).Take(2).ToList() : processingList.OrderByDescending(r => r.FilledFieldsCount).Take(2).ToList();

                        break;
                    case SortOrderType.DataQualityScore:
                        processingList = ByQualityScore(processingList, request.OrderParsed).Take(2).ToList();
                        break;
                }

                // Only the bulk result rows are kept; the computed values stay in the cache for
                // the next call.
                mergeTargetEntities = processingList.Select(pl => (Entity)pl.BulkResult).ToList();
            }

            optionalLogger.Log("/GetMergeTargetByDefinedSortOrderAsBulkResultList");
            return mergeTargetEntities;
        }

        /// <summary>
        /// Brings the cache up to date for the given source ids and reports whether the caller may
        /// read values from it. False means the caller reads each value per record instead.
        /// </summary>
        private bool UseCachedSourceCounts(MergeBulkRequest request, SortOrderType sortOrderType, String schemaName, List<Guid> sourceIds)
        {
            // Only the activity-count, filled-fields and data-quality orderings read a
            // per-record value that can be cached; the filled-fields and data-quality
            // reads also need the table's primary id attribute.
            if (request.Cache == null || String.IsNullOrEmpty(schemaName))
            {
                return false;
            }
            if (sortOrderType != SortOrderType.Activities &&
                sortOrderType != SortOrderType.FilledFields &&
                sortOrderType != SortOrderType.DataQualityScore)
            {
                return false;
            }
            if ((sortOrderType == SortOrderType.FilledFields || sortOrderType == SortOrderType.DataQualityScore) &&
                String.IsNullOrEmpty(request.TargetPrimaryIdAttribute))
            {
                return false;
            }

            // The dictionary that answers for this ordering.
            var cache = sortOrderType == SortOrderType.FilledFields
                            ? request.Cache.FilledFieldCountCache
                            : sortOrderType == SortOrderType.DataQualityScore
                                ? request.Cache.QualityScoreCache
                                : request.Cache.ActivityCountCache;
            // Example: sources A, B and A, with B already cached, request only A, and only once.
            var missingCacheIds = sourceIds.Distinct().Where(id => !cache.ContainsKey(id)).ToArray();
            FillMissingCache(sortOrderType, schemaName, missingCacheIds, request.Cache, request.TargetPrimaryIdAttribute);
            return true;
        }

        /// <summary>
        /// A missing id counts as 0, the same as a record the bulk read found nothing for.
        /// </summary>
        private static int CachedCount(Dictionary<Guid, int> cache, Guid recordId)
        {
            return cache.ContainsKey(recordId) ? cache[recordId] : 0;
        }

        /// <summary>
        /// int.MinValue marks that no score is known, and ByQualityScore puts such records last.
        /// </summary>
        private static int CachedScore(MergeBulkRequest request, Guid recordId)
        {
            return request.Cache == null || !request.Cache.QualityScoreCache.ContainsKey(recordId)
                   ? int.MinValue
                   : request.Cache.QualityScoreCache[recordId];
        }

        /// <summary>
        /// Records ordered by data quality score in the given direction, with an
        /// unscored record below every scored one and the created date and id as
        /// the last resort.
        /// </summary>
        private static IEnumerable<BulkMergeProcessingRecord> ByQualityScore(List<BulkMergeProcessingRecord> records, SortOrder order)
        {
            // Unscored records get the key 1, so they sort after every scored record in either
            // direction.
            var ordered = records.OrderBy(r => r.HasQualityScore ? 0 : 1);

            ordered = order == SortOrder.CountAscending
                          ? ordered.ThenBy(r => r.QualityScore)
                          : ordered.ThenByDescending(r => r.QualityScore);

            // Example, descending: scores 95, 80 and one unscored record give 95, 80, then the
            // unscored one. Equal scores fall back to the earlier created date and then the
            // smaller id, and a missing date sorts last.
            return ordered.ThenBy(r => r.CreatedOn ?? DateTime.MaxValue)
                          .ThenBy(r => r.RecordId);
        }

        /// <summary>
        /// The ids of the records the user has marked as not a duplicate of the
        /// given record.
        /// </summary>
        private HashSet<String> DismissedPartners(String entity, String recordId)
        {
            // Blank input gives an empty set, so no exclusion conditions are added.
            if (String.IsNullOrWhiteSpace(entity) || String.IsNullOrWhiteSpace(recordId))
            {
                return new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            }
            // Built once per instance and reused across targets and calls.
            if (suppression == null)
            {
                suppression = new NotDuplicateSuppression(OrganizationServiceAsSystem);
            }
            return suppression.PartnerIds(entity, recordId);
        }

        /// <summary>
        /// Refuses the run when the table has no data quality score column, before
        /// any pair is merged.
        ///
        /// The answer is remembered in the cache, so the column is looked up once
        /// per table.
        /// </summary>
        private void RefuseIfTableHasNoScore(MergeDataCache cache, String recordType)
        {
            // A blank type is let through unchecked.
            if (String.IsNullOrWhiteSpace(recordType))
            {
                return;
            }
            // A cached true returns at once. A cached false falls through to the throw without
            // another lookup.
            if (cache != null && cache.TableHasQualityScoreColumn is bool known)
            {
                if (known)
                {
                    return;
                }
            }
            else
            {
                // Looked up once and stored in the cache, whether true or false.
                var hasScore = SharedMergeHelpers.HasQualityScoreColumn(OrganizationServiceAsSystem, recordType);
                if (cache != null)
                {
                    cache.TableHasQualityScoreColumn = hasScore;
                }
                if (hasScore)
                {
                    return;
                }
            }

            // Thrown as a plugin exception, so the message reaches the user and the step stops
            // before any merge.
            throw new InvalidPluginExecutionException(
                $"'{recordType}' has no data quality score, so the surviving record cannot be chosen by it. Turn on data quality scoring for this table, or pick a different way to choose which record is kept.");
        }

        /// <summary>
        /// Fills whatever is still missing from the cache, for the ordering that is
        /// in use and only the ids it has not counted yet.
        /// </summary>
        private void FillMissingCache(SortOrderType sortOrderType, String type, System.Guid[] missingCacheIds, MergeDataCache cache, String primaryIdAttribute)
        {
            // Nothing missing means no service call is made.
            if (missingCacheIds.Length == 0)
            {
                return;
            }

            if (sortOrderType == SortOrderType.Activities)
            {
                // Existing entries are never overwritten, and an id the bulk read returns no value
                // for stays missing.
                foreach (var kv in SharedMergeHelpers.GetActivityCountBulk(OrganizationServiceAsSystem, type, missingCacheIds))
                {
                    if (!cache.ActivityCountCache.ContainsKey(kv.Key))
                    {
                        cache.ActivityCountCache[kv.Key] = kv.Value;
                    }
                }
            }
            else if (sortOrderType == SortOrderType.FilledFields)
            {
                foreach (var kv in SharedMergeHelpers.GetFilledFieldsBulk(OrganizationServiceAsSystem,
                                                                          type,
                                                                          missingCacheIds,
                                                                          primaryIdAttribute))
                {
                    if (!cache.FilledFieldCountCache.ContainsKey(kv.Key))
                    {
                        cache.FilledFieldCountCache[kv.Key] = kv.Value;
                    }
                }
            }
            else if (sortOrderType == SortOrderType.DataQualityScore)
            {
                // Checked before the score read, so a table without the column fails with the
                // readable message.
                RefuseIfTableHasNoScore(cache, type);

                foreach (var kv in SharedMergeHelpers.GetQualityScoresBulk(OrganizationServiceAsSystem,
                                                                           type,
                                                                           missingCacheIds,
                                                                           primaryIdAttribute))
                {
                    if (!cache.QualityScoreCache.ContainsKey(kv.Key))
                    {
                        cache.QualityScoreCache[kv.Key] = kv.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Temp class for pagination during process
        /// </summary>
        private class BulkMergeProcessingRecord
        {
            /// <summary>
            /// A temporary holder used only for ranking. Target rows fill BulkResult, pair rows
            /// fill BulkDuplicate, and only the value for the active ordering is set.
            /// </summary>
            public cow_duplicatedetectionbulkresult BulkResult { get; set; }
            public cow_duplicatedetectionbulkduplicate BulkDuplicate { get; set; }
            public int ActivityCount { get; set; }
            public int FilledFieldsCount { get; set; }
            /// <summary>
            /// int.MinValue when no score applies; HasQualityScore says whether QualityScore holds
            /// a real score.
            /// </summary>
            public int QualityScore { get; set; }
            public bool HasQualityScore { get; set; }
            public DateTime? CreatedOn { get; set; }
            public Guid RecordId { get; set; }
        }

    }
}
