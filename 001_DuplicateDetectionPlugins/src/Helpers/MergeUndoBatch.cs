using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    // Undoes a whole set of merges server-side in one request: it pages the matching merge
    // headers itself (25 at a time) and undoes each through MergeUndo. A request that runs out
    // of its time budget comes back with hasMore and a cursor for the client to send straight back.

    [DataContract]
    public class UndoBulkRequest
    {
        [DataMember(Name = "ids", EmitDefaultValue = false)] public List<string> Ids { get; set; }
        [DataMember(Name = "bulkOperationId", EmitDefaultValue = false)] public string BulkOperationId { get; set; }
        [DataMember(Name = "table", EmitDefaultValue = false)] public string Table { get; set; }
        [DataMember(Name = "flow", EmitDefaultValue = false)] public int? Flow { get; set; }
        [DataMember(Name = "mergedBy", EmitDefaultValue = false)] public string MergedBy { get; set; }

        // "Undo everything, however many the filters match" - the caller must say so explicitly
        // (MergeUndoBatch.IsUnbounded).
        [DataMember(Name = "all", EmitDefaultValue = false)] public bool All { get; set; }

        // Resume point: the (createdon, mergehistoryid) of the last merge handled. createdon
        // alone is not a key - many rows can share the same tick - so the id breaks
        // the tie (see Next).
        [DataMember(Name = "cursorOn", EmitDefaultValue = false)] public string CursorOn { get; set; }
        [DataMember(Name = "cursorId", EmitDefaultValue = false)] public string CursorId { get; set; }

        // One merge's undo that paused part way, resumed before anything else.
        [DataMember(Name = "inProgress", EmitDefaultValue = false)] public MergeUndoProgress InProgress { get; set; }

        [DataMember(Name = "totals", EmitDefaultValue = false)] public UndoBulkTotals Totals { get; set; }
    }

    [DataContract]
    public class UndoBulkTotals
    {
        [DataMember(Name = "undone")] public int Undone { get; set; }
        [DataMember(Name = "partly")] public int Partly { get; set; }
        [DataMember(Name = "failed")] public int Failed { get; set; }
        [DataMember(Name = "refused")] public int Refused { get; set; }

        [DataMember(Name = "problems")]
        public List<string> Problems { get; set; } = new List<string>();

        public int Handled { get { return Undone + Partly + Failed + Refused; } }
        public string Summary()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} undone, {1} partly undone, {2} failed, {3} could not be undone.", Undone, Partly, Failed, Refused);
        }
    }

    [DataContract]
    public class UndoBulkResponse
    {
        [DataMember(Name = "request")] public UndoBulkRequest Request { get; set; }
        [DataMember(Name = "totals")] public UndoBulkTotals Totals { get; set; }
        [DataMember(Name = "hasMore")] public bool HasMore { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }

        [DataMember(Name = "results")]
        public List<MergeUndoResult> Results { get; set; } = new List<MergeUndoResult>();
    }

    public static class MergeUndoBatch
    {
        private const int MaxProblems = 500;

        // Merge headers read per page in Run.
        private const int PageSize = 25;

        // Chunk size for "merge id IN (...)" conditions. A caller passing
        // 1,200 ids gets 3 chunks of up to 500 each.
        private const int IdsPerCondition = 500;

        public static UndoBulkResponse Run(MergeUndo undo, IOrganizationService system, UndoBulkRequest request, TimeSpan budget)
        {
            // Totals is one object shared by request and response, so a caller that sends the
            // request back gets counts that keep adding up across calls instead of restarting at
            // zero.
            request = request ?? new UndoBulkRequest();
            request.Totals = request.Totals ?? new UndoBulkTotals();
            request.Totals.Problems = request.Totals.Problems ?? new List<string>();
            var response = new UndoBulkResponse { Request = request, Totals = request.Totals };

            var timer = Stopwatch.StartNew();
            // MergeUndo gets the same budget as a UTC deadline, while the loop below measures it
            // with the stopwatch.
            undo.Deadline = DateTime.UtcNow + budget;
            var worked = false;

            if (request.InProgress != null)
            {
                Guid inProgressId;
                Entity inProgressHeader = null;
                // An unparsable HistoryId is treated the same as a deleted header: the paused undo
                // is dropped.
                if (Guid.TryParse(request.InProgress.HistoryId, out inProgressId)) {
                    try {
                        inProgressHeader = system.Retrieve("cow_mergehistory", inProgressId, new ColumnSet(MergeUndo.HeaderColumns));
                    } catch (Exception) {
                        // Deleted since; treat as resolved.
                        inProgressHeader = null;
                    }
                }

                if (inProgressHeader == null) {
                    // Header gone; clear and carry on with the outer loop.
                    request.InProgress = null;
                } else {
                    // The resumed merge counts as work, so the budget check below can stop the
                    // loop before the first new header.
                    worked = true;
                    // A resumed merge that pauses again or is busy ends the call before any new
                    // header is read, and the cursor stays where it was.
                    if (!Handle(undo, request, response, inProgressHeader, request.InProgress)) {
                        response.HasMore = true;
                        return response;
                    }
                }
            }

            // Each page starts after the cursor that Handle advanced. Every handled header, failed
            // ones included, drops out of later pages, so the loop ends.
            while (true)
            {
                var headers = Next(system, request, PageSize);
                if (headers.Count == 0)
                {
                    // Nothing left that matches the filter.
                    response.HasMore = false;
                    break;
                }

                foreach (var header in headers)
                {
                    // Once something has been worked this call, stop at the budget; if nothing
                    // has, the response can't help the caller, so carry on past the cutoff.
                    if (worked && timer.Elapsed >= budget)
                    {
                        response.HasMore = true;
                        return response;
                    }
                    worked = true;
                    if (!Handle(undo, request, response, header, null)) {
                        response.HasMore = true;
                        return response;
                    }
                }
            }

            return response;
        }

        // Undoes one merge (or resumes the paused one) for the bulk response. A "paused"
        // outcome sets request.InProgress; "paused" and "busy" both end this call.
        private static bool Handle(MergeUndo undo, UndoBulkRequest request, UndoBulkResponse response, Entity header, MergeUndoProgress resume)
        {
            MergeUndoResult result;
            try {
                result = undo.Undo(header, resume);
            } catch (Exception ex) {
                // A throw becomes a "failed" result, so the cursor moves past that merge and the
                // rest of the batch still runs.
                result = new MergeUndoResult { Outcome = "failed", Name = header.GetAttributeValue<string>("cow_name"), Message = ex.Message };
            }

            // A paused or busy merge is not counted and does not move the cursor, so the next call
            // picks up the same header again. Busy leaves InProgress as it was.
            if (result.Outcome == "paused") { request.InProgress = result.Progress; return false; }
            if (result.Outcome == "busy") { return false; }

            // The cursor moves only after a final outcome, so each merge is counted exactly once
            // across calls.
            request.InProgress = null;
            response.Results.Add(result);
            Count(request.Totals, result);
            var done = header.GetAttributeValue<DateTime>("createdon");
            request.CursorOn = done.ToString("o", CultureInfo.InvariantCulture);
            request.CursorId = header.Id.ToString("D");
            return true;
        }

        private static void Count(UndoBulkTotals totals, MergeUndoResult result)
        {
            switch (result.Outcome) {
                // "undone" returns early and adds no problem line. Every other outcome adds one.
                case "undone": totals.Undone += 1; return;
                case "partly": totals.Partly += 1; break;
                case "refused": totals.Refused += 1; break;
                default: totals.Failed += 1; break;
            }
            // Only the first 500 problem lines are kept, to bound the response size. The counts
            // keep going past that.
            if (totals.Problems.Count < MaxProblems) {
                // A partly undone merge lists at most its first three notes.
                var note = result.Outcome == "partly" ? "partly undone - " + string.Join(" ", result.Notes.Take(3)) : result.Message;
                totals.Problems.Add((result.Name ?? "?") + ": " + note);
            }
        }

        // The filtered headers the caller asked for, oldest first (the order the merges
        // happened), starting after the cursor.
        public static List<Entity> Next(IOrganizationService system, UndoBulkRequest request, int count)
        {
            var query = new QueryExpression("cow_mergehistory") {
                ColumnSet = new ColumnSet(MergeUndo.HeaderColumns),
                TopCount = count,
                NoLock = true
            };
            Filter(query.Criteria, request);

            DateTime createdOn;
            Guid historyId;
            if (DateTime.TryParse(request.CursorOn, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out createdOn) && Guid.TryParse(request.CursorId, out historyId))
            {
                // Keyset paging: (createdon > cursor) OR (createdon = cursor AND id > cursorId).
                // This must match the two orders below, or rows are skipped or read twice.
                var after = new FilterExpression(LogicalOperator.Or);
                // The cursor was written with "o" from createdon and parsed with RoundtripKind, so
                // its Kind survives and the comparison is made in UTC.
                after.AddCondition("createdon", ConditionOperator.GreaterThan, createdOn.ToUniversalTime());
                var tie = after.AddFilter(LogicalOperator.And);
                tie.AddCondition("createdon", ConditionOperator.Equal, createdOn.ToUniversalTime());
                tie.AddCondition("cow_mergehistoryid", ConditionOperator.GreaterThan, historyId);
                query.Criteria.AddFilter(after);
            }
            query.AddOrder("createdon", OrderType.Ascending);
            query.AddOrder("cow_mergehistoryid", OrderType.Ascending);
            return system.RetrieveMultiple(query).Entities.ToList();
        }

        // How many headers the filter matches, capped - the precise count behind "undo all N".
        public static int CountRemaining(IOrganizationService system, UndoBulkRequest request, int cap)
        {
            var query = new QueryExpression("cow_mergehistory") {
                ColumnSet = new ColumnSet(false),
                NoLock = true,
                PageInfo = new PagingInfo { Count = 5000, PageNumber = 1 }
            };
            Filter(query.Criteria, request);
            var matched = 0;
            while (true)
            {
                var result = system.RetrieveMultiple(query);
                matched += result.Entities.Count;
                // Reads stop at the first page that reaches cap. With cap 100 and 5000 rows a
                // page, only one page is read and 100 is returned.
                if (!result.MoreRecords || matched >= cap) return Math.Min(matched, cap);
                query.PageInfo.PageNumber += 1;
                query.PageInfo.PagingCookie = result.PagingCookie;
            }
        }

        private static void Filter(FilterExpression criteria, UndoBulkRequest request)
        {
            // Only these status values with cow_undoable true can be picked, for both Next and
            // CountRemaining.
            criteria.AddCondition("cow_status", ConditionOperator.In, MergeHistoryRecorder.StatusMerged, MergeHistoryRecorder.StatusUndoFailed, MergeHistoryRecorder.StatusFailed);
            criteria.AddCondition("cow_undoable", ConditionOperator.Equal, true);

            Guid id;
            if (request.Ids != null && request.Ids.Count > 0) {
                // The ids go in chunks, each its own In condition, OR'ed together.
                var distinctIds = request.Ids
                    .Select(i => Guid.TryParse(i, out var g) ? g : Guid.Empty)
                    .Where(g => g != Guid.Empty)
                    .Distinct()
                    .ToList();
                // If no id parses, an id condition is still added. Leaving it out would widen the
                // query to every undoable merge instead of the ids asked for.
                if (distinctIds.Count == 0) distinctIds.Add(Guid.Empty);
                var idFilter = criteria.AddFilter(LogicalOperator.Or);
                for (var start = 0; start < distinctIds.Count; start += IdsPerCondition)
                    idFilter.AddCondition("cow_mergehistoryid", ConditionOperator.In,
                        distinctIds.Skip(start).Take(IdsPerCondition).Cast<object>().ToArray());
            }
            // Braces are trimmed and the id lowercased, so "{AB-CD}" and "ab-cd" give the same
            // condition.
            if (!string.IsNullOrWhiteSpace(request.BulkOperationId)) criteria.AddCondition("cow_bulkoperationid", ConditionOperator.Equal, request.BulkOperationId.Trim('{', '}').ToLowerInvariant());
            if (!string.IsNullOrWhiteSpace(request.Table)) criteria.AddCondition("cow_table", ConditionOperator.Equal, request.Table);
            if (request.Flow.HasValue) criteria.AddCondition("cow_flow", ConditionOperator.Equal, request.Flow.Value);
            if (!string.IsNullOrWhiteSpace(request.MergedBy)) criteria.AddCondition("cow_mergedbyid", ConditionOperator.Equal, Guid.TryParse(request.MergedBy, out id) ? id : Guid.Empty);
        }

        // Whether the request has no filter at all and doesn't say All explicitly.
        public static bool IsUnbounded(UndoBulkRequest request)
        {
            // A true result means the request has no filter, so the caller has to set All to go
            // ahead.
            return !request.All
                && (request.Ids == null || request.Ids.Count == 0)
                && string.IsNullOrWhiteSpace(request.BulkOperationId)
                && string.IsNullOrWhiteSpace(request.Table)
                && !request.Flow.HasValue
                && string.IsNullOrWhiteSpace(request.MergedBy);
        }
    }
}
