/*
 * Merges a duplicate (source) record into a kept (target) record: it copies field values, moves
 * one-to-many children and many-to-many links to the target, then closes the source and records
 * the outcome in a merge history. PerformMerge resets per-run state, writes marker rows, builds
 * the field update and hands over to ApplyMerge. ApplyMerge runs the update, the related-record
 * moves, the stamp, the deactivation and the marker cleanup, in that order. Moves run under a time
 * budget, and whatever is not moved goes into the history's remaining work, which MoveRest later
 * replays. Further methods flag bulk duplicate and bulk result rows as merged, failed or reopened,
 * and static helpers manage the merge marker rows.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Holds the state of one merge at a time in instance fields (history, start time, left-behind
    /// flags, measured cost per record), so one instance cannot run two merges at once.
    /// PerformMerge and MoveRest set these fields at the start and clear them in their finally
    /// blocks.
    /// </summary>
    public class CommonMergeLogic
    {
        /// <summary>
        /// orgServiceAsSystem does every read, move, close and bookkeeping write. orgService is
        /// used only for writing the merged field values onto the target, so that update runs under
        /// whatever identity the caller gave that service.
        /// </summary>
        private IOrganizationService orgServiceAsSystem;
        private IOrganizationService orgService;
        private ITracingService tracingService;
        private IExecutionContext executionContext;
        /// <summary>
        /// Never null after construction: a missing value becomes settings with no bypass and
        /// LegacyOnPremise set.
        /// </summary>
        private readonly BypassExecutionSettings bypassSettings;
        private readonly OptionalLogger optionalLogger;
        private readonly MergeDataCache cache;

        // What this merge is being recorded as in the merge history.
        public int HistoryFlow { get; set; } = MergeHistoryRecorder.FlowManual;

        // Whether this merge gets a merge history record at all.
        public bool KeepHistory { get; set; } = true;

        // The time one merge may spend moving related records (reparenting and associations); what is left after it stays
        // on the merged record for the background Move the rest action.
        public TimeSpan RelatedLinksBudget { get; set; } = DefaultRelatedLinksBudget;
        /// <summary>
        /// Ninety seconds, counted from ExecutionStartedUtc when that is set, so time the driving
        /// run has already spent comes off this budget.
        /// </summary>
        public static readonly TimeSpan DefaultRelatedLinksBudget = TimeSpan.FromSeconds(90);

        // Whether the budget applies at all, and what "now" is.
        public bool LinksTimeLimit { get; set; } = true;
        /// <summary>
        /// Every budget check and slice timing reads Clock, so replacing it changes all time
        /// decisions together. The metadata cache reads DateTime.UtcNow directly and does not
        /// follow it.
        /// </summary>
        public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

        // Tables the platform's own merge can move all related records for.
        private static readonly string[] PlatformMergeTables = new string[] { "account", "contact", "lead", "incident" };

        // Related tables the merge never moves.
        private static readonly HashSet<string> NeverMovedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "post", "postregarding", "postrole", "postfollow", "customeraddress",
            "asyncoperation", "workflowlog", "processsession", "bulkdeletefailure",
            "duplicaterecord",
            "syncerror",
            "principalobjectattributeaccess", "userentityinstancedata", "mailboxtrackingfolder", "sharepointdocument",
            "activitypointer"
        };

        // Metadata for an entity only changes when the schema changes, but a bulk run merges many records of one entity.
        public static readonly TimeSpan MetadataCacheLifetime = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Shared by every instance in the process, keyed case-insensitively by table name. An
        /// entry older than MetadataCacheLifetime is fetched again, and ClearMetadataCache empties
        /// the whole cache.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<DateTime, RetrieveEntityResponse>> metadataCache
            = new System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<DateTime, RetrieveEntityResponse>>(StringComparer.OrdinalIgnoreCase);

        // Primary-id column names per table, asked once and kept.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> PrimaryIdColumns
            = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// IsDuplicateKeyFault compares fault error codes against this value. An association that
        /// fails with it may mean the kept record already has the link.
        /// </summary>
        public const int DuplicateRecordErrorCode = -2147220937;

        /// <summary>
        /// Page size for the paged reads in LinkedIds and RetrieveAllIds.
        /// </summary>
        private const int IntersectPageSize = 5000;

        /// <summary>
        /// Both services are required and throw ArgumentNullException when null. The tracing
        /// service, execution context and logger may be null; every use of the logger and the
        /// context checks for null first.
        /// </summary>
        public CommonMergeLogic(
            IOrganizationService orgServiceAsSystem,
            IOrganizationService orgService,
            ITracingService tracingService,
            IExecutionContext executionContext,
            BypassExecutionSettings bypassSettings,
            OptionalLogger optionalLogger,
            MergeDataCache cache = null
        )
        {
            this.orgServiceAsSystem = orgServiceAsSystem ?? throw new ArgumentNullException("orgServiceAsSystem");
            this.orgService = orgService ?? throw new ArgumentNullException("orgService");
            this.tracingService = tracingService;
            this.executionContext = executionContext;
            // A missing settings object means nothing is bypassed. In particular, BypassSync false
            // means marker rows are written and deleted.
            this.bypassSettings = bypassSettings ?? new BypassExecutionSettings() { BypassAsync = false, BypassFlows = false, BypassSync = false, LegacyOnPremise = true };
            this.optionalLogger = optionalLogger;
            this.cache = cache ?? new MergeDataCache();
        }

        // What a bulk merge passes in before merging, so that the merge history is told about it explicitly.
        public Guid? HistoryBulkOperationId { get; set; }
        /// <summary>
        /// When set, it replaces the system service for starting the merge history and for reading
        /// the platform-merge setting.
        /// </summary>
        public IOrganizationService HistoryService { get; set; }
        /// <summary>
        /// A non-empty value here wins over the initiating user of the execution context as the one
        /// who merged.
        /// </summary>
        public Guid? HistoryMergedBy { get; set; }

        /// <summary>
        /// The service used for the history and for settings reads: HistoryService when it is set,
        /// otherwise the system service.
        /// </summary>
        private IOrganizationService SystemService => HistoryService ?? orgServiceAsSystem;

        // When the run that drives this merge started; the budget counts from it.
        public DateTime? ExecutionStartedUtc { get; set; }

        /// <summary>
        /// Set only while PerformMerge or MoveRest runs, and null when KeepHistory is false. Every
        /// history write in the move methods therefore uses ?. and does nothing when there is no
        /// history.
        /// </summary>
        private MergeHistoryRecorder history;
        /// <summary>
        /// Null means no time limit. NextSliceSize and the other budget checks then fall back to
        /// their untimed behaviour, and SecondsLeft must not be called.
        /// </summary>
        private DateTime? mergeStartedAt;
        /// <summary>
        /// Makes sure the "budget used up" line is logged and added to the history at most once per
        /// run.
        /// </summary>
        private bool linksBudgetSaid;
        // Whether related records were left behind, and whether this is a Move the rest run.
        private bool leftBehind;
        /// <summary>
        /// True during MoveRest. It suppresses the per-table "not moved, out of time" history
        /// lines, since the rest run works from work already recorded.
        /// </summary>
        private bool restRun;

        // Slice sizes for moving related records: timed under the budget, untimed without it, and a small probe slice first.
        public const int TimedSliceSize = 250;
        /// <summary>
        /// Upper bound on a slice when there is no time limit; NextSliceSize aims each untimed
        /// slice at about UntimedSliceSeconds.
        /// </summary>
        public const int UntimedSliceSize = 1000;
        /// <summary>
        /// Size of the first slice of each table under a timer, and of any slice before a cost per
        /// record is known.
        /// </summary>
        public const int ProbeSliceSize = 25;
        /// <summary>
        /// The smallest slice worth starting under a timer, unless fewer records than this are
        /// left. Without a timer it is the size of each table's first slice.
        /// </summary>
        public const int MinSliceSize = 10;
        /// <summary>
        /// Under a timer, a slice may be planned to use at most this share of the seconds left.
        /// </summary>
        private const double SliceShareOfTimeLeft = 0.5;
        /// <summary>
        /// When fewer seconds than this remain, MergeOneToMany does not start another table.
        /// </summary>
        private const double TableStartReserveSeconds = 2;
        /// <summary>
        /// Target duration in seconds for one untimed slice.
        /// </summary>
        private const double UntimedSliceSeconds = 60;
        /// <summary>
        /// Seconds one record cost in the last slice: slice time divided by slice count. It is 0
        /// (unknown) at the start of every run, and after any measured slice it is at least 1e-06.
        /// </summary>
        private double secondsPerRecord;

        /// <summary>
        /// Set after a successful merge only when related records were left behind and a written
        /// history holds remaining work. These point the caller at the history to run Move the rest
        /// on.
        /// </summary>
        public Guid? LeftForLaterHistoryId { get; private set; }
        public string LeftForLaterName { get; private set; }

        /// <summary>
        /// Always false without a timer. With one, true as soon as the elapsed time since
        /// mergeStartedAt reaches RelatedLinksBudget.
        /// </summary>
        private bool OutOfTimeForLinks()
        {
            return mergeStartedAt.HasValue && ((Clock() - mergeStartedAt.Value) >= RelatedLinksBudget);
        }

        /// <summary>
        /// Goes negative once the budget is overrun. Every caller checks mergeStartedAt first,
        /// because .Value throws when it is null.
        /// </summary>
        private double SecondsLeft()
        {
            return (RelatedLinksBudget - (Clock() - mergeStartedAt.Value)).TotalSeconds;
        }

        // The size of the next slice, or 0 if the time left is already gone. The first slice of a table is a probe; the
        // slices after it are sized by what a record was seen to cost.
        private int NextSliceSize(int left, bool firstOfTable)
        {
            // Untimed path. The first slice of a table, or any slice with no known cost, gets
            // MinSliceSize. Later slices get about 60 seconds' worth, capped at UntimedSliceSize.
            // Example: at 0.2 s per record, floor(60 / 0.2) = 300; at 0.05 s, floor gives 1200,
            // which is capped to 1000.
            if (!mergeStartedAt.HasValue)
            {
                // Without a time limit a slice is sized so that it takes about a minute.
                int sizeNoTimer = UntimedSliceSize;
                if (firstOfTable || secondsPerRecord <= 0)
                    sizeNoTimer = MinSliceSize;
                else
                    sizeNoTimer = (int)Math.Min(sizeNoTimer, Math.Max(1, Math.Floor(UntimedSliceSeconds / secondsPerRecord)));

                return Math.Min(left, sizeNoTimer);
            }

            // Any time past the budget yields 0, which makes the caller record the rest of the
            // table as left for later.
            double secondsLeft = SecondsLeft();
            if (secondsLeft <= 0)
                return 0;

            // A slice may spend at most half of what is left.
            int size = TimedSliceSize;
            // Example: 40 s left at 0.1 s per record gives floor(40 × 0.5 / 0.1) = 200, below the
            // 250 cap, so the slice is 200.
            if (secondsPerRecord > 0)
                size = (int)Math.Min(size, Math.Floor(secondsLeft * SliceShareOfTimeLeft / secondsPerRecord));
            // The first slice of a table is cut to 25 to measure this table's cost before larger
            // slices; with no cost known yet, every slice stays at 25.
            if (firstOfTable || secondsPerRecord <= 0)
                size = Math.Min(size, ProbeSliceSize);
            size = Math.Min(size, left);
            // A slice smaller than MinSliceSize is refused unless fewer records than that remain.
            // Example: 1 s left at 0.1 s per record gives 5; with 100 records left, 5 < min(10,
            // 100) = 10, so 0 is returned. With 8 records left and a computed size of 8, 8 >=
            // min(10, 8), so the slice runs.
            return size >= Math.Min(MinSliceSize, left) ? size : 0;
        }

        // The time left is not enough to start another table.
        private bool NoTimeToStartTable()
        {
            // False without a timer. With one, true when less than TableStartReserveSeconds (2 s)
            // of the budget is left.
            return mergeStartedAt.HasValue && SecondsLeft() < TableStartReserveSeconds;
        }

        // Says once per run that the budget is used up; what was left behind is logged a line at a time already.
        private void SayOutOfTime()
        {
            // Set on every call, since ApplyMerge and RememberLeftForLater read it to decide
            // whether anything was left; only the logging below is limited to once.
            leftBehind = true;
            if (linksBudgetSaid)
                return;
            linksBudgetSaid = true;
            optionalLogger?.Log("Merge: related-records time budget (" + RelatedLinksBudget.TotalSeconds + " s) used up - the rest stays on the merged record");
            // During a rest run no history line is added, because the history already explains the
            // first cut.
            if (!restRun)
                history?.Log.NotMoved.Add("Too many related records to move within one merge: after " + ((int)RelatedLinksBudget.TotalSeconds) + " seconds the merge stopped moving them so that it could finish inside the platform's time limit. The rest are still on the merged record - use \"Move the rest\" on this merge in Merge History to move them in the background.");
        }

        /// <summary>
        /// Records a one-to-many table and its lookup column in the history's remaining work, which
        /// MoveRest reads back. A null count is logged as "the rest".
        /// </summary>
        private void LeftForLater(string entity, string attribute, int? count = null)
        {
            SayOutOfTime();
            history?.Remaining.AddOneToMany(entity, attribute);
            if (!restRun)
                history?.Log.NotMoved.Add(entity + " (" + attribute + "): " + (count.HasValue ? count.Value + " record(s)" : "the rest") + " still on the merged record - out of time.");
        }

        /// <summary>
        /// The many-to-many counterpart of LeftForLater: the whole intersect table is recorded as
        /// remaining, since MoveRest re-reads all of its links anyway.
        /// </summary>
        private void LinksLeftForLater(string intersectEntity, string what)
        {
            SayOutOfTime();
            history?.Remaining.AddManyToMany(intersectEntity);
            if (!restRun)
                history?.Log.NotMoved.Add(what + ": the rest of the links are still on the merged record - out of time.");
        }

        // Merges the source record into the target: fields, related records, then deactivates the source.
        public void PerformMerge(string schemaName, Guid targetId, Guid sourceId, bool includeRelated, string[] fields, int inactiveState, int inactiveStatus, OneToManyRelationship[] includeOneToMany, string[] includeManyToMany, bool forceFieldOverwrite)
        {
            // The ContainsKey check keeps Add from failing when a second merge runs in the same
            // execution context.
            if (executionContext != null && !executionContext.SharedVariables.ContainsKey("DD_Merging"))
            {
                executionContext.SharedVariables.Add("DD_Merging", "true");
            }

            // Example: a driving run that started 30 s ago leaves 60 s of the 90 s budget for
            // moving related records. With LinksTimeLimit false, mergeStartedAt stays null and no
            // time limit applies.
            mergeStartedAt = LinksTimeLimit ? ((DateTime?)(ExecutionStartedUtc ?? Clock())) : null;
            // Per-run state is reset here because the same instance may be reused for a further
            // merge. A stale leftBehind would otherwise make the next merge look cut short.
            linksBudgetSaid = false;
            leftBehind = false;
            restRun = false;
            secondsPerRecord = 0;
            LeftForLaterHistoryId = null;
            LeftForLaterName = null;

            optionalLogger?.Log("Adding merge tracing records");
            // Marker rows for both records are written before anything changes, and ApplyMerge
            // deletes them at the end. AddMergeRecord writes nothing when BypassSync is set.
            AddMergeRecord(orgServiceAsSystem, new EntityReference(schemaName, targetId), this.bypassSettings);
            AddMergeRecord(orgServiceAsSystem, new EntityReference(schemaName, sourceId), this.bypassSettings);
            optionalLogger?.Log("/Adding merge tracing records");

            if (schemaName == null)
            {
                throw new ArgumentException("schemaName");
            }
            if (fields == null)
            {
                throw new ArgumentException("fields");
            }
            // The tracking columns are never taken from the merged record.
            fields = MergeTracking.WithoutTrackingColumns(fields);

            // With KeepHistory false the history stays null, and every history call below and in
            // the move methods is skipped.
            history = KeepHistory
                ? MergeHistoryRecorder.Begin(SystemService, optionalLogger, schemaName, targetId, sourceId)
                : null;

            // The source and the target are read with only the named fields, so source.Attributes
            // holds at most those fields.
            ColumnSet columnSet = new ColumnSet();
            columnSet.AddColumns(fields);

            optionalLogger?.Log(string.Format("Retrieving source record. {0} ID {1}", schemaName, sourceId));
            Entity source = this.orgServiceAsSystem.Retrieve(schemaName, sourceId, columnSet);
            optionalLogger?.Log("/Retrieving source record");

            Entity targetEntityToUpdate = new Entity(schemaName) { Id = targetId };

            Entity targetBeforeMerge = null;    // the kept record, as it stood when the merge began - for the 'before' values of every named field

            // Without overwrite, a source value is copied only where the target has no value or
            // null. Example: target phone null and source phone set copies the phone; a target
            // email that is already set is kept.
            if (!forceFieldOverwrite)
            {
                optionalLogger?.Log(string.Format("/No overwrite. Retrieving target {0} ID {1}", schemaName, targetId));
                Entity target = this.orgServiceAsSystem.Retrieve(schemaName, targetId, columnSet);
                optionalLogger?.Log("Target retrieved");

                targetBeforeMerge = target;

                foreach (string key in source.Attributes.Keys)
                {
                    if (!target.Attributes.ContainsKey(key) || target[key] is null)
                        targetEntityToUpdate[key] = source[key];
                }
            }
            else
            {
                // With overwrite, every named field is written. A field the source does not return
                // is written as null, which clears the target's value.
                foreach (var attributeToOverwrite in fields)
                    targetEntityToUpdate[attributeToOverwrite] = source.Attributes.ContainsKey(attributeToOverwrite) ? source[attributeToOverwrite] : null;

                // The full history needs the kept record as it stands now when every named field is overwritten.
                if (history != null && history.Full && fields.Length > 0)
                    targetBeforeMerge = this.orgServiceAsSystem.Retrieve(schemaName, targetId, columnSet);
            }

            // Must run before the update in ApplyMerge, since it compares the update with the
            // target's values from before the merge.
            history?.RecordFieldChanges(targetBeforeMerge, targetEntityToUpdate);

            // Example: with HistoryMergedBy unset or Guid.Empty, the initiating user of the
            // context is recorded, or null when there is no context.
            Guid? mergedBy = (HistoryMergedBy is Guid cn && cn != Guid.Empty) ? HistoryMergedBy
                    : executionContext?.InitiatingUserId;
            // The header is written before any change, so a failure partway through still has a
            // history row for Fail to mark.
            history?.WriteHeader(HistoryFlow, mergedBy, HistoryBulkOperationId);

            try
            {
                // RememberLeftForLater must run before the finally block clears history, because
                // it reads the history's id, name and remaining work.
                ApplyMerge(schemaName, targetId, sourceId, includeRelated, inactiveState, inactiveStatus, includeOneToMany, includeManyToMany, targetEntityToUpdate);
                history?.Finish();
                RememberLeftForLater();
            }
            catch (Exception ex)
            {
                // The failure is recorded in the history and the exception rethrown unchanged.
                history?.Fail(ex);
                throw;
            }
            finally
            {
                // Cleared so that a later call on this instance never writes into this merge's
                // history or reads this merge's start time.
                history = null;
                mergeStartedAt = null;
            }
        }

        // Keeps which merge history the related records left behind belong to.
        private void RememberLeftForLater()
        {
            // Example: records left behind but no written history (KeepHistory false) sets nothing
            // here; ApplyMerge has already thrown in that case.
            if (leftBehind && history != null && history.Written && !history.Remaining.IsEmpty)
            {
                LeftForLaterHistoryId = history.HistoryId;
                LeftForLaterName = history.Name;
            }
        }

        // Moves the related records an earlier merge left behind.
        public void MoveRest(MergeHistoryRecorder recorder, Helpers.RemainingWork rest)
        {
            // The recorder is required, since it supplies the table and both record ids. Empty or
            // null remaining work returns before any marker row is written.
            if (recorder == null)
                throw new ArgumentNullException(nameof(recorder));
            if (rest == null || rest.IsEmpty)
                return;

            if (executionContext != null && !executionContext.SharedVariables.ContainsKey("DD_Merging"))
                executionContext.SharedVariables.Add("DD_Merging", "true");

            string entity = recorder.EntityName;
            // The rest run writes into the existing recorder instead of starting a new history,
            // and restRun keeps the per-table "out of time" lines out of it.
            history = recorder;
            // The rest run gets a fresh budget, counted like PerformMerge's from
            // ExecutionStartedUtc when that is set.
            mergeStartedAt = LinksTimeLimit ? ((DateTime?)(ExecutionStartedUtc ?? Clock())) : null;
            linksBudgetSaid = false;
            leftBehind = false;
            restRun = true;
            secondsPerRecord = 0;

            // Merge markers, so that the related records' own plugins treat this as a merge.
            AddMergeRecord(orgServiceAsSystem, new EntityReference(entity, recorder.TargetId), this.bypassSettings);
            AddMergeRecord(orgServiceAsSystem, new EntityReference(entity, recorder.SourceId), this.bypassSettings);

            try
            {
                RetrieveEntityResponse metadataResponse = RelationshipMetadata(entity);
                // Only table and column are filled in. MergeOneToMany matches these against the
                // live metadata by exactly those two values, so a relationship removed since the
                // first run is skipped.
                OneToManyRelationship[] includeOneToMany = rest.OneToMany.Select(r => new OneToManyRelationship { ReferencingEntity = r.Entity, ReferencingAttribute = r.Attribute }).ToArray();
                // The same one-to-many then many-to-many order as a normal merge. Anything that
                // runs out of time again is recorded as remaining once more through LeftForLater
                // and LinksLeftForLater.
                MergeOneToMany(entity, recorder.TargetId, recorder.SourceId, metadataResponse, includeOneToMany);
                MergeManyToMany(entity, recorder.TargetId, recorder.SourceId, metadataResponse, rest.ManyToMany.ToArray());
            }
            finally
            {
                DeleteMergeRecord(orgServiceAsSystem, new EntityReference(entity, recorder.TargetId), this.bypassSettings);
                DeleteMergeRecord(orgServiceAsSystem, new EntityReference(entity, recorder.SourceId), this.bypassSettings);
                history = null;
                mergeStartedAt = null;
            }
        }

        /// <summary>
        /// The order matters: field update, related records, the left-behind check, history
        /// details, stamp, deactivation, then marker cleanup. The check throws before the source is
        /// touched, so the source is never deactivated while records that cannot be moved later
        /// remain on it.
        /// </summary>
        private void ApplyMerge(string schemaName, Guid targetId, Guid sourceId, bool includeRelated, int inactiveState, int inactiveStatus, OneToManyRelationship[] includeOneToMany, string[] includeManyToMany, Entity targetEntityToUpdate)
        {
            // The kept record's fields are written before its related records move.
            if (targetEntityToUpdate.Attributes?.Count > 0)
            {
                optionalLogger?.Log("Updating target");
                // The only write that goes through the caller's service instead of the system
                // service.
                Common.UpdateWithOptionalBypass(this.orgService, bypassSettings, targetEntityToUpdate, optionalLogger);
                // Tells the history that the field values are now on the target, so a later
                // failure is recorded with the fields already changed.
                history?.MarkFieldsWritten();
                optionalLogger?.Log("/Updating target");
            }

            bool platformMergedChildren = false;
            if (includeRelated)
            {
                optionalLogger?.Log("Merging related");
                RetrieveEntityResponse metadataResponse = RelationshipMetadata(schemaName);

                // The platform merge is chosen only when the table is in PlatformMergeTables,
                // every movable relationship is included, and the merge.platformmerge setting is
                // on (false when unset). The setting is read only when the first two checks pass.
                platformMergedChildren = PlatformMergesAllChildren(schemaName)
                    && AllRelationshipsIncluded(metadataResponse, includeOneToMany, includeManyToMany)
                    && Helpers.DqaSettings.GetBool(SystemService, "merge.platformmerge", false);

                // In that case nothing is moved here; the MergeRequest in
                // DeactivateSourceAndMarkMerged moves the related records.
                if (platformMergedChildren)
                {
                    optionalLogger?.Log("Related records: left to the platform merge");
                    history?.NotUndoable("Merged with the standard Dynamics 365 merge (Merge History settings), which does not record which related records it moved and sets a Master ID that cannot be cleared.");
                }
                else
                {
                    optionalLogger?.Log("MergeOneToMany (reparent)");
                    MergeOneToMany(schemaName, targetId, sourceId, metadataResponse, includeOneToMany);
                    optionalLogger?.Log("/MergeOneToMany");
                    optionalLogger?.Log("MergeManyToMany (reparent)");
                    MergeManyToMany(schemaName, targetId, sourceId, metadataResponse, includeManyToMany);
                    optionalLogger?.Log("/MergeManyToMany");
                }
                optionalLogger?.Log("/Merging related");
            }

            // Related records left behind can only be moved later from a written merge history.
            if (leftBehind)
            {
                // Reached only when a move ran out of time. Without a written history there is
                // nowhere to record the remaining work, so the merge stops with the source still
                // active.
                if (history == null || !history.Written)
                    throw new InvalidPluginExecutionException(LeftBehindWithoutHistory);
            }

            // The details and the changed mark are written after the moves, so they include every
            // move log entry, and before the stamp and the deactivation.
            history?.WriteDetails();
            history?.MarkChanged();

            // The kept record is stamped with the merge before the merged record is deactivated.
            MergeTracking.Stamp(orgServiceAsSystem, bypassSettings, optionalLogger, schemaName, sourceId, targetId);

            optionalLogger?.Log("Deactivating source");
            // platformMergedChildren tells the deactivation to run the platform MergeRequest
            // instead of only closing the source.
            DeactivateSourceAndMarkMerged(schemaName, sourceId, inactiveState, inactiveStatus, targetId, platformMergedChildren);

            optionalLogger?.Log("/Deactivating source");

            optionalLogger?.Log("Deleting merge info");
            // Markers come off only after deactivation, so the source's own plugins still see a
            // merge in progress while it is closed.
            DeleteMergeRecord(orgServiceAsSystem, new EntityReference(schemaName, targetId), this.bypassSettings);
            DeleteMergeRecord(orgServiceAsSystem, new EntityReference(schemaName, sourceId), this.bypassSettings);
            optionalLogger?.Log("/Deleting merge info");
        }

        public static bool PlatformMergesAllChildren(string schemaName)
        {
            // Exact, case-sensitive match against the four names. Example: "account" returns true,
            // "Account" returns false.
            return PlatformMergeTables.Contains(schemaName);
        }

        // One-to-many relationships that are never moved by the reparent pass.
        public static bool NeverMoved(OneToManyRelationshipMetadata relationship)
        {
            // A null relationship counts as never moved. The table check ignores case, and
            // MergeTracking decides which relationships are tracking ones.
            return relationship == null
                || NeverMovedTables.Contains(relationship.ReferencingEntity)
                || MergeTracking.IsTrackingRelationship(relationship);
        }

        // True when every one-to-many relationship (and every N:N relationship) on the entity is one this merge would move.
        internal static bool AllRelationshipsIncluded(RetrieveEntityResponse metadata, OneToManyRelationship[] includeOneToMany, string[] includeManyToMany)
        {
            // Missing metadata gives false, so ApplyMerge falls back to its own moves instead of
            // the platform merge.
            if (metadata?.EntityMetadata == null)
                return false;
            if (metadata.EntityMetadata.OneToManyRelationships != null)
            {
                // Never-moved one-to-many relationships do not block the platform merge. Every
                // other one must appear in includeOneToMany with the same table and lookup column.
                foreach (OneToManyRelationshipMetadata relationship in metadata.EntityMetadata.OneToManyRelationships)
                {
                    if (NeverMoved(relationship))
                        continue;
                    if (includeOneToMany == null || !includeOneToMany.Any(i => i.ReferencingEntity == relationship.ReferencingEntity && i.ReferencingAttribute == relationship.ReferencingAttribute))
                        return false;
                }
            }
            if (metadata.EntityMetadata.ManyToManyRelationships != null)
            {
                // Many-to-many relationships have no exclusion list: each intersect table must be
                // in includeManyToMany, or the platform merge is not used.
                foreach (ManyToManyRelationshipMetadata relationship in metadata.EntityMetadata.ManyToManyRelationships)
                {
                    if (includeManyToMany == null || !includeManyToMany.Contains(relationship.IntersectEntityName))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a cached response younger than MetadataCacheLifetime. Otherwise it asks for the
        /// table's relationship metadata and caches any non-null response; a null response is
        /// returned as is and not cached.
        /// </summary>
        private RetrieveEntityResponse RelationshipMetadata(string schemaName)
        {
            Tuple<DateTime, RetrieveEntityResponse> cached;
            if (metadataCache.TryGetValue(schemaName, out cached)
                && cached.Item2 != null
                && (DateTime.UtcNow - cached.Item1) < MetadataCacheLifetime)
                return cached.Item2;

            optionalLogger?.Log("Retrieving related metadata");
            var response = this.orgServiceAsSystem.Execute(new RetrieveEntityRequest
            {
                LogicalName = schemaName,
                EntityFilters = EntityFilters.Relationships
            }) as RetrieveEntityResponse;
            optionalLogger?.Log("/Retrieving related metadata");

            if (response != null)
                metadataCache[schemaName] = Tuple.Create(DateTime.UtcNow, response);
            return response;
        }

        /// <summary>
        /// Clears the static cache for every instance in the process.
        /// </summary>
        public static void ClearMetadataCache()
        {
            metadataCache.Clear();
        }

        /// <summary>
        /// Only relationships whose intersect table is listed are moved. Marketing list membership
        /// goes through the list add and remove requests, and every other relationship through
        /// associate and disassociate.
        /// </summary>
        private void MergeManyToMany(string schemaName, Guid targetId, Guid sourceId, RetrieveEntityResponse metadataResponse, string[] includeManyToMany)
        {
            if (includeManyToMany == null || includeManyToMany.Length == 0)
                return;

            if (metadataResponse?.EntityMetadata?.ManyToManyRelationships != null)
            {
                foreach (var manyToMany in metadataResponse.EntityMetadata.ManyToManyRelationships)
                {
                    if (!includeManyToMany.Contains(manyToMany.IntersectEntityName))
                        continue;

                    if (manyToMany.IntersectEntityName == "listmember")
                        PerformMarketingListMemberMerge(schemaName, targetId, sourceId, manyToMany);
                    else
                        PerformStandardManyToManyMerge(schemaName, targetId, sourceId, manyToMany);
                }
            }
        }

        /// <summary>
        /// Handles the merge for marketing list members (ListMember): the kept record is added to each list the merged
        /// record is on, and the merged record is removed.
        /// </summary>
        private void PerformMarketingListMemberMerge(string schemaName, Guid targetId, Guid sourceId, ManyToManyRelationshipMetadata relationship)
        {
            // Reads every list the source is a member of, reduced to distinct list ids, so a list
            // with several member rows is handled once.
            using (var dataContext = new DataContextNoLock(this.orgServiceAsSystem))
            {
                IQueryable<ListMember> listMembers = dataContext.ListMemberSet.Where(lm => lm.EntityId.Id == sourceId);
                List<Guid> listsOnSource = listMembers
                    .Select(lm => new { lm.ListMemberId, EntityId = lm.EntityId.Id, lm.ListId })
                    .ToList()
                    .Select(m => m.ListId.Id)
                    .Distinct()
                    .ToList();

                HashSet<Guid> listsOnTarget = new HashSet<Guid>();
                // The kept record's lists are only read for a full history, where they tell
                // whether the add was new. Otherwise listsOnTarget stays empty.
                if (history != null && history.Full && listsOnSource.Count > 0)
                {
                    IQueryable<ListMember> kept = dataContext.ListMemberSet.Where(lm => lm.EntityId.Id == targetId);
                    listsOnTarget = new HashSet<Guid>(kept.Select(lm => new { lm.ListId }).ToList().Select(m => m.ListId.Id));
                }

                // A list that fails is skipped, not the rest of the merge.
                foreach (Guid listId in listsOnSource)
                {
                    // Checked before each list. Breaking here leaves the remaining lists on the
                    // source, and the listmember intersect as a whole is recorded as remaining
                    // work.
                    if (OutOfTimeForLinks())
                    {
                        LinksLeftForLater("listmember", "Marketing lists");
                        break;
                    }

                    // The target is added to the list before the source is removed, so a failed
                    // add leaves the source's membership untouched, and the outer catch logs the
                    // list as not moved.
                    AddMemberListRequest addRequest = new AddMemberListRequest
                    {
                        ListId = listId,
                        EntityId = targetId
                    };

                    try
                    {
                        Common.ExecuteWithOptionalBypass(this.orgServiceAsSystem, this.bypassSettings, addRequest, optionalLogger);

                        RemoveMemberListRequest removeRequest = new RemoveMemberListRequest
                        {
                            ListId = listId,
                            EntityId = sourceId
                        };

                        // A failed removal after a successful add leaves both records on the list;
                        // this is logged but the loop goes on.
                        bool removedFromSource = false;
                        try
                        {
                            Common.ExecuteWithOptionalBypass(this.orgServiceAsSystem, this.bypassSettings, removeRequest, optionalLogger);
                            removedFromSource = true;
                        }
                        catch (Exception jex)
                        {
                            history?.Log.NotMoved.Add("Marketing list " + listId.ToString("D") + ": the kept record was added, the merged record is still a member - " + jex.Message);
                        }

                        // AddedToTarget is true when the target was not on the list beforehand;
                        // listsOnTarget is filled only for a full history, which is the only case
                        // this entry is written.
                        if (history != null && history.Full)
                            history.Log.Lists.Add(new ListEntry { ListId = listId.ToString("N"), RemovedFromSource = removedFromSource, AddedToTarget = !listsOnTarget.Contains(listId) });
                    }
                    catch (Exception jex)
                    {
                        history?.Log.NotMoved.Add("Marketing list " + listId.ToString("D") + ": not moved - " + jex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the merge for standard many-to-many relationships.
        /// For self-referencing relationships both sides are processed, because the source may appear on either side.
        /// </summary>
        private void PerformStandardManyToManyMerge(string schemaName, Guid targetId, Guid sourceId, ManyToManyRelationshipMetadata relationship)
        {
            // In a self-referencing relationship the source can be on either side, so both sides
            // are moved. Otherwise the side is the one whose table name equals the merged table.
            if (relationship.Entity1LogicalName == relationship.Entity2LogicalName)
            {
                MoveManyToManySide(schemaName, targetId, sourceId, relationship, sourceIsEntity1: true);
                MoveManyToManySide(schemaName, targetId, sourceId, relationship, sourceIsEntity1: false);
            }
            else
            {
                bool sourceIsEntity1 = relationship.Entity1LogicalName == schemaName;
                MoveManyToManySide(schemaName, targetId, sourceId, relationship, sourceIsEntity1);
            }
        }

        // Links every record the source is associated with on one side of the relationship to the target, then takes the
        // link off the source.
        private void MoveManyToManySide(string schemaName, Guid targetId, Guid sourceId, ManyToManyRelationshipMetadata relationship, bool sourceIsEntity1)
        {
            bool selfReferencing = relationship.Entity1LogicalName == relationship.Entity2LogicalName;
            // lookupAttribute is the intersect column that points at the merged or kept record,
            // and otherAttribute the column for the record on the other end.
            string lookupAttribute = sourceIsEntity1 ? relationship.Entity1IntersectAttribute : relationship.Entity2IntersectAttribute;
            string otherAttribute = sourceIsEntity1 ? relationship.Entity2IntersectAttribute : relationship.Entity1IntersectAttribute;
            string otherEntity = sourceIsEntity1 ? relationship.Entity2LogicalName : relationship.Entity1LogicalName;

            List<Guid> linkedIds;
            try
            {
                // A read failure skips this side of the relationship entirely and logs that no
                // links were moved.
                linkedIds = LinkedIds(relationship.IntersectEntityName, lookupAttribute, otherAttribute, sourceId);
            }
            catch (Exception ex)
            {
                optionalLogger?.Log("N:N " + relationship.SchemaName + " not read: " + ex.Message);
                history?.Log.NotMoved.Add(relationship.SchemaName + ": links not read, none moved - " + ex.Message);
                return;
            }

            foreach (Guid otherId in linkedIds)
            {
                // In a self-referencing relationship, a link to the target or to the source itself
                // is left in place rather than linking the target to itself.
                if (selfReferencing && (otherId == targetId || otherId == sourceId))
                {
                    history?.Log.NotMoved.Add(relationship.SchemaName + " " + otherEntity + " " + otherId.ToString("D") + ": a link between the merged records themselves - left on the merged record.");
                    continue;
                }

                // Checked before each link. Returning leaves the rest of this side on the source
                // and records the intersect table as remaining work.
                if (OutOfTimeForLinks())
                {
                    LinksLeftForLater(relationship.IntersectEntityName, relationship.SchemaName);
                    return;
                }

                EntityReference other = new EntityReference(otherEntity, otherId);

                bool addedToTarget = false;
                try
                {
                    // The target is associated first. Example: if the target already has the link,
                    // the request fails with the duplicate fault; IsLinked confirms the link, and
                    // the source's link is still removed. Any other failure skips this link.
                    AssociateRequest associate = new AssociateRequest
                    {
                        Relationship = ManyToManyRelationshipFor(relationship, sourceIsEntity1),
                        Target = new EntityReference(schemaName, targetId),
                        RelatedEntities = new EntityReferenceCollection { other }
                    };
                    Common.ExecuteWithOptionalBypass(orgServiceAsSystem, bypassSettings, associate, optionalLogger);
                    addedToTarget = true;
                }
                catch (Exception ex)
                {
                    // A link the kept record already has is only taken off the merged record.
                    if (!IsDuplicateKeyFault(ex) || !IsLinked(relationship.IntersectEntityName, lookupAttribute, targetId, otherAttribute, otherId))
                    {
                        history?.Log.NotMoved.Add(relationship.SchemaName + " " + otherEntity + " " + otherId.ToString("D") + ": not moved - " + ex.Message);
                        continue;
                    }
                }

                // The source's link is removed whether the association was new or already present,
                // leaving the other record linked only to the target.
                bool removedFromSource = false;
                try
                {
                    DisassociateRequest disassociate = new DisassociateRequest
                    {
                        Relationship = ManyToManyRelationshipFor(relationship, sourceIsEntity1),
                        Target = new EntityReference(schemaName, sourceId),
                        RelatedEntities = new EntityReferenceCollection { other }
                    };
                    Common.ExecuteWithOptionalBypass(orgServiceAsSystem, bypassSettings, disassociate, optionalLogger);
                    removedFromSource = true;
                }
                catch (Exception ex)
                {
                    history?.Log.NotMoved.Add(relationship.SchemaName + " " + otherEntity + " " + otherId.ToString("D") + ": linked to the kept record, but still on the merged record - " + ex.Message);
                }

                // An entry is kept only if something changed. Side records which end of a
                // self-referencing relationship the source was on, and is null otherwise.
                if (history != null && history.Full && (removedFromSource || addedToTarget))
                {
                    history.Log.Associations.Add(new AssociationEntry
                    {
                        Relationship = relationship.SchemaName,
                        OtherEntity = otherEntity,
                        OtherId = otherId.ToString("N"),
                        RemovedFromSource = removedFromSource,
                        AddedToTarget = addedToTarget,
                        Side = selfReferencing ? (sourceIsEntity1 ? "1" : "2") : null
                    });
                }
            }
        }

        /// <summary>
        /// Callers pass the side the source sits on, and both the associate and the disassociate
        /// place their Target on that same side. The role is only needed when both ends are the
        /// same table.
        /// </summary>
        public static Relationship ManyToManyRelationshipFor(ManyToManyRelationshipMetadata relationship, bool targetIsEntity1)
        {
            Relationship result = new Relationship(relationship.SchemaName);
            if (relationship.Entity1LogicalName == relationship.Entity2LogicalName)
                result.PrimaryEntityRole = targetIsEntity1 ? EntityRole.Referencing : EntityRole.Referenced;
            return result;
        }

        // True when the exception (or one it wraps) is the platform's duplicate record fault.
        public static bool IsDuplicateKeyFault(Exception ex)
        {
            // Walks the exception and every inner exception, and inside each platform fault every
            // nested InnerFault. Example: a fault with another code whose InnerFault carries
            // DuplicateRecordErrorCode still returns true.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                for (OrganizationServiceFault fault = (current as FaultException<OrganizationServiceFault>)?.Detail; fault != null; fault = fault.InnerFault)
                {
                    if (fault.ErrorCode == DuplicateRecordErrorCode)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks whether the intersect table has a row joining the two ids. Any query failure
        /// returns false, which makes the caller treat the association failure as a real one.
        /// </summary>
        private bool IsLinked(string intersectEntity, string lookupAttribute, Guid recordId, string otherAttribute, Guid otherId)
        {
            try
            {
                QueryExpression query = new QueryExpression(intersectEntity)
                {
                    ColumnSet = new ColumnSet(otherAttribute),
                    NoLock = true,
                    TopCount = 1
                };
                query.Criteria.AddCondition(lookupAttribute, ConditionOperator.Equal, recordId);
                query.Criteria.AddCondition(otherAttribute, ConditionOperator.Equal, otherId);
                return orgServiceAsSystem.RetrieveMultiple(query).Entities.Count > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The distinct ids on the other side of the intersect table for one record, in the order read.
        private List<Guid> LinkedIds(string intersectEntity, string lookupAttribute, string otherAttribute, Guid recordId)
        {
            // Reads all pages with the paging cookie. The other-side value may come back as an
            // EntityReference or a plain Guid. Rows without it are skipped, and ids already seen
            // are dropped.
            QueryExpression query = new QueryExpression(intersectEntity)
            {
                ColumnSet = new ColumnSet(otherAttribute),
                NoLock = true,
                PageInfo = new PagingInfo { PageNumber = 1, Count = IntersectPageSize }
            };
            query.Criteria.AddCondition(lookupAttribute, ConditionOperator.Equal, recordId);

            List<Guid> ids = new List<Guid>();
            HashSet<Guid> seen = new HashSet<Guid>();
            while (true)
            {
                EntityCollection page = orgServiceAsSystem.RetrieveMultiple(query);
                foreach (Entity row in page.Entities)
                {
                    object value = row.Contains(otherAttribute) ? row[otherAttribute] : null;
                    Guid? id = value is EntityReference reference ? reference.Id : value as Guid?;
                    if (id.HasValue && seen.Add(id.Value))
                        ids.Add(id.Value);
                }
                if (!page.MoreRecords)
                    break;
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = page.PagingCookie;
            }
            return ids;
        }

        /// <summary>
        /// Each included, movable one-to-many relationship is moved in turn. An exception while
        /// reading or moving one table is logged and the next table is tried.
        /// </summary>
        private void MergeOneToMany(string schemaName, Guid targetId, Guid sourceId, RetrieveEntityResponse metadataResponse, OneToManyRelationship[] includeOneToMany)
        {
            if (includeOneToMany == null || includeOneToMany.Length == 0)
                return;

            // The loop below reads OneToManyRelationships, so that collection is assumed present
            // whenever ManyToOneRelationships is.
            if (metadataResponse?.EntityMetadata?.ManyToOneRelationships == null)
                return;

            foreach (OneToManyRelationshipMetadata relationship in metadataResponse.EntityMetadata.OneToManyRelationships)
            {
                if (NeverMoved(relationship))
                    continue;
                if (!includeOneToMany.Any(i => i.ReferencingEntity == relationship.ReferencingEntity && i.ReferencingAttribute == relationship.ReferencingAttribute))
                    continue;

                bool isActivityParty = relationship.ReferencingEntity == "activityparty";
                // Activity parties check the full budget here because MoveActivityParties checks
                // again per activity. Other tables need the 2 s start reserve, so a table is not
                // begun with no time to move any of it.
                if (isActivityParty ? OutOfTimeForLinks() : NoTimeToStartTable())
                {
                    LeftForLater(relationship.ReferencingEntity, relationship.ReferencingAttribute);
                }
                else if (isActivityParty)
                {
                    MoveActivityParties(schemaName, sourceId, targetId);
                }
                else
                {
                    // Only the ids of records whose lookup points at the source are read; the
                    // update then sends nothing but the new lookup.
                    QueryExpression query = new QueryExpression(relationship.ReferencingEntity)
                    {
                        NoLock = true,
                        ColumnSet = new ColumnSet(false)
                    };
                    query.Criteria.AddCondition(relationship.ReferencingAttribute, ConditionOperator.Equal, sourceId);

                    try
                    {
                        // All pages are read before the first update. A failure in reading, or any
                        // exception out of ReparentInBatches, logs the whole table as not (all)
                        // moved.
                        List<Entity> referencingEntities = Common.GetAllWithPaging(query, orgServiceAsSystem, optionalLogger);
                        ReparentInBatches(referencingEntities, relationship.ReferencingAttribute, schemaName, targetId);
                    }
                    catch (Exception ex)
                    {
                        history?.Log.NotMoved.Add(relationship.ReferencingEntity + " (" + relationship.ReferencingAttribute + "): not (all) moved - " + ex.Message);
                    }
                }
            }
        }

        // Points the referencing records at the target in slices of bulk updates; a record whose update faults is retried
        // on its own, and a slice that fails as a whole is read back to see which of its records moved.
        private List<Guid> ReparentInBatches(IEnumerable<Entity> referencingEntities, string referencingAttribute, string schemaName, Guid targetId)
        {
            // Returns the ids that ended up pointing at the target. Records are handled in slices
            // sized by NextSliceSize, and one slice that fails as a whole ends the table.
            List<Guid> reparented = new List<Guid>();
            if (referencingEntities == null)
                return reparented;

            List<Entity> toMove = new List<Entity>();
            foreach (Entity entity in referencingEntities)
            {
                if (entity.LogicalName == "customeraddress")
                    continue;
                // The retrieved entity is reused as the update, so it carries only its id and the
                // new lookup to the target.
                entity[referencingAttribute] = new EntityReference(schemaName, targetId);
                toMove.Add(entity);
            }

            int done = 0;
            while (done < toMove.Count)
            {
                // done == 0 marks the first slice of the table as the probe.
                int size = NextSliceSize(toMove.Count - done, done == 0);
                if (size == 0)
                {
                    // Example: 600 records with 350 already done and no slice size left records
                    // "250 record(s)" under this table and column as remaining work.
                    LeftForLater(toMove[done].LogicalName, referencingAttribute, toMove.Count - done);
                    break;
                }

                DateTime sliceStarted = Clock();
                List<Entity> slice = toMove.GetRange(done, size);
                List<Guid> moved = new List<Guid>();

                // ContinueOnError lets the remaining updates in the slice run after a fault, and
                // ReturnResponses is needed to learn which request index faulted.
                ExecuteMultipleRequest request = new ExecuteMultipleRequest
                {
                    Settings = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = true },
                    Requests = new OrganizationRequestCollection()
                };
                foreach (Entity entity in slice)
                {
                    UpdateRequest update = new UpdateRequest { Target = entity };
                    Common.ApplyBypass(update, bypassSettings);
                    request.Requests.Add(update);
                }

                ExecuteMultipleResponse response;
                try
                {
                    // The whole ExecuteMultiple call can throw, as opposed to faulting single
                    // items, and the catch below handles that case.
                    response = (ExecuteMultipleResponse)orgServiceAsSystem.Execute(request);
                }
                catch (Exception ex)
                {
                    // The failed slice is read back to see which records already point at the
                    // target. notMoved counts everything from this slice onwards, later slices
                    // included. Example: 600 records, done 250, slice of 25 with 5 moved gives
                    // 345. The loop then stops for this table.
                    List<Guid> alreadyMoved = AlreadyReparented(slice[0].LogicalName, referencingAttribute, targetId, slice);
                    reparented.AddRange(alreadyMoved);
                    if (history != null && history.Full && alreadyMoved.Count > 0)
                        history.Log.AddReparented(slice[0].LogicalName, referencingAttribute, alreadyMoved);

                    int notMoved = toMove.Count - done - alreadyMoved.Count;
                    if (notMoved > 0)
                    {
                        leftBehind = true;
                        history?.Remaining.AddOneToMany(slice[0].LogicalName, referencingAttribute);
                    }
                    history?.Log.NotMoved.Add(slice[0].LogicalName + " (" + referencingAttribute + "): " + notMoved + " record(s) still on the merged record - " + ex.Message + (notMoved > 0 && history != null ? " Move the rest tries them again." : ""));
                    break;
                }

                // Each faulted item is retried alone through UpdateClosedEntity, which reopens the
                // record, updates it and closes it again. A failed retry is logged and counted as
                // not moved.
                HashSet<int> faulted = new HashSet<int>();
                if (response.IsFaulted)
                {
                    foreach (ExecuteMultipleResponseItem item in response.Responses)
                    {
                        if (item.Fault == null || item.RequestIndex < 0 || item.RequestIndex >= slice.Count)
                            continue;

                        faulted.Add(item.RequestIndex);
                        Entity failed = slice[item.RequestIndex];
                        optionalLogger?.Log(string.Format("Reparent fault on {0} {1}: {2}; retrying individually.", failed.LogicalName, failed.Id, item.Fault.Message));
                        try
                        {
                            UpdateClosedEntity(failed);
                            moved.Add(failed.Id);
                        }
                        catch (Exception retryEx)
                        {
                            optionalLogger?.Log("Reparent retry failed: " + retryEx.Message);
                            history?.Log.NotMoved.Add(failed.LogicalName + " " + failed.Id.ToString("D") + " (" + referencingAttribute + "): " + item.Fault.Message);
                        }
                    }
                }

                // Every index without a fault counted as moved on the first pass; faulted ones
                // were added above only when their retry succeeded.
                for (int index = 0; index < slice.Count; index++)
                {
                    if (!faulted.Contains(index))
                        moved.Add(slice[index].Id);
                }

                reparented.AddRange(moved);
                if (history != null && history.Full && slice.Count > 0)
                    history.Log.AddReparented(slice[0].LogicalName, referencingAttribute, moved);

                // The cost includes retries, so a slice with many faults makes the next slices
                // smaller. Example: 25 records in 2.5 s gives 0.1 s per record. The floor keeps
                // the value above zero, so the next slice is not treated as a probe again.
                secondsPerRecord = Math.Max(1e-06, (Clock() - sliceStarted).TotalSeconds / slice.Count);
                done += size;
            }
            return reparented;
        }

        // Which records of a failed slice already point at the target.
        private List<Guid> AlreadyReparented(string table, string referencingAttribute, Guid targetId, List<Entity> slice)
        {
            try
            {
                string primaryId = PrimaryIdColumns.GetOrAdd(table, t => ((RetrieveEntityResponse)orgServiceAsSystem.Execute(new RetrieveEntityRequest
                {
                    LogicalName = t,
                    EntityFilters = EntityFilters.Entity
                })).EntityMetadata.PrimaryIdAttribute);

                QueryExpression query = new QueryExpression(table) { ColumnSet = new ColumnSet(false), NoLock = true };
                query.Criteria.AddCondition(referencingAttribute, ConditionOperator.Equal, targetId);
                query.Criteria.AddCondition(primaryId, ConditionOperator.In, slice.Select(e => (object)e.Id).ToArray());
                return orgServiceAsSystem.RetrieveMultiple(query).Entities.Select(e => e.Id).ToList();
            }
            catch (Exception ex)
            {
                optionalLogger?.Log("Merge: could not read back which records of a failed slice moved - " + ex.Message);
                return new List<Guid>();
            }
        }

        // Participation type code -> the activity's party columns; the first one the activity's table has is used.
        private static readonly Dictionary<int, string[]> PartyFields = new Dictionary<int, string[]>
        {
            { 1, new string[] { "from" } },
            { 2, new string[] { "to" } },
            { 3, new string[] { "cc" } },
            { 4, new string[] { "bcc" } },
            { 5, new string[] { "requiredattendees" } },
            { 6, new string[] { "optionalattendees" } },
            { 7, new string[] { "organizer" } },
            { 10, new string[] { "resources" } },
            { 11, new string[] { "customers", "customer" } },
            { 12, new string[] { "partners", "partner" } }
        };

        /// <summary>
        /// Party rows that name the source are read, joined to the activity's common row for its
        /// table name. The rows are then grouped so each activity is rewritten once, across all of
        /// its party columns.
        /// </summary>
        private void MoveActivityParties(string schemaName, Guid sourceId, Guid targetId)
        {
            QueryExpression rowsQuery = new QueryExpression("activityparty")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("activityid", "participationtypemask")
            };
            rowsQuery.Criteria.AddCondition("partyid", ConditionOperator.Equal, sourceId);
            // The activity's table is read off the party row itself.
            LinkEntity activityLink = rowsQuery.AddLink("activitypointer", "activityid", "activityid");
            activityLink.EntityAlias = "ap";
            activityLink.Columns = new ColumnSet("activitytypecode");

            List<Entity> rows;
            // A failed read logs and returns without recording remaining work, so Move the rest
            // has nothing to retry for activity parties.
            try { rows = Common.GetAllWithPaging(rowsQuery, orgServiceAsSystem, optionalLogger); }
            catch (Exception ex) { history?.Log.NotMoved.Add("Activity parties: not read - " + ex.Message); return; }

            // A row with no activity or no activity type behind it is left out: there is nothing here to update.
            foreach (var activity in rows.Where(p => p.GetAttributeValue<EntityReference>("activityid") != null && p.GetAttributeValue<AliasedValue>("ap.activitytypecode") != null).GroupBy(p => p.GetAttributeValue<EntityReference>("activityid").Id))
            {
                // Checked per activity. Breaking records activity parties as remaining work, and
                // MoveRest runs the whole party pass again.
                if (OutOfTimeForLinks())
                {
                    LeftForLater("activityparty", "partyid");
                    break;
                }

                // Every row in a group has the same activity, so the table name of the first row
                // is used.
                string activityType = Convert.ToString(activity.First().GetAttributeValue<AliasedValue>("ap.activitytypecode").Value);
                Guid activityId = activity.Key;

                List<string> parties = new List<string>();
                // A missing participation type becomes 0, which is not in PartyFields and is
                // skipped. For each known type, the first of its column names that exists on this
                // table is used. Example: type 11 uses "customers" if the table has it, otherwise
                // "customer".
                foreach (int type in activity.Select(p => p.GetAttributeValue<OptionSetValue>("participationtypemask")?.Value ?? 0).Distinct())
                {
                    string[] columns;
                    if (!PartyFields.TryGetValue(type, out columns))
                        continue;
                    string column = columns.FirstOrDefault(c => ColumnProbe.Exists(orgServiceAsSystem, activityType, c));
                    if (column == null)
                        history?.Log.NotMoved.Add(activityType + " " + activityId.ToString("D") + ": party type " + type + " has no column to rewrite.");
                    else if (!parties.Contains(column))
                        parties.Add(column);
                }
                if (parties.Count == 0)
                    continue;

                // Reads only the party columns that need rewriting.
                Entity record = orgServiceAsSystem.Retrieve(activityType, activityId, new ColumnSet(parties.ToArray()));
                Entity update = new Entity(activityType, activityId);
                List<PartyEntry> replaced = new List<PartyEntry>();

                foreach (string attribute in parties)
                {
                    EntityCollection collection = record.GetAttributeValue<EntityCollection>(attribute);
                    if (collection == null)
                        continue;

                    // The merged record is replaced by the kept record, which is added once only.
                    bool targetOnActivity = collection.Entities.Any(p => { EntityReference partyOnActivity = p.GetAttributeValue<EntityReference>("partyid"); return partyOnActivity != null && partyOnActivity.Id == targetId; });
                    EntityCollection replacement = new EntityCollection { EntityName = "activityparty" };
                    bool hadSource = false;
                    foreach (Entity party in collection.Entities)
                    {
                        EntityReference who = party.GetAttributeValue<EntityReference>("partyid");
                        if (who != null && who.Id == sourceId)
                        {
                            hadSource = true;
                            if (!targetOnActivity)
                            {
                                // The target's party carries no addressused; every other party
                                // keeps its own.
                                replacement.Entities.Add(PartyFor(new EntityReference(schemaName, targetId), null));
                                targetOnActivity = true;
                            }
                        }
                        else
                            replacement.Entities.Add(PartyFor(who, party.GetAttributeValue<string>("addressused")));
                    }
                    // A column without the source is left out of the update, so it is not
                    // rewritten.
                    if (!hadSource)
                        continue;

                    update[attribute] = replacement;
                    // TargetWasThere is read from the original collection, since targetOnActivity
                    // has been changed by the loop above.
                    replaced.Add(new PartyEntry { ActivityEntity = activityType, ActivityId = activityId.ToString("N"), Field = attribute, TargetWasThere = collection.Entities.Any(p => { EntityReference partyOnActivity = p.GetAttributeValue<EntityReference>("partyid"); return partyOnActivity != null && partyOnActivity.Id == targetId; }) });
                }

                if (replaced.Count == 0)
                    continue;

                try
                {
                    // A plain update comes first. Any failure leads to the reopen, update and
                    // close path, and a failure there is logged by the outer catch for this
                    // activity alone.
                    try
                    {
                        Common.UpdateWithOptionalBypass(orgServiceAsSystem, this.bypassSettings, update, optionalLogger);
                    }
                    catch (Exception)
                    {
                        // A closed activity is reopened, updated and closed again.
                        UpdateClosedEntity(update);
                    }

                    if (history != null && history.Full)
                        history.Log.Parties.AddRange(replaced);
                }
                catch (Exception ex)
                {
                    history?.Log.NotMoved.Add(activityType + " " + activityId.ToString("D") + " (" + string.Join(", ", replaced.Select(c => c.Field)) + "): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds a new party row from the party reference and the address used, leaving out what
        /// is null or empty.
        /// </summary>
        private static Entity PartyFor(EntityReference who, string addressUsed)
        {
            Entity party = new Entity("activityparty");
            if (who != null)
                party["partyid"] = who;
            if (!string.IsNullOrEmpty(addressUsed))
                party["addressused"] = addressUsed;
            return party;
        }

        /// <summary>
        /// Chooses a close request by table and inactive state. Table-specific closes cover
        /// opportunity, incident, sales order and quote; any other case with a non-negative state
        /// gets a SetStateRequest. When nothing matches, for example an opportunity with a state
        /// other than 1 or 2 or a negative state, the method does nothing at all.
        /// </summary>
        private void DeactivateSourceAndMarkMerged(string schemaName, Guid sourceId, int inactiveState, int inactiveStatus, Guid targetId, bool usePlatformMerge)
        {
            OrganizationRequest request = null;

            // The losing record is closed with the entity's own close action where there is one, and with a plain SetState
            // otherwise.
            if (schemaName == "opportunity")
            {
                OpportunityClose close = new OpportunityClose { OpportunityId = new EntityReference("opportunity", sourceId) };
                if (inactiveState == 1) // Won
                    request = new WinOpportunityRequest { OpportunityClose = close, Status = new OptionSetValue(inactiveStatus) };
                else if (inactiveState == 2) // Lost
                    request = new LoseOpportunityRequest { OpportunityClose = close, Status = new OptionSetValue(inactiveStatus) };
            }
            else if (schemaName == "incident" && inactiveState == 1) // Resolved
            {
                IncidentResolution resolution = new IncidentResolution { Subject = "Merged", IncidentId = new EntityReference() { LogicalName = schemaName, Id = sourceId } };
                request = new CloseIncidentRequest { IncidentResolution = resolution, Status = new OptionSetValue(inactiveStatus) };
            }
            else if (schemaName == "salesorder" && (inactiveState == 2 || inactiveState == 3)) // Cancelled / Fulfilled
            {
                OrderClose orderClose = new OrderClose { Subject = "Merged", SalesOrderId = new EntityReference() { LogicalName = schemaName, Id = sourceId } };
                if (inactiveState == 2) // Cancel
                    request = new CancelSalesOrderRequest { OrderClose = orderClose, Status = new OptionSetValue(inactiveStatus) };
                else if (inactiveState == 3) // Fulfil
                    request = new FulfillSalesOrderRequest { OrderClose = orderClose, Status = new OptionSetValue(inactiveStatus) };
            }
            else if (schemaName == "quote" && (inactiveState == 2 || inactiveState == 3)) // Won / Closed
            {
                QuoteClose quoteClose = new QuoteClose { Subject = "Merged", QuoteId = new EntityReference() { LogicalName = schemaName, Id = sourceId } };
                if (inactiveState == 2) // Won
                    request = new WinQuoteRequest { QuoteClose = quoteClose, Status = new OptionSetValue(inactiveStatus) };
                else if (inactiveState == 3) // Closed
                    request = new CloseQuoteRequest { QuoteClose = quoteClose, Status = new OptionSetValue(inactiveStatus) };
            }
            else if (inactiveState >= 0)
            {
                request = new SetStateRequest
                {
                    EntityMoniker = new EntityReference { LogicalName = schemaName, Id = sourceId },
                    State = new OptionSetValue(inactiveState),
                    Status = new OptionSetValue(inactiveStatus)
                };
            }

            if (request != null)
            {
                try
                {
                    // On the platform-merge path the MergeRequest, with an empty UpdateContent,
                    // moves children and deactivates the source. A table-specific close request is
                    // not sent here; only a SetStateRequest with a positive status is applied
                    // afterwards.
                    if (usePlatformMerge)
                    {
                        // The platform merge moves the related records itself and deactivates the losing record.
                        MergeRequest merge = new MergeRequest
                        {
                            Target = new EntityReference(schemaName, targetId),
                            SubordinateId = sourceId,
                            PerformParentingChecks = false,
                            UpdateContent = new Entity(schemaName)
                        };
                        try
                        {
                            // A failure is retried once with every bypass flag set; a second
                            // failure goes to the outer catch.
                            orgServiceAsSystem.Execute(merge);
                        }
                        catch
                        {
                            // Retried with all custom logic bypassed.
                            Common.ExecuteWithOptionalBypass(orgServiceAsSystem, new Data.Models.BypassExecutionSettings { BypassAsync = true, BypassFlows = true, BypassSync = true, LegacyOnPremise = bypassSettings.LegacyOnPremise }, merge, optionalLogger);
                        }
                        if (request is SetStateRequest stateRequest && inactiveStatus > 0)
                        {
                            try
                            {
                                // The specific inactive status is set after the merge.
                                Common.ExecuteWithOptionalBypass(orgServiceAsSystem, bypassSettings, stateRequest, optionalLogger);
                            }
                            catch (Exception)
                            {
                                // A status the record refuses leaves it in the state the platform merge gave it.
                            }
                        }
                    }
                    else
                    {
                        // Without the platform merge, the chosen close or state request is sent
                        // directly under the usual bypass settings.
                        Common.ExecuteWithOptionalBypass(orgServiceAsSystem, this.bypassSettings, request, optionalLogger);
                    }
                }
                catch (Exception ex)
                {
                    // A quote that cannot be closed from its current state is activated first and the close is tried again.
                    if (schemaName != "quote")
                        throw;
                    SetStateRequest activate = new SetStateRequest
                    {
                        EntityMoniker = new EntityReference { LogicalName = schemaName, Id = sourceId },
                        State = new OptionSetValue(1),
                        Status = new OptionSetValue(2)
                    };
                    Common.ExecuteWithOptionalBypass(orgServiceAsSystem, this.bypassSettings, activate, optionalLogger);
                    Common.ExecuteWithOptionalBypass(orgServiceAsSystem, this.bypassSettings, request, optionalLogger);
                }
            }
        }

        /// <summary>
        /// Updates a record that is in a closed state by first reopening it, updating it, and then closing it again.
        /// </summary>
        internal void UpdateClosedEntity(Entity referencingEntity)
        {
            // Get the current state and status of the record
            Entity entity = this.orgServiceAsSystem.Retrieve(referencingEntity.LogicalName, referencingEntity.Id, new ColumnSet("statecode", "statuscode"));

            // Reopen the record
            SetStateRequest openRequest = new SetStateRequest
            {
                EntityMoniker = new EntityReference(referencingEntity.LogicalName, referencingEntity.Id),
                State = new OptionSetValue(0),
                Status = GetActiveStatusByEntityType(referencingEntity.LogicalName)
            };
            // The current state and status are read before reopening so they can be restored. The
            // reopen runs even if the record is already active, so this path also serves plain
            // retries of failed updates.
            Common.ExecuteWithOptionalBypass(this.orgServiceAsSystem, this.bypassSettings, openRequest, optionalLogger);

            // Update the record
            Common.UpdateWithOptionalBypass(this.orgServiceAsSystem, this.bypassSettings, referencingEntity, optionalLogger);

            // Close the record again with the original state and status
            int state = ((OptionSetValue)entity["statecode"]).Value;

            // The original state picks the close request. Example: a sales order in state 3 is
            // closed again with a fulfil request and its original status; a record that was active
            // is set back to its original state and status.
            OrganizationRequest closeRequest = null;
            if (referencingEntity.LogicalName == "incident" && state == 1) // Resolved
            {
                IncidentResolution resolution = new IncidentResolution { Subject = "Merged", IncidentId = new EntityReference(referencingEntity.LogicalName, referencingEntity.Id) };
                closeRequest = new CloseIncidentRequest { IncidentResolution = resolution, Status = (OptionSetValue)entity["statuscode"] };
            }
            else if (referencingEntity.LogicalName == "salesorder" && state == 2) // Cancelled
            {
                OrderClose close = new OrderClose { Subject = "Merged", SalesOrderId = new EntityReference(referencingEntity.LogicalName, referencingEntity.Id) };
                closeRequest = new CancelSalesOrderRequest { OrderClose = close, Status = (OptionSetValue)entity["statuscode"] };
            }
            else if (referencingEntity.LogicalName == "salesorder" && state == 3) // Fulfilled
            {
                OrderClose close = new OrderClose { Subject = "Merged", SalesOrderId = new EntityReference(referencingEntity.LogicalName, referencingEntity.Id) };
                closeRequest = new FulfillSalesOrderRequest { OrderClose = close, Status = (OptionSetValue)entity["statuscode"] };
            }
            else if (referencingEntity.LogicalName == "quote" && state == 2) // Won
            {
                // A quote is activated before it can be won again.
                SetStateRequest openForWin = new SetStateRequest
                {
                    EntityMoniker = new EntityReference(referencingEntity.LogicalName, referencingEntity.Id),
                    State = new OptionSetValue(1),
                    Status = new OptionSetValue(2)
                };
                Common.ExecuteWithOptionalBypass(this.orgServiceAsSystem, this.bypassSettings, openForWin, optionalLogger);
                QuoteClose close = new QuoteClose { Subject = "Merged", QuoteId = new EntityReference(referencingEntity.LogicalName, referencingEntity.Id) };
                closeRequest = new WinQuoteRequest { QuoteClose = close, Status = (OptionSetValue)entity["statuscode"] };
            }
            else if (referencingEntity.LogicalName == "quote" && state == 3) // Closed
            {
                // A quote is activated before it can be closed again.
                SetStateRequest openForClose = new SetStateRequest
                {
                    EntityMoniker = new EntityReference(referencingEntity.LogicalName, referencingEntity.Id),
                    State = new OptionSetValue(1),
                    Status = new OptionSetValue(2)
                };
                Common.ExecuteWithOptionalBypass(this.orgServiceAsSystem, this.bypassSettings, openForClose, optionalLogger);
                QuoteClose close = new QuoteClose { Subject = "Merged", QuoteId = new EntityReference(referencingEntity.LogicalName, referencingEntity.Id) };
                closeRequest = new CloseQuoteRequest { QuoteClose = close, Status = (OptionSetValue)entity["statuscode"] };
            }
            else
            {
                closeRequest = new SetStateRequest
                {
                    EntityMoniker = new EntityReference(referencingEntity.LogicalName, referencingEntity.Id),
                    State = (OptionSetValue)entity["statecode"],
                    Status = (OptionSetValue)entity["statuscode"]
                };
            }

            // If the update succeeded but this close fails, the record is left reopened with the
            // new values and the exception propagates.
            Common.ExecuteWithOptionalBypass(this.orgServiceAsSystem, this.bypassSettings, closeRequest, optionalLogger);
        }

        /// <summary>
        /// Returns the appropriate StatusCode for the Active state based on the entity type.
        /// </summary>
        private OptionSetValue GetActiveStatusByEntityType(string logicalName)
        {
            // The status sent with state 0 when reopening a record: campaignactivity and task have
            // their own values, and every other table gets 1.
            switch (logicalName)
            {
                case "campaignactivity":
                    return new OptionSetValue(0); // campaignactivity
                case "task":
                    return new OptionSetValue(2); // task
                default:
                    return new OptionSetValue(1); // Most entities
            }
        }

        /// <summary>
        /// Updates all related cow_duplicatedetectionbulkduplicate records to indicate merge success or failure.
        /// </summary>
        /// <param name="bulkDuplicateId">The bulk duplicate ID.</param>
        /// <param name="hadError">Indicates if there was an error during the merge.</param>
        public void MarkBulkDuplicateAsMerged(Guid bulkDuplicateId, bool hadError)
        {
            // Finds the duplicate row with its result and operation, then marks every duplicate
            // row of the same result that has the same id in upper or lower case. Rows become
            // merged and inactive on success, or failed and active on error.
            DataContextNoLock dataContext = new DataContextNoLock(this.orgServiceAsSystem);

            // Find the bulk result ID from the cow_duplicatedetectionbulkduplicate
            var bulkDuplicate = dataContext.cow_duplicatedetectionbulkduplicateSet
                .Join(dataContext.cow_duplicatedetectionbulkresultSet, bd => bd.cow_DuplicateDetectionResultId.Id, res => res.cow_duplicatedetectionbulkresultId, (bd, res) => new { bd, res })
                .Where(m => m.bd.cow_duplicatedetectionbulkduplicateId == bulkDuplicateId && m.bd.cow_ID != null && m.bd.cow_DuplicateDetectionResultId != null)
                .Select(m => new { m.bd.cow_ID, cow_DuplicateDetectionResultId = m.bd.cow_DuplicateDetectionResultId.Id, m.res.cow_DuplicateDetectionBulkOperationId })
                .FirstOrDefault();

            // A duplicate row with no id or no result finds nothing, and the method returns
            // without any update.
            if (bulkDuplicate != null)
            {
                // Find ALL cow_duplicatedetectionbulkduplicate rows with the same cow_id and cow_DuplicateDetectionResultId
                List<Guid> matchingDuplicateRecords = dataContext.cow_duplicatedetectionbulkduplicateSet.Where(bd => bd.cow_DuplicateDetectionResultId != null && bd.cow_DuplicateDetectionResultId.Id == bulkDuplicate.cow_DuplicateDetectionResultId && (bd.cow_ID == bulkDuplicate.cow_ID.ToUpper() || bd.cow_ID == bulkDuplicate.cow_ID.ToLower())).Select(bd => bd.cow_duplicatedetectionbulkduplicateId.Value).ToList();

                // Update all matching rows
                List<Entity> entitiesToUpdate = new List<Entity>(matchingDuplicateRecords.Count);

                foreach (Guid id in matchingDuplicateRecords)
                {
                    entitiesToUpdate.Add(new cow_duplicatedetectionbulkduplicate
                    {
                        cow_duplicatedetectionbulkduplicateId = id,
                        cow_Merged = !hadError,
                        cow_MergeFailed = hadError,
                        cow_Status = !hadError ? new OptionSetValue((int)cow_status.Inactive) : new OptionSetValue((int)cow_status.Active)
                    });
                }

                // Only BypassSync is set, so synchronous custom logic does not run for these
                // bookkeeping rows.
                Common.BulkUpdateWithOptionalBypass(this.orgServiceAsSystem, new Data.Models.BypassExecutionSettings() { BypassSync = true, LegacyOnPremise = bypassSettings.LegacyOnPremise }, "cow_duplicatedetectionbulkduplicate", entitiesToUpdate, optionalLogger);

                // Also update the corresponding bulk result row(s)
                if (bulkDuplicate.cow_DuplicateDetectionBulkOperationId != null)
                {
                    // Other results of the same operation for the same record are flagged too; the
                    // duplicate row's own result is left out.
                    List<Guid> bulkResults = dataContext.cow_duplicatedetectionbulkresultSet.Where(res => res.cow_DuplicateDetectionBulkOperationId != null && res.cow_DuplicateDetectionBulkOperationId.Id == bulkDuplicate.cow_DuplicateDetectionBulkOperationId.Id && (res.cow_id == bulkDuplicate.cow_ID.ToUpper() || res.cow_id == bulkDuplicate.cow_ID.ToLower()) && res.cow_duplicatedetectionbulkresultId != bulkDuplicate.cow_DuplicateDetectionResultId).Select(res => res.cow_duplicatedetectionbulkresultId.Value).ToList();

                    List<Entity> bulkResultUpdates = new List<Entity>(bulkResults.Count);
                    foreach (Guid id in bulkResults)
                    {
                        bulkResultUpdates.Add(new cow_duplicatedetectionbulkresult
                        {
                            cow_duplicatedetectionbulkresultId = id,
                            cow_Merged = !hadError,
                            cow_MergeFailed = hadError,
                            cow_Status = !hadError ? new OptionSetValue((int)cow_status.Inactive) : new OptionSetValue((int)cow_status.Active)
                        });
                    }

                    Common.BulkUpdateWithOptionalBypass(this.orgServiceAsSystem, new Data.Models.BypassExecutionSettings() { BypassSync = true, LegacyOnPremise = bypassSettings.LegacyOnPremise }, "cow_duplicatedetectionbulkresult", bulkResultUpdates, optionalLogger);

                    // Each of those results then has its still-open duplicate rows flagged.
                    foreach (Guid id in bulkResults)
                        FlagResultDuplicateRowsMerged(id, hadError);
                }
            }
        }

        /// <summary>
        /// Marks the bulk duplicate rows of one bulk result for the given record as merged or failed. The record id is
        /// matched in each of the forms it may be stored in.
        /// </summary>
        public void MarkBulkDuplicateAsMergedFromBulkResult(Guid bulkResultId, Guid recordId, bool hasError)
        {
            // The record id is matched in the four string forms GuidStringifier gives, since the
            // duplicate rows may store it in any of them.
            GuidStringifier recordIdGuid = new GuidStringifier(recordId);

            DataContextNoLock dataContext = new DataContextNoLock(this.orgServiceAsSystem);

            IQueryable<cow_duplicatedetectionbulkduplicate> findFindingsQuery = dataContext.cow_duplicatedetectionbulkduplicateSet
                .Where(r => r.cow_DuplicateDetectionResultId != null && r.cow_DuplicateDetectionResultId.Id == bulkResultId && (r.cow_ID == recordIdGuid.Guid1 || r.cow_ID == recordIdGuid.Guid2 || r.cow_ID == recordIdGuid.Guid3 || r.cow_ID == recordIdGuid.Guid4));

            var findings = findFindingsQuery.Select(r => new { r.cow_duplicatedetectionbulkduplicateId }).ToArray();

            // Update all matching rows
            List<Entity> entitiesToUpdate = new List<Entity>();

            foreach (var finding in findings)
            {
                // Only the merged and failed flags are set here; cow_Status is not changed.
                if (finding.cow_duplicatedetectionbulkduplicateId == null)
                    continue;

                entitiesToUpdate.Add(new cow_duplicatedetectionbulkduplicate
                {
                    cow_duplicatedetectionbulkduplicateId = finding.cow_duplicatedetectionbulkduplicateId,
                    cow_Merged = !hasError,
                    cow_MergeFailed = hasError
                });
            }

            // The bulk update is sent even when no row matched.
            Common.BulkUpdateWithOptionalBypass(this.orgServiceAsSystem, new Data.Models.BypassExecutionSettings() { BypassSync = true, LegacyOnPremise = bypassSettings.LegacyOnPremise }, "cow_duplicatedetectionbulkduplicate", entitiesToUpdate, optionalLogger);
        }

        /// <summary>
        /// Marks every bulk duplicate row and bulk result row of one bulk operation that points at the record as merged or
        /// failed, and the rows behind those results too.
        /// </summary>
        public void MarkRecordMergedInBulkOperation(Guid bulkOperationId, Guid mergedRecordId, bool hadError)
        {
            // First the duplicate rows that point at the record through a result of this
            // operation, then the operation's result rows for the record, and finally the open
            // rows behind those results.
            GuidStringifier recordIdGuid = new GuidStringifier(mergedRecordId);
            object[] idForms = new object[] { recordIdGuid.Guid1, recordIdGuid.Guid2, recordIdGuid.Guid3, recordIdGuid.Guid4 };

            QueryExpression pointsAtRecord = new QueryExpression("cow_duplicatedetectionbulkduplicate")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false),
            };
            pointsAtRecord.Criteria.AddCondition("cow_id", ConditionOperator.In, idForms);

            LinkEntity onOperation = pointsAtRecord.AddLink("cow_duplicatedetectionbulkresult", "cow_duplicatedetectionresultid", "cow_duplicatedetectionbulkresultid");
            onOperation.LinkCriteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);

            List<Entity> entitiesToUpdate = new List<Entity>();
            foreach (Guid queuedId in RetrieveAllIds(pointsAtRecord))
            {
                entitiesToUpdate.Add(new cow_duplicatedetectionbulkduplicate
                {
                    cow_duplicatedetectionbulkduplicateId = queuedId,
                    cow_Merged = !hadError,
                    cow_MergeFailed = hadError,
                    cow_Status = hadError ? new OptionSetValue((int)cow_status.Active) : new OptionSetValue((int)cow_status.Inactive)
                });
            }
            // Skips the bulk update when no duplicate row matched.
            if (entitiesToUpdate.Count > 0)
            {
                Common.BulkUpdateWithOptionalBypass(this.orgServiceAsSystem, new Data.Models.BypassExecutionSettings() { BypassSync = true, LegacyOnPremise = bypassSettings.LegacyOnPremise }, "cow_duplicatedetectionbulkduplicate", entitiesToUpdate, optionalLogger);
            }

            QueryExpression resultRowsPointingAt = new QueryExpression("cow_duplicatedetectionbulkresult")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false),
            };
            resultRowsPointingAt.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);
            resultRowsPointingAt.Criteria.AddCondition("cow_id", ConditionOperator.In, idForms);

            List<Guid> resultIds = RetrieveAllIds(resultRowsPointingAt);
            // Without any result row there are no rows behind results to flag, so the method ends
            // here.
            if (resultIds.Count == 0)
                return;

            List<Entity> resultEntitiesToUpdate = new List<Entity>(resultIds.Count);
            foreach (Guid resultId in resultIds)
            {
                resultEntitiesToUpdate.Add(new cow_duplicatedetectionbulkresult
                {
                    cow_duplicatedetectionbulkresultId = resultId,
                    cow_Merged = !hadError,
                    cow_MergeFailed = hadError,
                    cow_Status = hadError ? new OptionSetValue((int)cow_status.Active) : new OptionSetValue((int)cow_status.Inactive)
                });
            }

            Common.BulkUpdateWithOptionalBypass(this.orgServiceAsSystem, new Data.Models.BypassExecutionSettings() { BypassSync = true, LegacyOnPremise = bypassSettings.LegacyOnPremise }, "cow_duplicatedetectionbulkresult", resultEntitiesToUpdate, optionalLogger);
            
            foreach (Guid resultId in resultIds)
                FlagResultDuplicateRowsMerged(resultId, hadError);
        }

        /// <summary>
        /// Puts the bulk duplicate rows and bulk result rows of one bulk operation that point at the record back to
        /// not merged.
        /// </summary>
        public void ReopenRecordInBulkOperation(Guid bulkOperationId, Guid recordId)
        {
            // Undoes the flags of MarkRecordMergedInBulkOperation: the matching duplicate rows and
            // result rows go back to not merged, not failed and active. Rows behind the results
            // are not touched.
            GuidStringifier idParts = new GuidStringifier(recordId);
            object[] idForms = new object[] { idParts.Guid1, idParts.Guid2, idParts.Guid3, idParts.Guid4 };
            Data.Models.BypassExecutionSettings bypass = new Data.Models.BypassExecutionSettings() { BypassSync = true, LegacyOnPremise = bypassSettings.LegacyOnPremise };

            QueryExpression rowsOfOperation = new QueryExpression("cow_duplicatedetectionbulkduplicate")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false),
            };
            rowsOfOperation.Criteria.AddCondition("cow_id", ConditionOperator.In, idForms);
            rowsOfOperation.AddLink("cow_duplicatedetectionbulkresult", "cow_duplicatedetectionresultid", "cow_duplicatedetectionbulkresultid")
                .LinkCriteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);

            List<Entity> rowsToUpdate = RetrieveAllIds(rowsOfOperation).Select(rowId => (Entity)new cow_duplicatedetectionbulkduplicate
            {
                cow_duplicatedetectionbulkduplicateId = rowId,
                cow_Merged = false,
                cow_MergeFailed = false,
                cow_Status = new OptionSetValue((int)cow_status.Active)
            }).ToList();
            if (rowsToUpdate.Count > 0)
                Common.BulkUpdateWithOptionalBypass(this.orgServiceAsSystem, bypass, "cow_duplicatedetectionbulkduplicate", rowsToUpdate, optionalLogger);

            QueryExpression resultsOfOperation = new QueryExpression("cow_duplicatedetectionbulkresult")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false),
            };
            resultsOfOperation.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);
            resultsOfOperation.Criteria.AddCondition("cow_id", ConditionOperator.In, idForms);
            List<Entity> resultsToUpdate = RetrieveAllIds(resultsOfOperation).Select(rowId => (Entity)new cow_duplicatedetectionbulkresult
            {
                cow_duplicatedetectionbulkresultId = rowId,
                cow_Merged = false,
                cow_MergeFailed = false,
                cow_Status = new OptionSetValue((int)cow_status.Active)
            }).ToList();
            if (resultsToUpdate.Count > 0)
                Common.BulkUpdateWithOptionalBypass(this.orgServiceAsSystem, bypass, "cow_duplicatedetectionbulkresult", resultsToUpdate, optionalLogger);
        }

        /// <summary>
        /// Sets 5000-row paging on the query passed in, replacing any paging it had, and follows
        /// the paging cookie until MoreRecords is false.
        /// </summary>
        private List<Guid> RetrieveAllIds(QueryExpression query)
        {
            List<Guid> ids = new List<Guid>();
            query.PageInfo = new PagingInfo { Count = IntersectPageSize, PageNumber = 1 };
            while (true)
            {
                EntityCollection page = this.orgServiceAsSystem.RetrieveMultiple(query);
                foreach (Entity row in page.Entities)
                    ids.Add(row.Id);
                if (!page.MoreRecords)
                    break;
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = page.PagingCookie;
            }
            return ids;
        }

        /// <summary>
        /// Updates a single queue result row to indicate merge success or failure
        /// </summary>
        /// <param name="bulkResultId">The bulk result ID from the queue.</param>
        /// <param name="hadError">Indicates if there was an error during the merge.</param>
        public void MarkBulkResultMerged(Guid bulkResultId, bool hadError, int[] matchedGroups = null, int? minScore = null)
        {
            // Flags the one result row, then its duplicate rows that are not yet flagged,
            // optionally only those in the given groups and at the given minimum score.
            cow_duplicatedetectionbulkresult update = new cow_duplicatedetectionbulkresult
            {
                cow_duplicatedetectionbulkresultId = bulkResultId,
                cow_Merged = !hadError,
                cow_MergeFailed = hadError
            };

            Common.UpdateWithOptionalBypass(this.orgServiceAsSystem, new Data.Models.BypassExecutionSettings() { BypassSync = true, LegacyOnPremise = bypassSettings.LegacyOnPremise }, update, optionalLogger);
            FlagResultDuplicateRowsMerged(bulkResultId, hadError, matchedGroups, minScore);
        }

        // Marks the bulk duplicate rows behind a bulk result that are neither merged nor failed yet, optionally scoped to
        // the matched groups and minimum score.
        private void FlagResultDuplicateRowsMerged(Guid bulkResultId, bool hadError, int[] matchedGroups = null, int? minScore = null)
        {
            // Rows already merged or failed are left as they are, so an earlier outcome is never
            // overwritten. MatchScoring adds the conditions for matchedGroups and minScore.
            QueryExpression rowsBehindThisResult = new QueryExpression("cow_duplicatedetectionbulkduplicate")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false),
            };
            rowsBehindThisResult.Criteria.AddCondition("cow_duplicatedetectionresultid", ConditionOperator.Equal, bulkResultId);
            rowsBehindThisResult.Criteria.AddCondition("cow_merged", ConditionOperator.NotEqual, true);
            rowsBehindThisResult.Criteria.AddCondition("cow_mergefailed", ConditionOperator.NotEqual, true);
            MatchScoring.AddPairScoping(rowsBehindThisResult, matchedGroups, minScore);

            List<Guid> rowIds = RetrieveAllIds(rowsBehindThisResult);
            // Nothing to update when no open row matched.
            if (rowIds.Count == 0)
                return;

            List<Entity> entitiesToUpdate = new List<Entity>(rowIds.Count);
            foreach (Guid rowId in rowIds)
            {
                entitiesToUpdate.Add(new cow_duplicatedetectionbulkduplicate
                {
                    cow_duplicatedetectionbulkduplicateId = rowId,
                    cow_Merged = !hadError,
                    cow_MergeFailed = hadError,
                    cow_Status = hadError ? new OptionSetValue((int)cow_status.Active) : new OptionSetValue((int)cow_status.Inactive)
                });
            }

            Common.BulkUpdateWithOptionalBypass(this.orgServiceAsSystem, new Data.Models.BypassExecutionSettings() { BypassSync = true, LegacyOnPremise = bypassSettings.LegacyOnPremise }, "cow_duplicatedetectionbulkduplicate", entitiesToUpdate, optionalLogger);
        }

        /// <summary>
        /// Writes a marker row keyed by table and id, which HasMergeRecord finds. Nothing is
        /// written when BypassSync is set, and DeleteMergeRecord skips under the same setting.
        /// </summary>
        public static void AddMergeRecord(IOrganizationService orgServiceAsSystem, EntityReference recordRef, Data.Models.BypassExecutionSettings bypassExecutionSettings)
        {
            if (bypassExecutionSettings?.BypassSync == true)
                return;

            if (recordRef != null)
            {
                string mergeId = CreateMergeId(recordRef);
                cow_duplicatedetectionmerge cowDuplicatedetectionMerge = new cow_duplicatedetectionmerge
                {
                    cow_IdAndType = mergeId
                };
                orgServiceAsSystem.Create(cowDuplicatedetectionMerge);
            }
        }

        /// <summary>
        /// Adds a merge marker row for the record and returns its id.
        /// </summary>
        public static Guid CreateMergeRecord(IOrganizationService orgServiceAsSystem, EntityReference recordRef)
        {
            // Unlike AddMergeRecord, this ignores bypass settings and returns the row's id for
            // DeleteMergeRecordById. A null reference returns Guid.Empty.
            if (recordRef == null)
                return Guid.Empty;
            return orgServiceAsSystem.Create(new cow_duplicatedetectionmerge { cow_IdAndType = CreateMergeId(recordRef) });
        }

        public static void DeleteMergeRecordById(IOrganizationService orgServiceAsSystem, Guid mergeRecordId)
        {
            if (mergeRecordId == Guid.Empty)
                return;
            // Guid.Empty is skipped, and a failed delete is ignored.
            try { orgServiceAsSystem.Delete("cow_duplicatedetectionmerge", mergeRecordId); } catch { }
        }

        /// <summary>
        /// True when at least one marker row with this record's key exists; a null reference gives
        /// false.
        /// </summary>
        public static bool HasMergeRecord(IOrganizationService orgServiceAsSystem, EntityReference recordRef)
        {
            if (recordRef != null)
            {
                string mergeId = CreateMergeId(recordRef);
                DataContextNoLock dataContext = new DataContextNoLock(orgServiceAsSystem);
                return dataContext.cow_duplicatedetectionmergeSet.Where(m => m.cow_IdAndType == mergeId).Select(m => new { m.cow_IdAndType }).FirstOrDefault() != null;
            }
            return false;
        }

        /// <summary>
        /// Deletes every marker row with this record's key, including any added twice. Each failed
        /// delete is ignored and the next is tried.
        /// </summary>
        public static void DeleteMergeRecord(IOrganizationService orgServiceAsSystem, EntityReference recordRef, Data.Models.BypassExecutionSettings bypassExecutionSettings)
        {
            // Never delete when merging is bypassed, as the merge record was not added
            if (bypassExecutionSettings?.BypassSync == true)
                return;

            if (recordRef != null)
            {
                string idAndType = CreateMergeId(recordRef);

                DataContextNoLock dataContext = new DataContextNoLock(orgServiceAsSystem);
                List<Guid> guids = dataContext.cow_duplicatedetectionmergeSet.Where(m => m.cow_IdAndType == idAndType).Select(m => m.cow_duplicatedetectionmergeId.Value).ToList();

                foreach (Guid guid in guids)
                {
                    try
                    {
                        orgServiceAsSystem.Delete("cow_duplicatedetectionmerge", guid);
                    }
                    catch { }
                }
            }
        }

        private static string CreateMergeId(EntityReference recordRef)
        {
            // Example: an account gives "account_" followed by the id's 32 hex digits without
            // hyphens, in lower case. A null table name leaves the part before the underscore
            // empty.
            if (recordRef != null)
                return string.Format("{0}_{1}", (recordRef.LogicalName ?? "").ToLower(), recordRef.Id.ToString("N").ToLower());

            return "";
        }

        /// <summary>
        /// The message ApplyMerge throws when related records were left behind and there is no
        /// written history to record them in.
        /// </summary>
        public const string LeftBehindWithoutHistory = "The merged record has too many related records to move within one merge, and without merge history they could not be moved later. The merge stopped before deactivating the merged record; the records moved so far are on the kept record. Run the merge again to move the rest.";
    }
}
