using System;
using System.Collections.Generic;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Closes a detection run: moves a run that is still scanning to a terminal status, latches
    /// its final counts once, and sweeps the working notes the run left attached to it.
    /// </summary>
    public static class DetectionRunCompletion
    {
        /// <summary>
        /// The subject the pass writes the record list under.
        /// </summary>
        public const string RecordsSubject = "Records";

        /// <summary>
        /// The subject prefix of the notes that carry a run's resume point.
        /// </summary>
        public const string ContinuePrefix = "CONTINUE_FROM_PAGE=";

        /// <summary>
        /// How many notes one sweep and one delete request handle at most.
        /// </summary>
        public const int SweepBatch = 200;

        /// <summary>Column name the aggregates come back under.</summary>
        private const string CountAlias = "rows";

        /// <summary>
        /// A run that ended without the operator asking for it: marked as timed out, then swept.
        /// </summary>
        public static SweepResult Complete(IOrganizationService systemService, Guid runId)
        {
            // The mark is conditional, see MarkStatus, but the sweep always follows it. A failing
            // status update throws and skips the sweep.
            MarkStatus(systemService, runId, 181470000);
            return Sweep(systemService, runId, SweepBatch);
        }

        /// <summary>
        /// A run the operator stopped: marked as cancelled, then swept.
        /// </summary>
        public static SweepResult Stopped(IOrganizationService systemService, Guid runId)
        {
            // Same order as Complete: a failed status update throws before any note is deleted.
            MarkStatus(systemService, runId, 181470001);
            return Sweep(systemService, runId, SweepBatch);
        }

        /// <summary>
        /// Writes the run's final counts and the settled timestamp, unless the counts have
        /// already been settled.
        /// </summary>
        public static void StoreCounts(IOrganizationService systemService, Guid runId,
            int scanned, int resultRows, int duplicateRows)
        {
            // Read-check-write, not a blind write: the first settle wins and nothing moves it.
            Entity existing;
            try
            {
                existing = systemService.Retrieve("cow_duplicatedetectionbulkoperation",
                    runId, new ColumnSet("cow_countssettledon"));
            }
            catch (Exception)
            {
                // An unreadable run writes nothing and raises nothing, so the caller cannot tell
                // this case from a run already settled.
                return;
            }

            // Once cow_countssettledon holds a value, every later call returns here without
            // writing.
            if (existing.GetAttributeValue<DateTime?>("cow_countssettledon").HasValue) return;

            var latch = new Entity("cow_duplicatedetectionbulkoperation", runId);
            latch["cow_scannedrecordcount"] = scanned;
            latch["cow_resultrowcount"] = resultRows;
            latch["cow_duplicatepaircount"] = duplicateRows;

            // Merge counts are written as zero.
            latch["cow_mergedrowcount"] = 0;
            latch["cow_mergefailedrowcount"] = 0;

            // Stamped in the same update as the counts, so the counts and the latch land together
            // or not at all.
            latch["cow_countssettledon"] = DateTime.UtcNow;
            var request = new UpdateRequest { Target = latch };
            Common.MakeQuiet(request);
            // Unlike the read, a failing update is not caught and reaches the caller.
            systemService.Execute(request);
        }

        /// <summary>
        /// Writes the scanned count alone, unless the counts have already been settled. Failures
        /// are swallowed.
        /// </summary>
        public static void StoreScannedCount(IOrganizationService systemService, Guid runId, int scanned)
        {
            try
            {
                var existing = systemService.Retrieve(
                    "cow_duplicatedetectionbulkoperation", runId,
                    new ColumnSet("cow_countssettledon"));
                // Settled counts are final, and this write would otherwise move the scanned count
                // under them.
                if (existing.GetAttributeValue<DateTime?>("cow_countssettledon").HasValue) return;
            }
            catch (Exception)
            {
                return;
            }

            // The settled timestamp is left unset, so a later StoreCounts can still settle the run
            // and overwrite this scanned count.
            var latch = new Entity("cow_duplicatedetectionbulkoperation", runId);
            latch["cow_scannedrecordcount"] = scanned;
            var request = new UpdateRequest { Target = latch };
            Common.MakeQuiet(request);
            try
            {
                systemService.Execute(request);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Settles the run's counts from the rows it persisted: the stored scanned count, the
        /// active result rows and the pair rows under them. Returns false when any of the three
        /// cannot be read, in which case nothing is written.
        /// </summary>
        public static bool StoreCountsFromRows(IOrganizationService systemService, Guid runId)
        {
            int? scanned;
            try
            {
                // The scanned count is taken as stored, for example by an earlier
                // StoreScannedCount.
                scanned = systemService.Retrieve(
                    "cow_duplicatedetectionbulkoperation", runId,
                    new ColumnSet("cow_scannedrecordcount"))
                    .GetAttributeValue<int?>("cow_scannedrecordcount");
            }
            catch (Exception)
            {
                return false;
            }

            // A run that never stored a scanned count is left unsettled rather than settled with
            // zero.
            if (!scanned.HasValue) return false;

            var resultRows = TryCount(systemService, ResultRowFetch(runId));
            if (!resultRows.HasValue) return false;

            var duplicates = TryCount(systemService, DuplicateRowFetch(runId));
            if (!duplicates.HasValue) return false;

            // Returns true even when the counts were already settled and StoreCounts wrote
            // nothing. A failing update throws instead of returning false.
            StoreCounts(systemService, runId, scanned.Value, resultRows.Value, duplicates.Value);
            return true;
        }

        /// <summary>Every active result row of this run.</summary>
        private static string ResultRowFetch(Guid runId)
        {
            // countcolumn counts rows with a non-null value in the id column, which every row has,
            // so this is the row count of active results.
            return
                "<fetch aggregate='true' no-lock='true'>" +
                "  <entity name='cow_duplicatedetectionbulkresult'>" +
                "    <attribute name='cow_duplicatedetectionbulkresultid' " +
                    "alias='" + CountAlias + "' aggregate='countcolumn' />" +
                "    <filter type='and'>" +
                "      <condition attribute='cow_duplicatedetectionbulkoperationid' " +
                    "operator='eq' value='" + runId + "' />" +
                "      <condition attribute='statecode' operator='eq' value='0' />" +
                "    </filter>" +
                "  </entity>" +
                "</fetch>";
        }

        /// <summary>Every pair row owned by an active result row of this run.</summary>
        private static string DuplicateRowFetch(Guid runId)
        {
            // Pairs are filtered through their result row, so pairs under inactive results are not
            // counted.
            return
                "<fetch aggregate='true' no-lock='true'>" +
                "  <entity name='cow_duplicatedetectionbulkduplicate'>" +
                "    <attribute name='cow_duplicatedetectionbulkduplicateid' " +
                    "alias='" + CountAlias + "' aggregate='countcolumn' />" +
                "    <link-entity name='cow_duplicatedetectionbulkresult' " +
                    "from='cow_duplicatedetectionbulkresultid' " +
                    "to='cow_duplicatedetectionresultid'>" +
                "      <filter type='and'>" +
                "        <condition attribute='cow_duplicatedetectionbulkoperationid' " +
                        "operator='eq' value='" + runId + "' />" +
                "        <condition attribute='statecode' operator='eq' value='0' />" +
                "      </filter>" +
                "    </link-entity>" +
                "  </entity>" +
                "</fetch>";
        }

        private static int? TryCount(IOrganizationService systemService, string fetch)
        {
            try
            {
                var rows = systemService.RetrieveMultiple(new FetchExpression(fetch));
                // No rows back means nothing matched, which is a real zero, unlike the null
                // returned below.
                if (rows.Entities.Count == 0) return 0;
                var alias = rows.Entities[0].GetAttributeValue<AliasedValue>(CountAlias);
                // A missing alias is treated as unreadable, so StoreCountsFromRows writes nothing.
                return alias == null
                    ? (int?)null
                    : Convert.ToInt32(alias.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void MarkStatus(IOrganizationService systemService, Guid runId, int status)
        {
            // Read-check-write, not an unconditional stamp: only an active run that is still
            // scanning (statuscode 1) is moved to the given status.
            OptionSetValue statecode;
            OptionSetValue statuscode;
            try
            {
                var current = systemService.Retrieve(
                    "cow_duplicatedetectionbulkoperation", runId,
                    new ColumnSet("statuscode", "statecode"));
                statecode = current.GetAttributeValue<OptionSetValue>("statecode");
                statuscode = current.GetAttributeValue<OptionSetValue>("statuscode");
            }
            catch (Exception)
            {
                // An unreadable row is not evidence that the run stopped.
                return;
            }

            // A missing statecode is read as active, which leaves the status check as the only
            // guard on the write.
            if (statecode != null && statecode.Value != 0) return;     // already finished
            if (statuscode == null || statuscode.Value != 1) return;   // only Scanning is a live state

            var update = new Entity("cow_duplicatedetectionbulkoperation", runId);
            update["statuscode"] = new OptionSetValue(status);
            var request = new UpdateRequest { Target = update };
            Common.MakeQuiet(request);
            systemService.Execute(request);
        }

        /// <summary>
        /// Deletes the run's <c>Records</c> and <c>CONTINUE_FROM_PAGE</c> notes, at most
        /// <paramref name="max"/> per call, adding up their file sizes. <c>HasMore</c> is set
        /// when more notes remain.
        /// </summary>
        public static SweepResult Sweep(IOrganizationService systemService, Guid runId, int max)
        {
            var result = new SweepResult();

            var notes = new QueryExpression("annotation") { NoLock = true };
            notes.ColumnSet = new ColumnSet("filesize");
            // One more than max is requested so the sweep can tell whether more remain. With max
            // 200, up to 201 notes come back, 200 are deleted and the 201st sets HasMore. Only
            // this first page is read.
            notes.PageInfo = new PagingInfo { PageNumber = 1, Count = max + 1 };

            notes.Criteria.AddCondition(
                "objectid", ConditionOperator.Equal, runId);

            // The notes must belong to the run and carry either subject form: the OR applies
            // inside the run filter.
            var subject = notes.Criteria.AddFilter(LogicalOperator.Or);
            subject.AddCondition(
                "subject", ConditionOperator.Equal, RecordsSubject);
            subject.AddCondition(
                "subject", ConditionOperator.BeginsWith, ContinuePrefix);

            var found = systemService.RetrieveMultiple(notes).Entities;
            var doomed = new List<Guid>();
            foreach (Entity note in found)
            {
                if (doomed.Count >= max) { result.HasMore = true; break; }
                doomed.Add(note.Id);
                // A note without a filesize adds zero.
                result.Bytes += note.GetAttributeValue<int?>("filesize") ?? 0;
            }

            DeleteNotes(systemService, doomed);
            // Deleted counts notes sent for deletion. Failures inside the batch are not
            // subtracted.
            result.Deleted = doomed.Count;
            return result;
        }

        /// <summary>
        /// Deletes notes in <see cref="SweepBatch"/> chunks with per-record failures tolerated,
        /// since a note that is already gone is the state the sweep is moving toward.
        /// </summary>
        public static void DeleteNotes(IOrganizationService systemService, IList<Guid> noteIds)
        {
            // A null or empty list sends no request.
            if (noteIds == null || noteIds.Count == 0) return;

            // Chunks of SweepBatch: 450 ids go out as three requests of 200, 200 and 50.
            for (var start = 0; start < noteIds.Count; start += SweepBatch)
            {
                // ContinueOnError lets the rest of the chunk run past a note that fails, such as
                // one already deleted. The response is never read.
                var request = new ExecuteMultipleRequest
                {
                    Settings = new ExecuteMultipleSettings
                    {
                        ContinueOnError = true,
                        ReturnResponses = false
                    },
                    Requests = new OrganizationRequestCollection()
                };
                for (var i = start; i < noteIds.Count && i < start + SweepBatch; i++)
                {
                    request.Requests.Add(new DeleteRequest
                    {
                        Target = new EntityReference(
                            "annotation", noteIds[i])
                    });
                }
                systemService.Execute(request);
            }
        }

        /// <summary>
        /// What one sweep did.
        /// </summary>
        public class SweepResult
        {
            /// <summary>
            /// The number of notes this request sent for deletion.
            /// </summary>
            public int Deleted;

            /// <summary>
            /// The summed file size of the notes this request sent for deletion.
            /// </summary>
            public long Bytes;

            /// <summary>
            /// True when more matching notes remained than this request handled.
            /// </summary>
            public bool HasMore;
        }
    }
}
