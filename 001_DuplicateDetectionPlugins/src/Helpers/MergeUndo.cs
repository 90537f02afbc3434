/*
 * Reverses one recorded merge of two records in the same table, using a cow_mergehistory header
 * row and the move log held in its cow_mergehistorydetail rows. Undo first rereads the header and
 * refuses when the status, the undoable flag, a live claim or a later merge forbids it. It then
 * writes its claim with a row-version check and calls Run, which works through steps 0 to 6 in the
 * order given by progress.Step. The paged steps share workDone and secondsPerRecord, which
 * OutOfTime and NextPage use to stop before Deadline; a stop releases the claim and returns
 * "paused" with the progress to hand back. Server calls go through ExecuteMultiple wrappers, so a
 * refused request comes back as a message string, and WriteOutcome ends the undo by replacing the
 * claim with a status and a report.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DuplicateDetection.Plugins.Helpers
{
    // Puts a finished merge back, from the saved before-picture and move log.
    //
    // It works with what the merge left on the server, step by step: it makes the
    // merged record active again, puts the kept record's columns back, moves related
    // records and activity parties back, and restores many-to-many links and
    // marketing list memberships. Every step reads what it writes, so a step that
    // runs again recognises what is already back.
    //
    // An undo holds a lease: a claim line on the header with a token and a time
    // limit. While the lease holds, another undo of the same merge is refused. When
    // a deadline is given, the undo stops between pages and can be resumed with the
    // progress it returns.
    public class MergeUndo
    {
        /// <summary>
        /// Largest page of record ids NextPage hands out, and the batch size UpdateAll sends in one
        /// ExecuteMultiple.
        /// </summary>
        private const int Page = 500;
        /// <summary>
        /// Under a deadline, the first page of each table, and any page sized before a rate has
        /// been measured, takes at most this many records. It is also the page that still runs when
        /// time is short but nothing has been done yet.
        /// </summary>
        public const int ProbePage = 25;
        /// <summary>
        /// The smallest page worth starting under a deadline, and the first page of a table when
        /// there is no deadline.
        /// </summary>
        public const int MinPage = 10;
        /// <summary>
        /// Without a deadline, later pages are sized to take about this long at the measured rate.
        /// For example, 0.02 s per record gives floor(60 / 0.02) = 3000, which Page caps at 500.
        /// </summary>
        private const double UntimedPageSeconds = 60;

        /// <summary>
        /// The time by which the undo stops between pages, to be resumed later.
        /// Null means the undo runs to the end.
        /// </summary>
        public DateTime? Deadline { get; set; }

        /// <summary>
        /// How long a claim outlasts the deadline it was given.
        /// </summary>
        public static readonly TimeSpan LeaseMargin = TimeSpan.FromMinutes(3);

        /// <summary>
        /// The lease of an attempt made without a deadline: a manual retry.
        /// </summary>
        public static readonly TimeSpan LeaseWithoutDeadline = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Matches the bracketed second line written by ClaimText: the token as 32 hex digits ("N"
        /// format), then everything up to the closing bracket as the time limit.
        /// </summary>
        private static readonly Regex ClaimPattern = new Regex(
            @"\[undo-claim ([0-9a-fA-F]{32}) until ([^\]]+)\]", RegexOptions.CultureInvariant);
        /// <summary>
        /// Note stops adding at this count and then adds a single "… and more." line, so a result
        /// holds at most 201 notes.
        /// </summary>
        private const int MaxNotes = 200;
        /// <summary>
        /// The readable first line of a standard claim; its placeholder takes the start time, to
        /// the second.
        /// </summary>
        private const string ClaimLine = "Undo in progress since {0} UTC.";

        /// <summary>
        /// Undo rereads the header with these columns. Refusal, LaterMerge, Reactivate,
        /// RestoreFields and Run read their values from that header.
        /// </summary>
        public static readonly string[] HeaderColumns = new[] {
            "cow_name", "cow_table", "cow_targetid", "cow_sourceid",
            "cow_targetname", "cow_sourcename", "cow_status", "cow_undoable",
            "cow_notundoablereason", "cow_fieldchanges",
            "cow_sourcestatecode", "cow_sourcestatuscode", "cow_bulkoperationid",
            "createdon", "cow_undolog" };

        // The first line of a claim held while the records left on the merged
        // record are moved.
        public const string RestClaimLine =
            "Moving the records left on the merged record since {0} UTC.";
        /// <summary>
        /// One name per step of Run, indexed by step number. FailedPartway lists the names from
        /// progress.Step onward as not done, so this order has to follow the step numbers in Run.
        /// </summary>
        private static readonly string[] StepNames = new[] {
            "making the merged record active again and clearing its Merged With",
            "putting the kept record's columns back",
            "moving related records back",
            "moving activity parties back",
            "restoring many-to-many links",
            "restoring marketing list memberships",
            "reopening the merged record in its detection run" };

        /// <summary>
        /// Carries the undo's own reads and writes. Its messages treat a refusal here as a limit of
        /// the user's access.
        /// </summary>
        private readonly IOrganizationService service;
        /// <summary>
        /// Reads and writes the history header, its claim, its log and its outcome, creates and
        /// deletes the marker records, and checks whether records exist. When it is the same object
        /// as service, Exists and CountExisting give no extra answer.
        /// </summary>
        private readonly IOrganizationService system;
        private readonly OptionalLogger logger;
        private readonly IExecutionContext context;
        private readonly Guid undoneBy;
        /// <summary>
        /// Used to retry, as a closed record, an update of a related record or an activity that the
        /// plain update refused.
        /// </summary>
        private readonly CommonMergeLogic merge;
        /// <summary>
        /// Counts the pieces of work done in the current Undo call. While it is zero, OutOfTime and
        /// NextPage always let the first piece run, so every call makes some progress.
        /// </summary>
        private int workDone;
        /// <summary>
        /// Seconds per record measured on the last page of MoveChildrenBack. NextPage reads 0 as
        /// "not measured yet".
        /// </summary>
        private double secondsPerRecord;

        public MergeUndo(IOrganizationService service, IOrganizationService system,
            OptionalLogger logger, IExecutionContext context, Guid undoneBy)
        {
            // Only service and system are required. Logger and context may be null, and the code
            // checks them before use.
            this.service = service ?? throw new ArgumentNullException(nameof(service));
            this.system = system ?? throw new ArgumentNullException(nameof(system));
            this.logger = logger;
            this.context = context;
            this.undoneBy = undoneBy;

            // Built over the caller's service; it is used for the closed-record retries in steps 2
            // and 3.
            merge = new CommonMergeLogic(service, service, null, context, null, logger);
        }

        /// <summary>
        /// The reason a merge cannot be undone now, or null when it can be asked to.
        /// </summary>
        public static string Refusal(IOrganizationService system, Entity header)
        {
            // A missing status reads as 0.
            int status = header.GetAttributeValue<OptionSetValue>("cow_status")?.Value ?? 0;
            // This check comes first, so an undone merge gets this message rather than the generic
            // one below.
            if (status == MergeHistoryRecorder.StatusUndone || status == MergeHistoryRecorder.StatusPartlyUndone) return "This merge has been undone already.";
            // Finished merges, failed undos (which may be retried) and failed merges pass here. A
            // failed merge still needs the undoable flag checked next.
            if (status != MergeHistoryRecorder.StatusMerged && status != MergeHistoryRecorder.StatusUndoFailed && status != MergeHistoryRecorder.StatusFailed)
                return "Only a finished merge can be undone.";

            // A missing flag counts as not undoable. A recorded reason is preferred over the
            // generic message.
            if (!header.GetAttributeValue<bool?>("cow_undoable").GetValueOrDefault())
                return header.GetAttributeValue<string>("cow_notundoablereason")
                    ?? (status == MergeHistoryRecorder.StatusFailed ? "The merge failed, and what it changed was not recorded."
                                            : "What this merge changed was not recorded.");

            // A claim whose lease still holds: another undo is running.
            if (ClaimOf(header, out _, out var until) && until > DateTime.UtcNow)
            {
                // A rest claim uses the same lease format, so only its first line tells the two
                // kinds of work apart.
                if (IsRestClaim(header))
                    return "The records this merge left on the merged record are being moved right now. "
                        + "Wait for that to finish, then undo.";
                return "This merge is being undone right now. Wait for that undo to finish.";
            }

            // A later merge on the same records has to be undone first; it is looked up with the
            // system's access.
            var later = LaterMerge(system, header);
            if (later != null)
                return "Undo the later merge first: " + later.GetAttributeValue<string>("cow_name")
                    + " (" + later.GetAttributeValue<DateTime>("createdon")
                        .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC). "
                    + "It merged one of these records again after this merge.";
            // Null means the undo may start. The lease can still be lost in Claim to an attempt
            // made at the same moment.
            return null;
        }

        // A merge later than the given one, on either of its records, that an
        // undo of this one would not undo first.
        private static Entity LaterMerge(IOrganizationService system, Entity header)
        {
            // Record ids are stored on the header as strings, and they are compared as strings in
            // the query below.
            var targetId = header.GetAttributeValue<string>("cow_targetid");
            var sourceId = header.GetAttributeValue<string>("cow_sourceid");
            var at = header.GetAttributeValue<DateTime>("createdon");
            // Only the 50 earliest candidates are read, in ascending creation order, so the merge
            // named in a refusal is the earliest later one found.
            var query = new QueryExpression("cow_mergehistory")
            {
                ColumnSet = new ColumnSet("cow_name", "createdon", "cow_status", "cow_sourceid", "cow_targetid"),
                TopCount = 50,
                NoLock = true
            };
            // GreaterEqual also keeps merges created at the same time. The loop below decides
            // those that fall within the same second.
            query.Criteria.AddCondition("createdon", ConditionOperator.GreaterEqual, at);
            query.Criteria.AddCondition("cow_mergehistoryid", ConditionOperator.NotEqual, header.Id);
            // The same statuses Refusal accepts for an undo: merged, failed undo, or failed but
            // undoable. Only a later merge that could itself be undone blocks this one.
            var status = new FilterExpression(LogicalOperator.Or);
            status.AddCondition("cow_status", ConditionOperator.In, MergeHistoryRecorder.StatusMerged, MergeHistoryRecorder.StatusUndoFailed);
            var failedButUndoable = status.AddFilter(LogicalOperator.And);
            failedButUndoable.AddCondition("cow_status", ConditionOperator.Equal, MergeHistoryRecorder.StatusFailed);
            failedButUndoable.AddCondition("cow_undoable", ConditionOperator.Equal, true);
            query.Criteria.AddFilter(status);
            // Three ways a later merge touches these records: it merged the kept record away, it
            // merged the merged record away again, or it kept the merged record.
            var records = new FilterExpression(LogicalOperator.Or);
            records.AddCondition("cow_sourceid", ConditionOperator.Equal, targetId);
            records.AddCondition("cow_sourceid", ConditionOperator.Equal, sourceId);
            records.AddCondition("cow_targetid", ConditionOperator.Equal, sourceId);
            query.Criteria.AddFilter(records);
            query.AddOrder("createdon", OrderType.Ascending);

            // Creation times are compared to the second; two merges made within the
            // same second are ordered by LaterInSameSecond.
            foreach (var later in system.RetrieveMultiple(query).Entities)
            {
                // The query already excludes the header itself; this check repeats that rule on
                // each returned row.
                if (later.Id == header.Id) continue;
                // Times are compared to the whole second. For example, 10:00:05.200 and
                // 10:00:05.900 both become 10:00:05, so the order of these two is left to
                // LaterInSameSecond.
                if (Truncated(later.GetAttributeValue<DateTime>("createdon"))
                    > Truncated(at)) return later;
                if (LaterInSameSecond(header, later)) return later;
            }
            return null;
        }

        /// <summary>
        /// Drops the part of the time below one second and keeps the DateTime kind.
        /// </summary>
        private static DateTime Truncated(DateTime value) =>
            new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);

        /// <summary>
        /// Whether, of two merges made in the same second, the other one came after
        /// the header's, judged from the records they share.
        /// </summary>
        public static bool LaterInSameSecond(Entity header, Entity other)
        {
            // h and ht are the header's merged and kept records; s and t are the other merge's
            // merged and kept records. An id that cannot be read is Guid.Empty and matches
            // nothing.
            var h = IdOf(header, "cow_sourceid"); var ht = IdOf(header, "cow_targetid");
            var s = IdOf(other, "cow_sourceid"); var t = IdOf(other, "cow_targetid");
            // For example, the header merged B into A, and the other merge merged A into C. Then s
            // equals ht, so the other merge is judged later.
            bool otherHeadsOff = s != Guid.Empty && s == ht;
            // The other merge kept the header's merged record, which the header then merged away.
            // With no opposing sign, the other merge counts as earlier.
            bool otherUndoesHeader = t != Guid.Empty && t == h;
            bool sameKeep = s != Guid.Empty && s == h;
            if (otherHeadsOff && !otherUndoesHeader) return true;
            if (otherUndoesHeader && !otherHeadsOff && !sameKeep) return false;
            // The two merges share none of these links, so the other merge is not treated as
            // later.
            if (!otherHeadsOff && !otherUndoesHeader && !sameKeep) return false;
            var headerFailed = (header.GetAttributeValue<OptionSetValue>("cow_status")?.Value ?? 0) == MergeHistoryRecorder.StatusFailed;
            var otherFailed = (other.GetAttributeValue<OptionSetValue>("cow_status")?.Value ?? 0) == MergeHistoryRecorder.StatusFailed;
            // The case is still undecided when the signs conflict. If exactly one of the two
            // merges failed, the other merge counts as later only when the header is the failed
            // one.
            if (headerFailed != otherFailed) return headerFailed;
            // The last tie-break orders the two merges by comparing their Guids, which gives the
            // same answer on every call.
            return other.Id.CompareTo(header.Id) > 0;
        }

        /// <summary>
        /// A missing or unparsable id becomes Guid.Empty, which the checks in LaterInSameSecond
        /// treat as no match.
        /// </summary>
        private static Guid IdOf(Entity row, string column) =>
            Guid.TryParse(row.GetAttributeValue<string>(column), out var id) ? id : Guid.Empty;

        // The token and time limit of the claim written into the header's undo log.
        public static bool ClaimOf(Entity header, out Guid token, out DateTime until)
        {
            // These defaults are what the caller gets whenever the method returns false.
            token = Guid.Empty; until = DateTime.MinValue;
            var log = header.GetAttributeValue<string>("cow_undolog");
            if (string.IsNullOrEmpty(log)) return false;
            // Finds the first claim anywhere in the log, so the second line of a rest claim is
            // found as well.
            var match = ClaimPattern.Match(log);
            if (!match.Success) return false;
            // The pattern guarantees 32 hex digits, so parsing in "N" format cannot fail here.
            token = Guid.ParseExact(match.Groups[1].Value, "N");
            // RoundtripKind keeps the "Z" or offset written by the "o" format. A time that cannot
            // be parsed makes the method return false, even though token has already been filled.
            if (!DateTime.TryParse(match.Groups[2].Value, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out until)) return false;
            // Converted to UTC so it can be compared with DateTime.UtcNow.
            until = until.ToUniversalTime();
            return true;
        }

        /// <summary>Whether the claim on a header is the one for moving the records left on the merged record.</summary>
        public static bool IsRestClaim(Entity header)
        {
            // Compares the start of the log with the fixed text before the "{0}" placeholder.
            // Release and WriteOutcome overwrite the log, so this prefix is gone once either has
            // run.
            var log = header.GetAttributeValue<string>("cow_undolog");
            return log != null && log.StartsWith(RestClaimLine.Substring(0,
                RestClaimLine.IndexOf('{')), StringComparison.Ordinal);
        }

        /// <summary>
        /// The claim for moving the records left on the merged record: its own first
        /// line, so it can be recognised, and the standard claim line after it.
        /// </summary>
        public static string RestClaimText(Guid token, DateTime since, DateTime until)
        {
            // Reuses the bracketed second line of ClaimText, so ClaimOf reads the token and time
            // limit of a rest claim exactly as it reads those of a standard claim.
            return string.Format(CultureInfo.InvariantCulture, RestClaimLine,
                       since.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                + "\n" + ClaimText(token, since, until).Split('\n')[1];
        }

        /// <summary>
        /// Two lines: the readable start time in UTC to the second, then the token in "N" format
        /// and the time limit in round-trip "o" format, which is what ClaimPattern and ClaimOf
        /// parse back.
        /// </summary>
        public static string ClaimText(Guid token, DateTime since, DateTime until) =>
            string.Format(CultureInfo.InvariantCulture, ClaimLine,
                since.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
            + "\n[undo-claim " + token.ToString("N") + " until "
            + until.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) + "]";

        // The claim's time limit: the deadline plus a margin, or, without one, the
        // time a manual retry is given.
        private DateTime LeaseUntil() => Deadline.HasValue
            ? Deadline.Value + LeaseMargin
            : DateTime.UtcNow + LeaseWithoutDeadline;

        // Writes the claim, checked against the header's row version when it has one.
        // Returns the fault when another writer came first, otherwise null.
        private string Claim(Entity header, Guid token)
        {
            // Carries the row version of the header as it was read. With IfRowVersionMatches, the
            // update is refused if another writer changed the row after that read, and the refusal
            // comes back as text.
            var claim = new Entity("cow_mergehistory", header.Id)
            {
                RowVersion = header.RowVersion
            };
            // Replaces the whole undo log with the claim, including any report left by an earlier
            // attempt.
            claim["cow_undolog"] = ClaimText(token, DateTime.UtcNow, LeaseUntil());
            var request = new UpdateRequest { Target = claim };
            // Without a row version, the claim is written unconditionally.
            if (!string.IsNullOrEmpty(header.RowVersion))
                request.ConcurrencyBehavior = ConcurrencyBehavior.IfRowVersionMatches;
            return TryExecute(system, request);
        }

        // Giving up part of the way: the log says so, and the claim runs out at once
        // so the next attempt can take it.
        private void Release(Entity header, Guid token)
        {
            // The time limit equals the current time, so the claim has lapsed at once for ClaimOf.
            // The token stays in the log, which lets a resume carrying the same token pass the
            // continuing test in Undo.
            var line = "Undone part of the way; it goes on in the next step.\n"
                + ClaimText(token, DateTime.UtcNow, DateTime.UtcNow).Split('\n')[1];
            TryExecute(system, new UpdateRequest { Target =
                new Entity("cow_mergehistory", header.Id) { ["cow_undolog"] = line } });
        }

        /// <summary>Undoes the merge a detection run recorded.</summary>
        public MergeUndoResult Undo(Guid historyId)
        {
            // Reads the header with the system's access. Undo(header, null) rereads it anyway.
            var header = system.Retrieve(
                "cow_mergehistory", historyId, new ColumnSet(HeaderColumns));
            return Undo(header, null);
        }

        public MergeUndoResult Undo(Entity header)
        {
            return Undo(header, null);
        }

        // Undoes the merge, or goes on with an undo that stopped at the given progress.
        public MergeUndoResult Undo(Entity listed, MergeUndoProgress resume)
        {
            // Reset on every call, so timing and the rule that the first piece of work always runs
            // start fresh for each call.
            workDone = 0;
            secondsPerRecord = 0;

            // Rereads the header so the claim and status are current. If the reread fails, the row
            // the caller passed is used.
            var header = TryRetrieve(system, "cow_mergehistory", listed.Id,
                new ColumnSet(HeaderColumns)) ?? listed;
            var named = header.GetAttributeValue<string>("cow_name");

            // The token from a resume. If it is missing or cannot be parsed, it stays Guid.Empty,
            // which can never continue an undo.
            var active = Guid.Empty;
            if (resume != null) Guid.TryParse(resume.Token, out active);

            // A running attempt holds the lease; a retry gives up while it holds and
            // takes the claim once it has gone.
            var claimed = ClaimOf(header, out var holder, out var leaseUntil);
            // A live lease means an attempt is under way. If it carries this resume's token, the
            // earlier call of the same undo is still running, so the same progress is handed back
            // as "busy".
            if (claimed && leaseUntil > DateTime.UtcNow)
            {
                if (resume != null && holder == active)
                    return new MergeUndoResult { Outcome = "busy", Name = named, Progress = resume };
                return new MergeUndoResult { Outcome = "refused", Name = named,
                    Message = IsRestClaim(header)
                        ? "The records this merge left on the merged record are being moved "
                          + "right now, so it was not undone. Try again when that has finished."
                        : "Another undo of this merge is running right now, so it was not "
                          + "started again." };
            }

            // Continuing requires a resume, a claim in the log (one that has lapsed by this point)
            // and a matching, non-empty token. If another attempt has written its own claim since,
            // the tokens differ and the undo starts again from step 0.
            var continuing = resume != null && claimed
                && holder == active && active != Guid.Empty;
            if (!continuing) resume = null;

            // A continued undo reuses the result carried in its progress, so its counters and
            // notes add up across calls.
            var result = continuing && resume.Result != null ? resume.Result : new MergeUndoResult();
            result.Name = result.Name ?? named;
            result.Notes ??= new List<string>();
            // Clears the outcome and message left by the previous call of a continued undo.
            result.Outcome = null;
            result.Message = null;

            var refusal = Refusal(system, header);
            if (refusal != null)
            {
                result.Outcome = "refused"; result.Message = refusal;
                return result;
            }

            // Failed records the problem on the header as a failed undo before any claim is taken.
            var table = header.GetAttributeValue<string>("cow_table");
            if (!Guid.TryParse(header.GetAttributeValue<string>("cow_targetid"), out var targetId) ||
                !Guid.TryParse(header.GetAttributeValue<string>("cow_sourceid"), out var sourceId))
                return Failed(header, result, "The history row does not name both records.");

            // A fresh run takes a new token; a continued one keeps its own.
            var token = continuing ? active : Guid.NewGuid();
            // If another writer changed the header after it was read, the row-version check
            // refuses the claim, and this attempt stops without writing to the history.
            var held = Claim(header, token);
            if (held != null)
            {
                result.Outcome = "refused";
                result.Message = "Another undo of this merge started at the same moment, "
                    + "so this one was not started. (" + held + ")";
                return result;
            }

            // A fresh undo starts at step 0, entry 0 and offset 0.
            var progress = !continuing
                ? new MergeUndoProgress { HistoryId = header.Id.ToString("D") }
                : resume;
            // The progress carries the token and the result, so a caller can hand both back in a
            // later call.
            progress.Token = token.ToString("N");
            progress.Result = result;

            // Sets the DD_Merging shared variable in the execution context, unless it is already
            // there.
            var flag = this.context != null && this.context.SharedVariables.ContainsKey("DD_Merging");
            if (context != null && !flag)
                context.SharedVariables.Add("DD_Merging", "true");

            // Both start as Guid.Empty, so the finally block has a value to pass even if a create
            // throws.
            Guid keptMarker = Guid.Empty, mergedMarker = Guid.Empty;
            try
            {
                // One marker per record, created with the system's access and deleted in finally
                // after a pause, a failure or a finish.
                keptMarker = CommonMergeLogic.CreateMergeRecord(system,
                    new EntityReference(table, targetId));
                mergedMarker = CommonMergeLogic.CreateMergeRecord(system,
                    new EntityReference(table, sourceId));

                // False means Run stopped at the deadline. The claim is released so the next call
                // can continue, and the progress is returned with the "paused" outcome.
                if (!Run(header, table, sourceId, targetId, progress, result))
                {
                    Release(header, token);
                    result.Outcome = "paused";
                    result.Progress = progress;
                    return result;
                }
            }
            catch (Exception error)
            {
                // Any exception ends up here, including the ones Run throws for a missing record,
                // and the header is marked as a failed undo.
                return FailedPartway(header, result, progress, error);
            }
            finally
            {
                CommonMergeLogic.DeleteMergeRecordById(system, keptMarker);
                CommonMergeLogic.DeleteMergeRecordById(system, mergedMarker);
            }

            // Anything left over makes the outcome "partly". For example, 3 columns restored and 1
            // related record left gives "partly".
            result.Outcome = result.FieldsLeft > 0 || result.RecordsLeft > 0 || result.LinksLeft > 0 || result.StateLeft
                ? "partly" : "undone";
            // A finished undo has no progress left to resume.
            result.Progress = null;
            // Overwrites the claim with the report, which ends the lease.
            WriteOutcome(header, result.Outcome == "partly" ? MergeHistoryRecorder.StatusPartlyUndone : MergeHistoryRecorder.StatusUndone, Report(result));
            return result;
        }

        // Each step reads everything it writes, so whatever an earlier attempt
        // already finished goes into a step again unchanged.
        private bool Run(Entity header, string table, Guid sourceId, Guid targetId,
            MergeUndoProgress progress, MergeUndoResult result)
        {
            // Both records are checked with the caller's access before any step runs. Exists tells
            // "no access" from "deleted"; when service is system, it always reports the record as
            // deleted.
            var sourceRow = TryRetrieve(service, table, sourceId,
                new ColumnSet("statecode", "statuscode"));
            if (sourceRow == null)
                throw new InvalidPluginExecutionException(Exists(table, sourceId)
                    ? "The merged record cannot be opened with your access."
                    : "The merged record no longer exists (it was deleted after the merge), "
                      + "so there is nothing to bring back.");
            if (TryRetrieve(service, table, targetId, new ColumnSet(false)) == null)
                throw new InvalidPluginExecutionException(Exists(table, targetId)
                    ? "The kept record cannot be opened with your access."
                    : "The kept record no longer exists, so nothing can be moved back from it.");

            // progress.Step runs from 0 to 7, and 7 means done. Each block runs only when the step
            // equals its number and then moves the step on, so a resumed call skips the blocks
            // already finished.
            if (progress.Step == 0)
            {
                Reactivate(header, table, sourceRow, result);
                // A failure to clear Merged With only adds a note. It does not count as left over.
                try { MergeTracking.Clear(service, null, table, sourceId); }
                catch (Exception error) { Note(result, "Merged With could not be cleared on the merged record: " + error.Message); }
                Next(progress, 1);
            }

            if (progress.Step == 1)
            {
                // Step 1 has no pages and always runs to its end within one call.
                RestoreFields(header, table, targetId, result);
                Next(progress, 2);
            }

            // The log is read again on every call that still has steps 2 to 5 ahead. Entry indexes
            // into its lists, so those lists have to come back in the same order each time.
            var log = progress.Step <= 5 ? ReadLog(system, header.Id) : new MergeLog();
            if (progress.Step == 2)
            {
                // False means the deadline was reached; Entry and Offset already mark where to go
                // on.
                if (!MoveChildrenBack(log, table, sourceId, targetId, progress, result)) return false;
                Next(progress, 3);
            }
            if (progress.Step == 3)
            {
                if (!MovePartiesBack(log, table, sourceId, targetId, progress, result)) return false;
                Next(progress, 4);
            }

            if (progress.Step == 4)
            {
                if (!MoveLinksBack(log, table, sourceId, targetId, progress, result)) return false;
                Next(progress, 5);
            }
            if (progress.Step == 5)
            {
                if (!MoveListsBack(log, sourceId, targetId, progress, result)) return false;
                Next(progress, 6);
            }

            if (progress.Step == 6)
            {
                // A missing or unparsable bulk operation id skips the reopen, and the step still
                // moves on to 7.
                var primaryRecord = header.GetAttributeValue<string>("cow_bulkoperationid");
                if (Guid.TryParse(primaryRecord, out var bulkOperation))
                    try { new CommonMergeLogic(system, system, null, null, null, logger)
                          .ReopenRecordInBulkOperation(bulkOperation, sourceId); }
                    catch (Exception error) { Note(result, "The detection run still lists the merged record as merged: " + error.Message); }
                Next(progress, 7);
            }
            return true;
        }

        // The marker moves on with the step, so a step that was stopped part of the way
        // starts its counter again from zero.
        private static void Next(MergeUndoProgress progress, int step)
        {
            // Entry and Offset are positions inside one step, so they start from zero whenever the
            // step changes.
            progress.Step = step;
            progress.Entry = 0;
            progress.Offset = 0;
        }

        // Whether the deadline has passed; the first piece of work always runs.
        private bool OutOfTime() => Deadline.HasValue && workDone > 0 && DateTime.UtcNow >= Deadline.Value;

        // How many records the next page takes, from the time measured per record and
        // the time left; 0 when no worthwhile page fits before the deadline.
        private int NextPage(int left, bool firstOfTable)
        {
            // Without a deadline, the first page of a table is at most 10 records. Later pages aim
            // at 60 seconds of work, with at least 1 and at most 500 records.
            if (!Deadline.HasValue)
                return firstOfTable || secondsPerRecord <= 0
                    ? Math.Min(MinPage, left)
                    : (int)Math.Min(left, Math.Min(Page, Math.Max(1, Math.Floor(UntimedPageSeconds / secondsPerRecord))));
            // With a deadline, a page may use half of the time left. For example, 40 s left at 0.1
            // s per record gives floor(40 × 0.5 / 0.1) = 200.
            var secondsLeft = (Deadline.Value - DateTime.UtcNow).TotalSeconds;
            var size = Page;
            if (secondsPerRecord > 0)
                size = (int)Math.Min(size, Math.Floor(Math.Max(0, secondsLeft) * 0.5 / secondsPerRecord));
            // The first page of a table, counted from the offset where this call started, or any
            // page sized before a rate is known, is held to 25 records so its time can be
            // measured.
            if (firstOfTable || secondsPerRecord <= 0) size = Math.Min(size, ProbePage);
            size = Math.Min(size, left);
            // With 1 s left at 0.1 s per record, the size is floor(0.5 / 0.1) = 5, which is below
            // 10, so the step stops if work has already been done.
            if (size >= Math.Min(MinPage, left)) return size;
            // Too little time for a page: stop, unless nothing has been done yet.
            return workDone > 0 ? 0 : Math.Min(ProbePage, left);
        }

        // Puts the merged record back into the state and status it had before the merge.
        private void Reactivate(Entity header, string table, Entity source, MergeUndoResult result)
        {
            // The state and status recorded before the merge, set against the record's current
            // ones read in Run. A missing current value reads as 0.
            var sourceState = header.GetAttributeValue<int?>("cow_sourcestatecode");
            var sourceStatus = header.GetAttributeValue<int?>("cow_sourcestatuscode");
            var atMerge = source.GetAttributeValue<OptionSetValue>("statecode")?.Value ?? 0;
            var atMergeStatus = source.GetAttributeValue<OptionSetValue>("statuscode")?.Value ?? 0;

            var reference = new EntityReference(table, source.Id);
            // No state was recorded. A record not in state 0 is set to state 0, and status -1 asks
            // for that state's default status.
            if (sourceState == null)
            {
                // No state recorded: activate.
                if (atMerge != 0)
                {
                    var fault = TryExecute(service, new SetStateRequest
                    {
                        EntityMoniker = reference, State = new OptionSetValue(0),
                        Status = new OptionSetValue(-1)
                    });
                    if (fault != null) { result.StateLeft = true;
                        Note(result, "The merged record was left inactive (its status before the merge was not recorded, and making it active was refused): " + fault); }
                    else Note(result, "The merged record's status before the merge was not recorded, so it was made active with its table's default status.");
                }
                return;
            }

            // The record is already in its recorded state, with its recorded status or no status
            // recorded, so nothing is written.
            if (sourceState.Value == atMerge && (sourceStatus == null || sourceStatus.Value == atMergeStatus)) return;

            // Status -1 is used when only the state was recorded. A refusal sets StateLeft, which
            // makes the outcome "partly".
            var later = TryExecute(service, new SetStateRequest
            {
                EntityMoniker = reference, State = new OptionSetValue(sourceState.Value),
                Status = new OptionSetValue(sourceStatus ?? -1)
            });
            if (later != null) { result.StateLeft = true;
                Note(result, "The merged record was left inactive/closed: " + later); }
        }

        // Puts the kept record's columns back where they still hold what the merge wrote.
        private void RestoreFields(Entity header, string table, Guid targetId, MergeUndoResult result)
        {
            // A JSON list of changes, each with a column name, Before and After values encoded by
            // MergeValueCodec, and an Unrecorded flag. An empty field means no changes.
            var stored = header.GetAttributeValue<string>("cow_fieldchanges");
            var changes = string.IsNullOrEmpty(stored)
                ? new List<FieldChange>()
                : JsonConvert.DeserializeObject<FieldChangeList>(stored)?.Fields ?? new List<FieldChange>();

            // Step 1 counts as one piece of work, so the paged steps after it may stop at the
            // deadline.
            workDone++;

            foreach (var change in changes.Where(c => c.Unrecorded))
            {
                result.FieldsLeft++;
                Note(result, "Column " + change.Attribute + ": its value (a party list, an "
                    + "image...) could not be recorded at merge time, so it was left as the merge wrote it.");
            }

            // Changes without a column name are skipped without a note.
            var settable = changes.Where(c => !c.Unrecorded && !string.IsNullOrEmpty(c.Attribute)).ToList();
            if (settable.Count == 0) return;

            // Reads each changed column once. A failed read throws, and FailedPartway reports it.
            var kept = TryRetrieve(service, table, targetId,
                new ColumnSet(settable.Select(c => c.Attribute).Distinct().ToArray()), out var fault);
            if (kept == null) throw new InvalidPluginExecutionException("The kept record's columns could not be read: " + fault);

            var restore = new Entity(table, targetId);
            foreach (var change in settable)
            {
                // The current value is encoded the same way as the recorded ones. Equal to Before
                // means the column is already back, and it is counted as restored so a rerun
                // changes nothing. Different from After means it changed after the merge and is
                // left alone. Only a value equal to After is set back.
                var now = MergeValueCodec.Encode(kept.Contains(change.Attribute) ? kept[change.Attribute] : null);
                if (now == change.Before) { result.FieldsRestored++; continue; }
                if (now != change.After)
                {
                    result.FieldsLeft++;
                    Note(result, "Column " + change.Attribute + ": changed after the merge, left as it is now."); continue;
                }
                // A Before value that cannot be decoded counts as left over.
                try { restore[change.Attribute] = MergeValueCodec.Decode(change.Before); }
                catch (FormatException) { result.FieldsLeft++;
                    Note(result, "Column " + change.Attribute + ": its old value cannot be read back, left as it is now."); }
            }
            if (restore.Attributes.Count == 0) return;

            // All columns are restored in one update first. If it succeeds, every column in it
            // counts as restored.
            var together = TryExecute(service, new UpdateRequest { Target = restore });
            if (together == null) { result.FieldsRestored += restore.Attributes.Count; return; }

            // The update was refused as a whole: one column at a time.
            foreach (var attribute in restore.Attributes.ToList())
            {
                var single = new Entity(table, targetId) { [attribute.Key] = attribute.Value };
                var error = TryExecute(service, new UpdateRequest { Target = single });
                if (error == null) result.FieldsRestored++;
                else { result.FieldsLeft++; Note(result, "Column " + attribute.Key + ": " + error); }
            }
        }

        // Points the related records the merge moved to the kept record back at the
        // merged record, page by page.
        private bool MoveChildrenBack(MergeLog log, string table, Guid sourceId, Guid targetId,
            MergeUndoProgress progress, MergeUndoResult result)
        {
            // Goes on from the entry and offset saved by an earlier call. Every later entry starts
            // at offset 0.
            for (var entityIndex = progress.Entry; entityIndex < log.Reparented.Count; entityIndex++)
            {
                var entry = log.Reparented[entityIndex];
                var primary = PrimaryIdAttribute(entry.Entity);
                // With no primary id, the table's metadata could not be read. The rest of the
                // entry from the saved offset counts as left over.
                if (primary == null)
                {
                    result.RecordsLeft += entry.Ids.Count - progress.Offset;
                    Note(result, entry.Entity + ": the table is gone, " + (entry.Ids.Count - progress.Offset) + " record(s) left.");
                    progress.Entry = entityIndex + 1; progress.Offset = 0;
                    continue;
                }

                // These counters cover only the part of the entry handled in this call; they are
                // added to the result and noted when the entry ends or the call stops.
                var noLongerMine = 0; var deleted = 0; var notMoved = 0;
                var unreadable = 0; var alsoOnKept = 0; string fault = null;
                // An id that cannot be parsed throws, and the undo fails part of the way.
                var children = entry.Ids.Select(Guid.Parse).ToList();
                var timedOut = false;
                for (var from = progress.Offset; from < children.Count;)
                {
                    // A size of 0, from the deadline or from NextPage, saves the current entry and
                    // offset and stops the step.
                    var size = OutOfTime() ? 0 : NextPage(children.Count - from, from == progress.Offset);
                    if (size == 0) { progress.Entry = entityIndex; progress.Offset = from; timedOut = true; break; }

                    workDone++;
                    var pageStarted = DateTime.UtcNow;
                    var ids = children.GetRange(from, size);
                    // Rereads only the lookup column, for just this page of ids, with the caller's
                    // access.
                    var query = new QueryExpression(entry.Entity)
                    {
                        ColumnSet = new ColumnSet(entry.Attribute), NoLock = true
                    };
                    query.Criteria.AddCondition(primary, ConditionOperator.In, ids.Cast<object>().ToArray());
                    var reread = TryRetrieveMultiple(service, query, out var rereadFault);
                    if (reread == null)
                    {
                        // If the page cannot be read, all of its records count as unreadable, and
                        // the last fault is kept for the note.
                        unreadable += ids.Count; fault = rereadFault;
                    }
                    else
                    {
                        // Ids that did not come back were either deleted or are hidden from the
                        // caller. CountExisting counts the ones the system can still see, and the
                        // rest are taken as deleted.
                        var gone = ids.Except(reread.Select(r => r.Id)).ToList();
                        var onKept = gone.Count == 0 ? 0 : CountExisting(entry.Entity, primary, gone);
                        alsoOnKept += onKept;
                        deleted += gone.Count - onKept;
                        var updates = new List<Entity>();
                        foreach (var child in reread)
                        {
                            // A missing lookup reads as Guid.Empty, which counts as pointing
                            // elsewhere. Records already pointing at the merged record count as
                            // back, so a rerun of the page changes nothing.
                            var now = child.GetAttributeValue<EntityReference>(entry.Attribute)?.Id ?? Guid.Empty;
                            // Already back on the merged record.
                            if (now == sourceId) result.RecordsBack++;
                            // No longer pointing at the kept record: someone has put it somewhere else.
                            else if (now != targetId) noLongerMine++;
                            else
                            {
                                var back = new Entity(entry.Entity, child.Id);
                                back[entry.Attribute] = new EntityReference(table, sourceId);
                                updates.Add(back);
                            }
                        }
                        // An update refused in the batch is tried again as a closed record.
                        var failedHere = 0;
                        // Each update the batch refused is tried once more as a closed record. The
                        // batch's fault message is kept ahead of the retry's.
                        foreach (var failure in UpdateAll(updates))
                        {
                            try { merge.UpdateClosedEntity(failure.Key); }
                            catch (Exception error)
                            {
                                failedHere++;
                                fault = failure.Value ?? error.Message;
                            }
                        }
                        notMoved += failedHere;
                        result.RecordsBack += updates.Count - failedHere;
                        // The rate comes from this page alone. Its floor of 1e-06 keeps it above
                        // 0, which NextPage reads as unmeasured.
                        secondsPerRecord = Math.Max(1e-06, (DateTime.UtcNow - pageStarted).TotalSeconds / ids.Count);
                    }
                    from += size;
                }

                result.RecordsLeft += noLongerMine + deleted + notMoved + unreadable + alsoOnKept;
                if (noLongerMine > 0)
                    Note(result, entry.Entity + " (" + entry.Attribute + "): " + noLongerMine
                        + " now point at another record, left there.");
                if (deleted > 0)
                    Note(result, entry.Entity + " (" + entry.Attribute + "): " + deleted
                        + " were deleted after the merge.");
                if (alsoOnKept > 0)
                    Note(result, entry.Entity + " (" + entry.Attribute + "): " + alsoOnKept
                        + " are not readable with your access, left with the kept record.");
                if (notMoved > 0)
                    Note(result, entry.Entity + " (" + entry.Attribute + "): " + notMoved
                        + " could not be moved back - " + fault);
                if (unreadable > 0)
                    Note(result, entry.Entity + " (" + entry.Attribute + "): " + unreadable
                        + " could not be read - " + fault);
                // Leaves with counts and notes written for the part done. Entry and Offset were
                // saved when the page size came back as 0.
                if (timedOut) return false;
                // The next entry starts at its first record.
                progress.Offset = 0;
            }
            return true;
        }

        // How many of those exist still, read with the system's access, to tell
        // records the user cannot read from deleted ones.
        private int CountExisting(string table, string primaryId, List<Guid> ids)
        {
            // With the same access, a record missing for the caller is missing for the system too,
            // so all of them count as deleted. Any error also counts none.
            if (ReferenceEquals(service, system)) return 0;
            try
            {
                var query = new QueryExpression(table) { ColumnSet = new ColumnSet(false), NoLock = true };
                query.Criteria.AddCondition(primaryId, ConditionOperator.In,
                    ids.Cast<object>().ToArray());
                // A single query with no paging, given at most one page of ids.
                return TryRetrieveMultiple(system, query, out _)?.Count ?? 0;
            }
            catch (Exception) { return 0; }
        }

        // Whether a record exists, read with the system's access.
        private bool Exists(string table, Guid id)
        {
            // With the same access, a record that could not be read is reported as not existing.
            if (ReferenceEquals(service, system)) return false;
            return TryRetrieve(system, table, id, new ColumnSet(false)) != null;
        }

        // Runs the updates in batches and returns those that failed with their fault.
        private List<KeyValuePair<Entity, string>> UpdateAll(List<Entity> updates)
        {
            var faults = new List<KeyValuePair<Entity, string>>();
            // Sends batches of up to 500 updates. An exception from Execute itself is not caught
            // here and ends the undo.
            for (var page = 0; page < updates.Count; page += Page)
            {
                var size = Math.Min(Page, updates.Count - page);
                var request = new ExecuteMultipleRequest
                {
                    Settings = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = false },
                    Requests = new OrganizationRequestCollection()
                };
                for (var i = 0; i < size; i++)
                    request.Requests.Add(new UpdateRequest { Target = updates[page + i] });
                var fresh = (ExecuteMultipleResponse)service.Execute(request);
                // RequestIndex counts from the start of this batch, so adding page maps it back to
                // the full list. Out-of-range indexes are ignored.
                foreach (var item in fresh.Responses)
                    if (item.Fault != null && item.RequestIndex >= 0 && item.RequestIndex < size)
                        faults.Add(new KeyValuePair<Entity, string>(updates[page + item.RequestIndex], item.Fault.Message));
            }
            return faults;
        }

        // Puts the merged record back into the party lists of the activities the
        // merge moved to the kept record.
        private bool MovePartiesBack(MergeLog log, string table, Guid sourceId, Guid targetId,
            MergeUndoProgress progress, MergeUndoResult result)
        {
            // One group per activity, so each activity is read and updated once for all its
            // fields. GroupBy keeps the order in which keys first appear, so Entry indexes the
            // same group on every call that reads the same log.
            var byGroup = log.Parties.GroupBy(p => new { p.ActivityEntity, p.ActivityId }).ToList();
            for (var group = progress.Entry; group < byGroup.Count; group++)
            {
                // There are no pages here; the deadline is checked once per activity.
                if (OutOfTime()) { progress.Entry = group; return false; }

                workDone++;
                // Entry points past this activity before its work starts, so every continue below
                // leaves the progress right.
                progress.Entry = group + 1;
                var this_ = byGroup[group];
                var activity = Guid.Parse(this_.Key.ActivityId);
                var fields = this_.Select(p => p.Field).Distinct().ToArray();
                var row = TryRetrieve(service, this_.Key.ActivityEntity, activity, new ColumnSet(fields));
                // If the activity cannot be read, Exists tells whether it is hidden from the
                // caller or was deleted. Either way it counts as one record left.
                if (row == null)
                {
                    result.RecordsLeft++;
                    Note(result, this_.Key.ActivityEntity + " " + activity.ToString("D")
                        + (Exists(this_.Key.ActivityEntity, activity)
                            ? ": not readable with your access, left as it is."
                            : ": deleted after the merge."));
                    continue;
                }

                var change = new Entity(this_.Key.ActivityEntity, activity);
                var restoredTheKept = false;
                string fault;
                foreach (var entry in this_)
                {
                    // A missing party list is treated as empty.
                    var current = row.GetAttributeValue<EntityCollection>(entry.Field) ?? new EntityCollection();
                    // The merged record is on it already.
                    if (current.Entities.Any(p => p.GetAttributeValue<EntityReference>("partyid")?.Id == sourceId))
                    {
                        // A list that already holds the merged record needs no change. The
                        // activity then counts as back if nothing else is written.
                        restoredTheKept = true;
                        continue;
                    }
                    // TargetWasThere false means the merge swapped the kept record in for the
                    // merged record. If the kept record is no longer on the list, someone changed
                    // it, and the list is left alone.
                    if (!entry.TargetWasThere && !current.Entities.Any(p =>
                            p.GetAttributeValue<EntityReference>("partyid")?.Id == targetId))
                    {
                        result.RecordsLeft++;
                        Note(result, this_.Key.ActivityEntity + " " + activity.ToString("D") + " ("
                            + entry.Field + "): the kept record is no longer on it, left as it is.");
                        continue;
                    }
                    // Rebuilds the list party by party, keeping each party and its addressused.
                    // The merged record that takes the kept record's place gets no addressused.
                    var rebuilt = new EntityCollection { EntityName = "activityparty" };
                    foreach (var party in current.Entities)
                    {
                        var who = party.GetAttributeValue<EntityReference>("partyid");
                        // The kept record took the merged record's place: swap it back.
                        if (!entry.TargetWasThere && who != null && who.Id == targetId)
                            rebuilt.Entities.Add(Party(new EntityReference(table, sourceId), null));
                        else
                            rebuilt.Entities.Add(Party(who, party.GetAttributeValue<string>("addressused")));
                    }
                    // If the kept record was on the list before the merge, it stays, and the
                    // merged record is added alongside it.
                    if (entry.TargetWasThere)
                        rebuilt.Entities.Add(Party(new EntityReference(table, sourceId), null));
                    change[entry.Field] = rebuilt;
                }
                // Nothing to write. The activity counts as back only if one of its lists already
                // held the merged record.
                if (change.Attributes.Count == 0) { if (restoredTheKept) result.RecordsBack++; continue; }

                // One update per activity. If it is refused, the closed-record retry runs, and
                // both fault messages are kept if that fails too.
                fault = TryExecute(service, new UpdateRequest { Target = change });
                if (fault != null)
                {
                    try { merge.UpdateClosedEntity(change); fault = null; }
                    catch (Exception error) { fault += " / " + error.Message; }
                }
                // Counts one per activity, whatever number of fields it changed.
                if (fault == null) result.RecordsBack++;
                else { result.RecordsLeft++; Note(result, this_.Key.ActivityEntity + " " + activity.ToString("D") + ": " + fault); }
            }
            return true;
        }

        /// <summary>
        /// Builds an activity party, leaving out a null party and an empty address.
        /// </summary>
        private static Entity Party(EntityReference who, string addressUsed)
        {
            var party = new Entity("activityparty");
            if (who != null) party["partyid"] = who;
            if (!string.IsNullOrEmpty(addressUsed)) party["addressused"] = addressUsed;
            return party;
        }

        // Takes the many-to-many links the merge added to the kept record off it and
        // gives the merged record back the ones it lost.
        private bool MoveLinksBack(MergeLog log, string table, Guid sourceId, Guid targetId,
            MergeUndoProgress progress, MergeUndoResult result)
        {
            for (var entryIndex = progress.Entry; entryIndex < log.Associations.Count; entryIndex++)
            {
                // The deadline is checked once per link. Entry points past the link before its
                // work starts.
                if (OutOfTime()) { progress.Entry = entryIndex; return false; }

                workDone++;
                progress.Entry = entryIndex + 1;
                var link = log.Associations[entryIndex];
                var other = new EntityReference(link.OtherEntity, Guid.Parse(link.OtherId));
                string fault = null;
                // A fault that reads as "does not exist" or "not found" counts as already removed,
                // so a rerun passes.
                if (link.AddedToTarget)
                {
                    var removed = TryExecute(service, new DisassociateRequest
                    {
                        Target = new EntityReference(table, targetId),
                        Relationship = LinkRelationship(link),
                        RelatedEntities = new EntityReferenceCollection { other }
                    });
                    if (removed != null && !Gone(removed)) fault = removed;
                }
                // The merged record gets its link back only after the removal from the kept record
                // succeeded. A "duplicate" or "already" fault counts as already linked.
                if (link.RemovedFromSource && fault == null)
                {
                    var added = TryExecute(service, new AssociateRequest
                    {
                        Target = new EntityReference(table, sourceId),
                        Relationship = LinkRelationship(link),
                        RelatedEntities = new EntityReferenceCollection { other }
                    });
                    if (added != null && !AlreadyThere(added)) fault = added;
                }
                // Each log entry counts as one link, restored or left.
                if (fault == null) result.LinksBack++;
                else { result.LinksLeft++; Note(result, link.Relationship + " " + link.OtherEntity + " " + other.Id.ToString("D") + ": " + fault); }
            }
            return true;
        }

        // The relationship of a logged link, with the side of a self-referencing one.
        private static Relationship LinkRelationship(AssociationEntry entry)
        {
            var relationship = new Relationship(entry.Relationship);
            // Side "1" or "2" marks a self-referencing relationship and picks the role of the
            // record the request is made on. Any other value leaves the role unset.
            if (entry.Side == "1") relationship.PrimaryEntityRole = EntityRole.Referencing;
            else if (entry.Side == "2") relationship.PrimaryEntityRole = EntityRole.Referenced;
            return relationship;
        }

        /// <summary>
        /// Works like MoveLinksBack, per marketing list member. Its counts go into LinksBack and
        /// LinksLeft.
        /// </summary>
        private bool MoveListsBack(MergeLog log, Guid sourceId, Guid targetId,
            MergeUndoProgress progress, MergeUndoResult result)
        {
            for (var entryIndex = progress.Entry; entryIndex < log.Lists.Count; entryIndex++)
            {
                if (OutOfTime()) { progress.Entry = entryIndex; return false; }

                workDone++;
                progress.Entry = entryIndex + 1;
                var entry = log.Lists[entryIndex];
                var list = Guid.Parse(entry.ListId);
                string fault = null;
                if (entry.AddedToTarget)
                {
                    // Takes the kept record off the list when the merge added it there. A "not
                    // found" fault counts as already off.
                    var removed = TryExecute(service, new RemoveMemberListRequest { ListId = list, EntityId = targetId });
                    if (removed != null && !Gone(removed)) fault = removed;
                }
                if (entry.RemovedFromSource && fault == null)
                {
                    // Puts the merged record back on the list when the merge took it off. A
                    // "duplicate" or "already" fault counts as already back.
                    var added = TryExecute(service, new AddMemberListRequest { ListId = list, EntityId = sourceId });
                    if (added != null && !AlreadyThere(added)) fault = added;
                }
                if (fault == null) result.LinksBack++;
                else { result.LinksLeft++; Note(result, "Marketing list " + list.ToString("D") + ": " + fault); }
            }
            return true;
        }

        /// <summary>
        /// Matched on the fault text, ignoring case. For example, "Duplicate record" counts as
        /// already there.
        /// </summary>
        private static bool AlreadyThere(string fault) =>
            fault.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0
            || fault.IndexOf("already", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Matched on the fault text, ignoring case. For example, "Record does not exist" counts as
        /// gone.
        /// </summary>
        private static bool Gone(string fault) =>
            fault.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0
            || fault.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0;

        private MergeUndoResult Failed(Entity header, MergeUndoResult result, string message)
        {
            // Progress is cleared, so a later attempt starts from step 0.
            result.Outcome = "failed";
            result.Message = message;
            result.Progress = null;
            WriteOutcome(header, MergeHistoryRecorder.StatusUndoFailed, "Undo failed: " + message);
            return result;
        }

        // An undo that threw: reports what was done and which steps are left.
        private MergeUndoResult FailedPartway(Entity header, MergeUndoResult result,
            MergeUndoProgress progress, Exception error)
        {
            logger?.Log("Merge undo failed part of the way: " + error?.ToString());

            // Counts as "nothing changed" only when the undo failed before step 0 finished and no
            // counter moved.
            var nothingChanged = progress.Step == 0 && result.FieldsRestored == 0
                && result.RecordsBack == 0 && result.LinksBack == 0;
            // For example, Step 3 lists the four steps from "moving activity parties back" to the
            // last one. Math.Min keeps the skip count within the list.
            var notDone = string.Join("; ", StepNames.Skip(Math.Min(progress.Step, StepNames.Length)));
            var message = nothingChanged
                ? error.Message + " Nothing was changed."
                : "It stopped part of the way: " + error.Message
                  + string.Format(CultureInfo.InvariantCulture,
                      " Done so far: {0} column(s) restored, {1} related record(s) and {2} link(s) moved back.",
                      result.FieldsRestored, result.RecordsBack, result.LinksBack)
                  + (notDone.Length > 0 ? " Not done yet: " + notDone + "." : "")
                  + " Undo it again to finish - what is already back is recognised.";

            result.Outcome = "failed";
            result.Message = message;
            // Progress is cleared, so a retry starts from step 0 and relies on each step
            // recognising the work already back.
            result.Progress = null;
            // The failure message comes first, then the counts and notes done so far.
            WriteOutcome(header, MergeHistoryRecorder.StatusUndoFailed, "Undo failed: " + message + "\n" + Report(result));
            return result;
        }

        // Writes the final status and report to the history row.
        private void WriteOutcome(Entity header, int status, string report)
        {
            var outcome = new Entity("cow_mergehistory", header.Id);
            outcome["cow_status"] = new OptionSetValue(status);
            // Overwrites the claim with the report, cut by MergeHistoryRecorder.Truncate at
            // 100000.
            outcome["cow_undolog"] = MergeHistoryRecorder.Truncate(report, 100000);
            outcome["cow_undoneon"] = DateTime.UtcNow;
            // With no user given, the undone-by lookup is not written.
            if (undoneBy != Guid.Empty) outcome["cow_undonebyid"] = new EntityReference("systemuser", undoneBy);
            var fault = TryExecute(system, new UpdateRequest { Target = outcome });
            // A refused write is only logged; the caller still gets its result.
            if (fault != null) logger?.Log("Merge undo: history not updated: " + fault);
        }

        // The counts and notes of an undo, as text.
        public static string Report(MergeUndoResult result)
        {
            // The "left" counts in brackets appear only when they are above zero. For example, 2
            // restored and 1 left gives "Columns restored: 2 (1 left as they are)."
            var parts = new List<string>
            {
                string.Format(CultureInfo.InvariantCulture,
                    "Columns restored: {0}{1}. Related records moved back: {2}{3}. Many-to-many links restored: {4}{5}.",
                    result.FieldsRestored, result.FieldsLeft > 0 ? " (" + result.FieldsLeft + " left as they are)" : "",
                    result.RecordsBack, result.RecordsLeft > 0 ? " (" + result.RecordsLeft + " left as they are)" : "",
                    result.LinksBack, result.LinksLeft > 0 ? " (" + result.LinksLeft + " left as they are)" : "")
            };
            // Each note follows on its own line.
            parts.AddRange(result.Notes ?? new List<string>());
            return string.Join("\n", parts);
        }

        private static void Note(MergeUndoResult result, string note)
        {
            // The extra line is added only once, when the count reaches exactly 200.
            if (result.Notes.Count < MaxNotes) result.Notes.Add(note);
            else if (result.Notes.Count == MaxNotes) result.Notes.Add("… and more.");
        }

        /// <summary>Reads a merge's move log, across its detail rows.</summary>
        public static MergeLog ReadLog(IOrganizationService service, Guid historyId)
        {
            // Each detail row holds one part of the move log as a payload.
            var query = new QueryExpression("cow_mergehistorydetail")
            {
                ColumnSet = new ColumnSet("cow_payload"),
                NoLock = true
            };
            query.Criteria.AddCondition("cow_mergehistoryid", ConditionOperator.Equal, historyId);
            // Rows are read in sequence order, across all pages, so the merged lists keep the
            // order the steps index by Entry.
            query.AddOrder("cow_sequence", OrderType.Ascending);

            var log = new MergeLog();
            foreach (var row in Common.GetAllWithPaging(query, service))
            {
                var part = MergeLog.FromPayload(row.GetAttributeValue<string>("cow_payload"));
                // Reparented ids go through AddReparented as Guids; each of the other lists is
                // appended whole.
                foreach (var entry in part.Reparented) log.AddReparented(entry.Entity, entry.Attribute,
                    entry.Ids.Select(Guid.Parse));
                log.Associations.AddRange(part.Associations);
                log.Lists.AddRange(part.Lists);
                log.Parties.AddRange(part.Parties);
                log.NotMoved.AddRange(part.NotMoved);
            }
            return log;
        }

        // ===================================================================
        // Requests wrapped in ExecuteMultiple, so a fault comes back as its
        // message instead of an exception.
        // ===================================================================
        private static string TryExecute(IOrganizationService on, OrganizationRequest request)
        {
            // ReturnResponses false means only a faulted request appears in Responses, so the
            // first fault found is the request's fault. An exception from Execute itself is not
            // caught.
            var response = (ExecuteMultipleResponse)on.Execute(new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = false },
                Requests = new OrganizationRequestCollection { request }
            });
            return response.Responses.FirstOrDefault(r => r.Fault != null)?.Fault.Message;
        }

        /// <summary>
        /// For callers that need only the record, not the fault text.
        /// </summary>
        private static Entity TryRetrieve(IOrganizationService on, string table, Guid id, ColumnSet columns)
        {
            return TryRetrieve(on, table, id, columns, out _);
        }

        private static Entity TryRetrieve(IOrganizationService on, string table, Guid id, ColumnSet columns,
            out string fault)
        {
            var response = (ExecuteMultipleResponse)on.Execute(new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = true },
                Requests = new OrganizationRequestCollection
                {
                    new RetrieveRequest { Target = new EntityReference(table, id), ColumnSet = columns }
                }
            });
            var answer = response.Responses.FirstOrDefault();
            // An empty response list is reported as the fault "no answer", and null is returned.
            fault = answer?.Fault?.Message ?? (answer == null ? "no answer" : null);
            return answer != null && answer.Fault == null ? ((RetrieveResponse)answer.Response).Entity : null;
        }

        private static List<Entity> TryRetrieveMultiple(IOrganizationService on,
            QueryExpression query, out string fault)
        {
            // A single RetrieveMultiple with no paging. The callers pass at most one page of ids.
            var response = (ExecuteMultipleResponse)on.Execute(new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = true },
                Requests = new OrganizationRequestCollection
                {
                    new RetrieveMultipleRequest { Query = query }
                }
            });
            var answer = response.Responses.FirstOrDefault();
            fault = answer?.Fault?.Message ?? (answer == null ? "no answer" : null);
            return answer != null && answer.Fault == null
                ? ((RetrieveMultipleResponse)answer.Response).EntityCollection.Entities.ToList()
                : null;
        }

        // The primary id column of each table, read once from the metadata.
        private readonly static Dictionary<string, string> PrimaryIds = new Dictionary<string, string>();
        /// <summary>
        /// Guards the static cache shared by all instances.
        /// </summary>
        private readonly static object PrimaryIdsGate = new object();

        private string PrimaryIdAttribute(string table)
        {
            // The lookup and the write take the lock separately. Two threads may both read the
            // metadata for one table, and both then store the same value.
            lock (PrimaryIdsGate)
                if (PrimaryIds.TryGetValue(table, out var known)) return known;
            string primary;
            try
            {
                // Read with the system's access. A failure returns null and is not cached, so a
                // later call asks again.
                primary = ((RetrieveEntityResponse)system.Execute(new RetrieveEntityRequest
                {
                    LogicalName = table, EntityFilters = EntityFilters.Entity
                })).EntityMetadata.PrimaryIdAttribute;
            }
            catch (Exception) { return null; }
            lock (PrimaryIdsGate) PrimaryIds[table] = primary;
            return primary;
        }
    }
}
