using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Builds the duplicate sets and counts for the Show duplicates page.
    ///
    /// A run of at most FoldLimit result rows is read whole and folded into sets.
    /// Above that it is counted with ReturnTotalRecordCount and the rows are read only for the
    /// page in hand.
    /// 
    /// Folding and counting must be the same code, so the list and the page agree.
    /// </summary>
    public class DuplicateResultOperations : BaseOperation
    {
        /// <summary>
        /// Runs at or below this many result rows are read whole and folded into sets here.
        /// Above it the page shows the rows as stored and takes the counts from the stored figures.
        /// </summary>
        public static int FoldLimit = 25000;

        /// <summary>
        /// Both the folded and the unfolded paths clamp page sizes to these two values. Tidy also
        /// uses MaxPageSize as its default batch.
        /// </summary>
        private const int DefaultPageSize = 50;
        private const int MaxPageSize = 200;

        // cow_duplicatedetectionbulkoperation statuscode.
        private const int StatusRunning = 1;
        private const int StatusStopped = 181470001;

        // cow_status of an active record.
        private const int RecordActive = 100000000;

        /// <summary>
        /// Runs shown per page of the run list.
        /// </summary>
        private const int RunsPerPage = 20;

        private class Row
        {
            public Guid Id;            // row id, for opening the record
            public Guid? ResultId;     // the anchor this row belongs to
            public string RecordKey;   // normalised Target Record ID
            public string RecordId;    // as stored
            public string Name;
            public bool Active;
            public bool Merged;
            public bool Failed;
            public DateTime? CreatedOn;
            public DateTime? ModifiedOn;
            public string MatchedOn;
            public int? MatchScore;
            public bool Truncated;
        }

        private class RunData
        {
            /// <summary>
            /// Folded is false only when Load found more rows than FoldLimit and stopped before
            /// reading duplicates.
            /// </summary>
            public bool Folded;
            public List<Row> Results = new List<Row>();
            public List<Row> Duplicates = new List<Row>();
        }

        /// <summary>
        /// ExecuteApi: one run's header, rule, merge job and counts.
        /// </summary>
        public void Summary(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            DuplicateResultSummaryResponse response;

            try
            {
                // A missing request body is read as an empty object, so the missing id is reported
                // instead of a null reference.
                var request = JsonConvert.DeserializeObject<DuplicateResultSummaryRequest>(operation.cow_Request ?? "{}") ?? new DuplicateResultSummaryRequest();

                if (!Guid.TryParse(request.BulkOperationId, out var bulkOperationId))
                {
                    throw new InvalidPluginExecutionException("bulkOperationId is required.");
                }

                RequireLicence(LicenseValidation.CheckLicenseResultOnly(pluginContext.OrganizationServiceAsSystem));

                response = Summary(pluginContext.OrganizationServiceAsSystem, bulkOperationId, request.SkipCounts);
            }
            catch (Exception ex)
            {
                response = new DuplicateResultSummaryResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public DuplicateResultSummaryResponse Summary(IOrganizationService orgService, Guid bulkOperationId)
        {
            return Summary(orgService, bulkOperationId, false);
        }

        /// <summary>
        /// ExecuteApi: the alternative match groups of a run's rule, or of a rule given directly.
        /// </summary>
        public void MatchAlternatives(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            MatchAlternativesResponse response;

            try
            {
                var request = JsonConvert.DeserializeObject<MatchAlternativesRequest>(operation.cow_Request ?? "{}") ?? new MatchAlternativesRequest();

                RequireLicence(LicenseValidation.CheckLicenseResultOnly(pluginContext.OrganizationServiceAsSystem));

                // When both ids are given, the run id wins and the rule id is ignored.
                if (Guid.TryParse(request.BulkOperationId, out var bulkOperationId))
                {
                    response = MatchAlternatives(pluginContext.OrganizationServiceAsSystem, bulkOperationId);
                }
                else if (Guid.TryParse(request.RuleId, out var ruleId))
                {
                    response = AlternativesForRule(pluginContext.OrganizationServiceAsSystem, ruleId);
                }
                else
                {
                    throw new InvalidPluginExecutionException("bulkOperationId or ruleId is required.");
                }
            }
            catch (Exception ex)
            {
                response = new MatchAlternativesResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public MatchAlternativesResponse MatchAlternatives(IOrganizationService orgService, Guid bulkOperationId)
        {
            var response = EmptyAlternatives();

            Entity run;
            try
            {
                // A run that cannot be read gives the default bars and no alternatives, rather
                // than an error.
                run = orgService.Retrieve("cow_duplicatedetectionbulkoperation", bulkOperationId,
                    new ColumnSet("cow_duplicatedetectionruleid"));
            }
            catch (Exception)
            {
                return response;
            }

            var rule = run.GetAttributeValue<EntityReference>("cow_duplicatedetectionruleid");
            if (rule == null)
            {
                return response;
            }

            return AlternativesForRule(orgService, rule.Id);
        }

        /// <summary>
        /// The rule's score bars and, when its fields fall into two or more match groups, one
        /// description per group.
        /// </summary>
        public MatchAlternativesResponse AlternativesForRule(IOrganizationService orgService, Guid ruleId)
        {
            var response = EmptyAlternatives();

            try
            {
                var rule = orgService.Retrieve("cow_duplicatedetectionrule", ruleId,
                    new ColumnSet("cow_highbar", "cow_reviewbar"));
                // The bars are set only when the rule reads. Any failure keeps the defaults from
                // EmptyAlternatives.
                MatchScoring.BarsFor(rule.GetAttributeValue<int?>("cow_highbar"), rule.GetAttributeValue<int?>("cow_reviewbar"),
                    out var highBar, out var reviewBar);
                response.HighBar = highBar;
                response.ReviewBar = reviewBar;
            }
            catch (Exception)
            {
                // The default bars stand when the rule cannot be read.
            }

            var query = new QueryExpression("cow_duplicatedetectionfield")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_sourcefield", "cow_targetfield", "cow_textcomparison", "cow_textcomparisonn",
                    "cow_ignorewords", "cow_matchgroup")
            };
            query.Criteria.AddCondition("cow_duplicatedetectionruleid", ConditionOperator.Equal, ruleId);
            // Only active field rows take part in the groups.
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

            var fields = Common.GetAllWithPaging(query, orgService)
                .Select(e => new DuplicateDetectionField
                {
                    SourceField = e.GetAttributeValue<string>("cow_sourcefield"),
                    TargetField = e.GetAttributeValue<string>("cow_targetfield"),
                    TextComparison = e.GetAttributeValue<OptionSetValue>("cow_textcomparison") != null
                        ? e.GetAttributeValue<OptionSetValue>("cow_textcomparison").Value
                        : -1,
                    TextComparisonN = e.GetAttributeValue<int?>("cow_textcomparisonn").GetValueOrDefault(),
                    IgnoreWords = e.GetAttributeValue<string>("cow_ignorewords") ?? "",
                    MatchGroup = e.GetAttributeValue<int?>("cow_matchgroup").GetValueOrDefault()
                })
                .ToList();

            // Fields with no match group count as group 0. Example: groups 0, 0 and 1 give two
            // alternatives, while all 0 gives none.
            var groups = fields.Select(f => f.MatchGroup).Distinct().OrderBy(g => g).ToArray();
            if (groups.Length < 2)
            {
                return response;
            }

            response.Alternatives = groups
                .Select(g => new MatchAlternative { Group = g, Description = DuplicateDetection.DescribeMatchGroup(fields, g) })
                .ToArray();
            return response;
        }

        /// <summary>
        /// These default bars match the ones Summary starts from. Keep the two in step.
        /// </summary>
        private static MatchAlternativesResponse EmptyAlternatives()
        {
            return new MatchAlternativesResponse
            {
                Alternatives = new MatchAlternative[0],
                HighBar = MatchScoring.DefaultHighBar,
                ReviewBar = MatchScoring.DefaultReviewBar
            };
        }

        public DuplicateResultSummaryResponse Summary(IOrganizationService orgService, Guid bulkOperationId, bool skipCounts)
        {
            var notes = new List<string>();

            var run = orgService.Retrieve("cow_duplicatedetectionbulkoperation", bulkOperationId,
                new ColumnSet("cow_name", "cow_duplicatedetectionruleid", "cow_typename", "cow_reporturl",
                    "createdon", "createdby", "modifiedon", "statuscode", "statecode",
                    "cow_scannedrecordcount", "cow_resultrowcount", "cow_duplicatepaircount",
                    "cow_mergedrowcount", "cow_mergefailedrowcount", "cow_countssettledon"));

            var response = new DuplicateResultSummaryResponse
            {
                HighBar = MatchScoring.DefaultHighBar,
                ReviewBar = MatchScoring.DefaultReviewBar,
                Id = bulkOperationId.ToString(),
                Name = run.GetAttributeValue<string>("cow_name"),
                Entity = run.GetAttributeValue<string>("cow_typename"),
                ReportUrl = run.GetAttributeValue<string>("cow_reporturl"),
                CreatedOn = Iso(run.GetAttributeValue<DateTime?>("createdon")),
                CreatedBy = Name(run.GetAttributeValue<EntityReference>("createdby")),
                Status = StatusOf(run)
            };

            // A stopped run with no detection job behind it is taken to have been run in the
            // browser and left before the end.
            if (response.Status == "stopped" && DetectionJob(orgService, bulkOperationId) == DetectionJobState.None)
            {
                notes.Add("The window running this detection was closed before it finished, so not every record was checked. What it found is listed below; run detection again to check the rest.");
            }

            if (response.Status == "running")
            {
                // While a run is marked running, its detection job decides what is shown. Working
                // leaves it running.
                switch (DetectionJob(orgService, bulkOperationId))
                {
                    case DetectionJobState.Working:
                        break;
                    case DetectionJobState.Finished:
                        response.Status = "detected";
                        break;
                    case DetectionJobState.Failed:
                        response.Status = "stopped";
                        notes.Add("Detection stopped with an error, so this run did not check every record. What it found is listed below. Open the job it ran under to see what went wrong, then run detection again.");
                        break;
                    case DetectionJobState.Cancelled:
                        response.Status = "stopped";
                        notes.Add("Detection was cancelled, so this run did not check every record. What it found before it was cancelled is listed below.");
                        break;
                    default:
                    {
                        // No job: a run that has written nothing for a while has stopped.
                        var lastWrite = NewestResultWrittenOn(orgService, bulkOperationId) ?? run.GetAttributeValue<DateTime?>("createdon");
                        if (lastWrite.HasValue
                            && (DateTime.UtcNow - lastWrite.Value.ToUniversalTime()).TotalMinutes > ForegroundStaleMinutes)
                        {
                            response.Status = "stopped";
                            notes.Add("This run stopped before it finished, so it did not check every record. What it found is listed below.");
                        }
                        break;
                    }
                }
            }

            var rule = run.GetAttributeValue<EntityReference>("cow_duplicatedetectionruleid");
            if (rule != null)
            {
                response.RuleId = rule.Id.ToString();
                response.RuleName = rule.Name;
                // Failing to read the rule keeps the name from the lookup and the default bars,
                // and adds a note instead of failing the summary.
                try
                {
                    var ruleRecord = orgService.Retrieve("cow_duplicatedetectionrule", rule.Id,
                        new ColumnSet("cow_name", "cow_automergeconfigured", "cow_backgroundautomergeconfigured", "cow_highbar", "cow_reviewbar"));
                    response.RuleName = ruleRecord.GetAttributeValue<string>("cow_name") ?? response.RuleName;
                    response.AutoMergeConfigured = ruleRecord.GetAttributeValue<bool?>("cow_automergeconfigured").GetValueOrDefault();
                    response.BackgroundAutoMergeConfigured = ruleRecord.GetAttributeValue<bool?>("cow_backgroundautomergeconfigured").GetValueOrDefault();
                    MatchScoring.BarsFor(ruleRecord.GetAttributeValue<int?>("cow_highbar"), ruleRecord.GetAttributeValue<int?>("cow_reviewbar"),
                        out var highBar, out var reviewBar);
                    response.HighBar = highBar;
                    response.ReviewBar = reviewBar;
                }
                catch (Exception)
                {
                    notes.Add("The rule this run used could not be read - it may have been deleted.");
                }
            }

            response.MergeJob = LatestMergeJob(orgService, bulkOperationId);

            var bytes = 0L;
            // A running run reports no notes and reads none. The bytes are used only when at least
            // one note was found.
            response.WorkListNotes = response.Status == "running" ? 0 : WorkListNotes(orgService, bulkOperationId, out bytes);
            response.WorkListBytes = response.WorkListNotes == 0 ? 0L : bytes;

            // With skipCounts set, Counts is left unset and none of the count queries run.
            if (!skipCounts)
            {
                var stored = ReadStored(run);
                var rows = stored.ResultRows ?? MeasureRowCount(orgService, bulkOperationId);

                // The stored path is taken when the count is unknown or above FoldLimit. A figure
                // at the limit itself is still folded.
                if (!rows.HasValue || rows.Value > FoldLimit)
                {
                    response.Counts = StoredOrUnknown(orgService, bulkOperationId, stored, rows, notes);
                }
                else
                {
                    response.Counts = Count(Load(orgService, bulkOperationId, notes));
                    response.Counts.Source = "folded";
                    // The scanned figure is shown only when the outcome counts are complete.
                    // Otherwise it is -1, like every unknown figure here.
                    response.Counts.ScannedRecords = stored.HasOutcome ? stored.Scanned.GetValueOrDefault(-1) : -1;
                    response.Counts.DuplicatePairs = stored.Pairs.GetValueOrDefault(-1);
                }
            }

            response.Notes = notes.ToArray();
            return response;
        }

        /// <summary>
        /// ExecuteApi: reads one run's duplicate sets.
        /// </summary>
        public void Sets(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            DuplicateResultSetsResponse response;

            try
            {
                var request = JsonConvert.DeserializeObject<DuplicateResultSetsRequest>(operation.cow_Request ?? "{}") ?? new DuplicateResultSetsRequest();

                if (!Guid.TryParse(request.BulkOperationId, out var bulkOperationId))
                {
                    throw new InvalidPluginExecutionException("bulkOperationId is required.");
                }

                // Throwing makes the page say why it is blank instead of showing an empty result.
                var licence = LicenseValidation.CheckLicenseResultOnly(pluginContext.OrganizationServiceAsSystem);
                RequireLicence(licence);

                response = Sets(pluginContext.OrganizationServiceAsSystem, request, licence.IsTrial);
            }
            catch (Exception ex)
            {
                // Sets is always an empty array on error, never null, so the page can render it
                // directly.
                response = new DuplicateResultSetsResponse { Error = ex.Message, Sets = new DuplicateSet[0] };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public DuplicateResultSetsResponse Sets(IOrganizationService orgService, DuplicateResultSetsRequest request)
        {
            return Sets(orgService, request, false);
        }

        public DuplicateResultSetsResponse Sets(IOrganizationService orgService, DuplicateResultSetsRequest request, bool trial)
        {
            if (!Guid.TryParse(request.BulkOperationId, out var bulkOperationId))
            {
                throw new InvalidPluginExecutionException("bulkOperationId is required.");
            }

            var totalNotes = new List<string>();

            // The stored counts come first: on a run large enough to need ReturnTotalRecordCount,
            // measuring the rows again costs the reads this method is avoiding.
            var storedCounts = ReadStored(RunCountsOnly(orgService, bulkOperationId));
            // A missing stored row count makes the rows be measured here. Null from the
            // measurement means more than FoldLimit.
            var rows = storedCounts.ResultRows ?? MeasureRowCount(orgService, bulkOperationId);

            if (!rows.HasValue || rows.Value > FoldLimit)
            {
                return UnfoldedPage(orgService, bulkOperationId, request, storedCounts, rows, totalNotes);
            }

            var data = Load(orgService, bulkOperationId, totalNotes);
            var sets = Fold(data);

            var filter = (request.Filter ?? "all").Trim().ToLowerInvariant();
            var search = (request.Search ?? "").Trim();

            IEnumerable<DuplicateSet> filtered = sets;
            // Any other filter value, including an empty one, shows all sets.
            if (filter == "open" || filter == "merged" || filter == "failed")
            {
                filtered = filtered.Where(s => s.Outcome == filter);
            }
            if (search.Length > 0)
            {
                filtered = filtered.Where(s => Contains(s.Name, search)
                    || s.Members.Any(m => Contains(m.Name, search)));
            }

            var matched = filtered.ToList();
            // A page size of zero or less becomes 50, and anything above 200 becomes 200. A page
            // below 1 becomes page 1.
            var pageSize = request.PageSize <= 0 ? DefaultPageSize : Math.Min(request.PageSize, MaxPageSize);
            var page = request.Page <= 0 ? 1 : request.Page;
            // Example: page 3 at 50 per page skips 100 sets. HasMore is true while 150 is less
            // than the number of matching sets.
            var skip = (page - 1) * pageSize;

            var pageSets = matched.Skip(skip).Take(pageSize).ToArray();
            var counts = Count(data, sets);

            // Trial: duplicates are shown down to MaxMergeRecordsInTrial per record, not the rest.
            // The counts stay whole, so the page can still say what was found and cannot be shown.
            if (trial)
            {
                var trimmed = false;
                foreach (var set in pageSets)
                {
                    if (set.Members.Length > LicenseValidation.MaxMergeRecordsInTrial)
                    {
                        set.Members = set.Members.Take(LicenseValidation.MaxMergeRecordsInTrial).ToArray();
                        trimmed = true;
                    }
                }
                if (trimmed)
                {
                    totalNotes.Add("Trial licence: at most " + LicenseValidation.MaxMergeRecordsInTrial + " duplicates are listed per record.");
                }
            }

            // Reasons are computed for the returned page only: the attribute-level breakdown needs
            // metadata reads, so it is not worth doing for the whole run.
            AttachBreakdowns(orgService, bulkOperationId, pageSets);
            counts.ScannedRecords = storedCounts.HasOutcome ? storedCounts.Scanned.GetValueOrDefault(-1) : -1;
            counts.DuplicatePairs = storedCounts.Pairs.GetValueOrDefault(-1);
            // The source is reported as "none" when the stored counts are incomplete, even though
            // the set counts here come from folding.
            counts.Source = storedCounts.HasOutcome ? "folded" : "none";
            // Stale can only be true when stored counts exist. Without them there is nothing to
            // fall behind.
            counts.Stale = storedCounts.HasOutcome && storedCounts.SettledOn.HasValue
                && ChangedSince(orgService, bulkOperationId, storedCounts.SettledOn.Value);

            return new DuplicateResultSetsResponse
            {
                Sets = pageSets,
                Total = matched.Count,
                Page = page,
                PageSize = pageSize,
                HasMore = skip + pageSize < matched.Count,
                Folded = data.Folded,
                Counts = counts,
                Notes = totalNotes.ToArray()
            };
        }


        private static RunData Load(IOrganizationService orgService, Guid bulkOperationId, List<string> notes)
        {
            var data = new RunData();

            // Folding needs the whole run, and a run is read in full only when it is at or below
            // FoldLimit (Sets measures the rows first and does not call this above it).
            var results = new QueryExpression("cow_duplicatedetectionbulkresult")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_id", "cow_name", "cow_status", "cow_merged", "cow_mergefailed",
                    "cow_createdon", "cow_modifiedon", "cow_maxmatchscore", "cow_truncated")
            };
            results.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);
            // Only active result rows are read, the same rows MeasureRowCount and Recount count.
            results.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            results.AddOrder("cow_name", OrderType.Ascending);

            foreach (var e in Common.GetAllWithPaging(results, orgService))
            {
                data.Results.Add(ToRow(e, null));
            }

            // Load is only reached at or below FoldLimit through the row measurement. This branch
            // covers a run that grew between that measurement and this read.
            if (data.Results.Count > FoldLimit)
            {
                notes.Add("This run has " + data.Results.Count.ToString("N0") + " result rows - too many to group into sets here, so each row is shown as stored and the counts are row counts.");
                data.Folded = false;
                return data;
            }

            // An empty run is folded with no sets, and the duplicate query is not run.
            if (data.Results.Count == 0)
            {
                data.Folded = true;
                return data;
            }

            // One query across the whole run rather than one per anchor.
            var duplicates = new QueryExpression("cow_duplicatedetectionbulkduplicate")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_duplicatedetectionresultid", "cow_id", "cow_name", "cow_status",
                    "cow_merged", "cow_mergefailed", "cow_matchedon", "cow_matchscore")
            };
            // The join to the result table limits the duplicates to this run without one query per
            // anchor. The anchor id comes back in cow_duplicatedetectionresultid.
            var anchors = duplicates.AddLink("cow_duplicatedetectionbulkresult",
                "cow_duplicatedetectionresultid", "cow_duplicatedetectionbulkresultid");
            anchors.LinkCriteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);

            foreach (var e in Common.GetAllWithPaging(duplicates, orgService))
            {
                var anchor = e.GetAttributeValue<EntityReference>("cow_duplicatedetectionresultid");
                data.Duplicates.Add(ToRow(e, anchor?.Id));
            }

            data.Folded = true;
            return data;
        }

        /// <summary>
        /// The normalised form of a Target Record ID, so two spellings of the same id compare equal.
        /// </summary>
        public static string Key(string recordId)
        {
            // Example: a GUID written with braces and in capitals and the same GUID in bare lower
            // case both become the same 32-digit "N" form. Any other text is trimmed and
            // lowercased. Null becomes an empty key.
            var s = (recordId ?? "").Trim();
            if (Guid.TryParse(s, out var g))
            {
                return g.ToString("N");
            }
            return s.ToLowerInvariant();
        }

        private static Row ToRow(Entity e, Guid? resultId)
        {
            var recordId = e.GetAttributeValue<string>("cow_id") ?? "";
            var statusRef = e.GetAttributeValue<OptionSetValue>("cow_status");

            var row = new Row
            {
                Id = e.Id,
                ResultId = resultId,
                RecordId = recordId,
                RecordKey = Key(recordId),
                Name = e.GetAttributeValue<string>("cow_name") ?? "",
                Active = e.GetAttributeValue<bool?>("cow_merged") == true
                         || statusRef == null
                         || statusRef.Value == RecordActive,
                Merged = e.GetAttributeValue<bool?>("cow_merged") == true,
                Failed = e.GetAttributeValue<bool?>("cow_mergefailed") == true,
                CreatedOn = e.GetAttributeValue<DateTime?>("cow_createdon"),
                ModifiedOn = e.GetAttributeValue<DateTime?>("cow_modifiedon"),
                MatchedOn = e.GetAttributeValue<string>("cow_matchedon"),
                MatchScore = e.GetAttributeValue<int?>("cow_matchscore") ?? e.GetAttributeValue<int?>("cow_maxmatchscore"),
                Truncated = e.GetAttributeValue<bool?>("cow_truncated") == true
            };
            return row;
        }
        private static List<DuplicateSet> Fold(RunData data)
        {
            // Duplicates are grouped by their anchor's row id. A duplicate whose anchor reference
            // is empty belongs to no set.
            var byResult = data.Duplicates
                .Where(d => d.ResultId.HasValue)
                .GroupBy(d => d.ResultId.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            // A record may appear more than once - as two anchors, and as an anchor plus a
            // duplicate. The first copy per key wins, so the result is stable between refreshes.
            var resultByRecord = new Dictionary<string, Row>();
            // Results arrive ordered by name, so "first" here means first by name.
            foreach (var r in data.Results)
            {
                if (!resultByRecord.ContainsKey(r.RecordKey))
                {
                    resultByRecord[r.RecordKey] = r;
                }
            }

            // A run that Load did not fold is shown one set per result row, with no merging
            // between anchors.
            if (!data.Folded)
            {
                return data.Results.Select(r =>
                {
                    byResult.TryGetValue(r.Id, out var members);
                    return ToSet(r, Distinct(members), resultByRecord);
                }).ToList();
            }

            // Grown by merging, not built from scratch: the first set to contain a record keeps its
            // place, and a later set that lies wholly inside it is folded into it rather than shown
            // twice. Every count below is what appears on screen, so the figures match the list.
            var memberKeys = new List<HashSet<string>>();
            var setsByRecord = new Dictionary<string, List<int>>();
            var results = new List<DuplicateSet>();

            foreach (var r in data.Results)
            {
                byResult.TryGetValue(r.Id, out var found);
                var members = Distinct(found);
                // A set's record keys are its anchor plus its distinct members.
                var ids = new HashSet<string>(members.Select(m => m.RecordKey)) { r.RecordKey };

                // An anchor whose records all lie inside an earlier set joins that set.
                int existing = -1;
                // Only sets that already hold this anchor's record are candidates, and the first
                // one that contains every key wins. Example: anchor A with B and C makes set 0.
                // Anchor B with A gives {A, B}, which lies inside set 0 and joins it. Anchor C
                // with D gives {C, D}, which does not, and starts set 1.
                if (setsByRecord.TryGetValue(r.RecordKey, out var candidates))
                {
                    foreach (var c in candidates)
                    {
                        if (ids.IsSubsetOf(memberKeys[c]))
                        {
                            existing = c;
                            break;
                        }
                    }
                }

                if (existing >= 0)
                {
                    // A joining anchor only updates the outcome. Failed overrides anything, and
                    // merged replaces only open. Its members are not added to the set it joins.
                    var merged = r.Merged || (members.Count > 0 && members.All(m => m.Merged));
                    if (r.Failed || members.Any(m => m.Failed))
                    {
                        results[existing].Outcome = "failed";
                    }
                    else if (merged && results[existing].Outcome == "open")
                    {
                        results[existing].Outcome = "merged";
                    }
                    // The joined set keeps its own members and keys, so later anchors are tested
                    // against the first set's records only.
                    continue;
                }

                var index = results.Count;
                results.Add(ToSet(r, members, resultByRecord));
                memberKeys.Add(ids);
                // Every record of a new set points back to it, so a later anchor for any of its
                // records can find it.
                foreach (var id in ids)
                {
                    if (!setsByRecord.TryGetValue(id, out var list))
                    {
                        list = new List<int>();
                        setsByRecord[id] = list;
                    }
                    list.Add(index);
                }
            }

            return results;
        }

        /// <summary>
        /// One row per record - the preferred row is kept: a merged or failed copy over its bare twin.
        /// </summary>
        private static List<Row> Distinct(List<Row> rows)
        {
            // The dictionary is keyed on the normalised record key, so two spellings of one id
            // collapse to a single member.
            var members = new Dictionary<string, Row>();
            foreach (var m in rows ?? new List<Row>())
            {
                members[m.RecordKey] = Prefer(members, m);
            }
            // Members are ordered by name, ignoring case, so a set lists the same way on every
            // read.
            return members.Values.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>which of two copies of one record is kept: a merged or failed copy over a bare one</summary>
        private static Row Prefer(Dictionary<string, Row> members, Row candidate)
        {
            if (!members.TryGetValue(candidate.RecordKey, out var current))
            {
                return candidate;
            }
            // The current copy is kept unless the candidate is merged or failed and the current
            // one is neither. Example: a bare copy followed by a merged copy keeps the merged one,
            // while a merged copy followed by a failed copy keeps the merged one.
            return (!candidate.Merged && !candidate.Failed) || current.Merged || current.Failed
                ? current
                : candidate;
        }

        /// <summary>
        /// One set built from its anchor row and its member rows. A member that is also a result row
        /// carries that row's id, so the page can open it.
        /// </summary>
        private static DuplicateSet ToSet(Row anchor, List<Row> members, Dictionary<string, Row> resultByRecord, bool mirrorMerged = false, bool mirrorFailed = false)
        {
            // Failed on the anchor or on any member makes the set failed, ahead of merged.
            var failed = anchor.Failed || mirrorFailed || members.Any(m => m.Failed);
            // Merged needs either the anchor merged or every member merged. An anchor with no
            // members is merged only when the anchor itself is.
            var merged = anchor.Merged || mirrorMerged || (members.Count > 0 && members.All(m => m.Merged));

            return new DuplicateSet
            {
                ResultId = anchor.Id.ToString(),
                RecordId = anchor.RecordId,
                Name = anchor.Name,
                Active = anchor.Active,
                Outcome = failed ? "failed" : merged ? "merged" : "open",
                CreatedOn = Iso(anchor.CreatedOn),
                ModifiedOn = Iso(anchor.ModifiedOn),
                MatchScore = anchor.MatchScore,
                Truncated = anchor.Truncated,
                Members = members.Select(m =>
                {
                    Row duplicateResult = null;
                    // On the unfolded path no lookup is passed, so members carry no ResultId.
                    if (resultByRecord != null)
                    {
                        resultByRecord.TryGetValue(m.RecordKey, out duplicateResult);
                    }
                    return new DuplicateSetMember
                    {
                        RecordId = m.RecordId,
                        Name = m.Name,
                        Active = m.Active,
                        Merged = m.Merged,
                        Failed = m.Failed,
                        ResultId = duplicateResult?.Id.ToString(),
                        MatchedOn = m.MatchedOn,
                        MatchScore = m.MatchScore,
                        RowId = m.Id
                    };
                }).ToArray()
            };
        }

        /// <summary>
        /// Fills Breakdown for the members shown on a page - only those, and only those with a row id.
        ///
        /// Any failure leaves the breakdowns empty, because the sets are the point of the call.
        /// </summary>
        private static void AttachBreakdowns(IOrganizationService orgService, Guid bulkOperationId, DuplicateSet[] pageSets)
        {
            try
            {
                var members = pageSets
                    .Where(s => s != null && s.Members != null)
                    .SelectMany(s => s.Members)
                    .Where(m => m.RowId != Guid.Empty)
                    .ToList();

                if (members.Count == 0)
                {
                    return;
                }

                var byId = MatchBreakdownBuilder.Read(orgService, members.Select(m => m.RowId));
                if (byId.Count == 0)
                {
                    return;
                }

                var run = orgService.Retrieve("cow_duplicatedetectionbulkoperation", bulkOperationId,
                    new ColumnSet("cow_typename"));
                MatchBreakdownBuilder.ApplyLabels(orgService, run.GetAttributeValue<string>("cow_typename"), byId.Values);

                foreach (var member in members)
                {
                    if (byId.TryGetValue(member.RowId, out var breakdown))
                    {
                        member.Breakdown = breakdown;
                    }
                }
            }
            catch (Exception)
            {
                // Explanations are a bonus - a run that cannot be explained still shows its sets.
            }
        }

        private static DuplicateResultCounts Count(RunData data)
        {
            return Count(data, Fold(data));
        }

        /// <summary>
        /// Counts the folded sets, which are the only figure put on screen, so the page and the
        /// list figures cannot disagree.
        /// </summary>
        private static DuplicateResultCounts Count(RunData data, List<DuplicateSet> sets)
        {
            // Records counts distinct keys across anchors and members. Example: sets A{B, C} and
            // D{B} give 2 sets and 4 records.
            var records = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sets)
            {
                // Key is applied again to the stored RecordId so anchors and members compare in
                // the same form.
                records.Add(Key(s.RecordId));
                foreach (var m in s.Members)
                {
                    records.Add(Key(m.RecordId));
                }
            }

            return new DuplicateResultCounts
            {
                Sets = sets.Count,
                Records = records.Count,
                Merged = sets.Count(s => s.Outcome == "merged"),
                Failed = sets.Count(s => s.Outcome == "failed"),
                Open = sets.Count(s => s.Outcome == "open"),
                ResultRows = data.Results.Count,
                Folded = data.Folded,
                ScannedRecords = -1,
                DuplicatePairs = -1
            };
        }

        /// <summary>
        /// The newest merge job behind a run, with its status. Null when no merge has ever been
        /// asked of this run, or the job cannot be read.
        /// </summary>
        private static DuplicateResultMergeJob LatestMergeJob(IOrganizationService orgService, Guid bulkOperationId)
        {
            try
            {
                var query = new QueryExpression("cow_backgroundoperation")
                {
                    NoLock = true,
                    TopCount = 1,
                    ColumnSet = new ColumnSet("statuscode", "cow_scheduledon")
                };
                query.Criteria.AddCondition("cow_bulkoperationid", ConditionOperator.Equal, bulkOperationId);
                query.Criteria.AddCondition("cow_type", ConditionOperator.Equal, BackgroundJobOperations.TypeBulkMerge);
                // TopCount 1 with newest first gives the latest job only. Earlier jobs of the same
                // run are ignored.
                query.AddOrder("createdon", OrderType.Descending);

                var job = orgService.RetrieveMultiple(query).Entities.FirstOrDefault();
                if (job == null)
                {
                    return null;
                }

                var status = job.GetAttributeValue<OptionSetValue>("statuscode");
                // A null status or any code not listed reads as "scheduled".
                var word = "scheduled";
                if (status != null)
                {
                    switch (status.Value)
                    {
                        case BackgroundJobOperations.StatusInProgress: word = "inProgress"; break;
                        case BackgroundJobOperations.StatusDone: word = "done"; break;
                        case BackgroundJobOperations.StatusError: word = "error"; break;
                        case BackgroundJobOperations.StatusCanceled: word = "canceled"; break;
                    }
                }

                return new DuplicateResultMergeJob
                {
                    Id = job.Id.ToString(),
                    Status = word,
                    ScheduledOn = Iso(job.GetAttributeValue<DateTime?>("cow_scheduledon"))
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Throws when the licence cannot be used.
        /// </summary>
        private static void RequireLicence(LicenseValidation.LicenseValidationResult licence)
        {
            if (licence != null && !licence.IsUsable)
            {
                throw new InvalidPluginExecutionException(
                    "A licence is needed to show duplicate results. " + LicenseValidation.Explain(licence)
                    + " Check the licence under Administration > License.");
            }
        }

        /// <summary>
        /// The counts stored on a duplicate run.
        /// </summary>
        internal struct StoredCounts
        {
            public int? Scanned;
            public int? ResultRows;
            public int? Pairs;
            public int? Merged;
            public int? Failed;
            public DateTime? SettledOn;

            /// <summary>Whether the stored outcome counts are complete.</summary>
            public bool HasOutcome
            {
                // Scanned and Pairs are not required, so a run with complete outcome counts can
                // still show -1 for either of them.
                get { return SettledOn.HasValue && ResultRows.HasValue && Merged.HasValue && Failed.HasValue; }
            }
        }

        /// <summary>Reads a cow_duplicatedetectionbulkoperation's stored counts. The list page reads runs
        /// through this one function too, so the two pages cannot drift apart.</summary>
        internal static StoredCounts ReadStored(Entity run)
        {
            // A null run gives all-null counts, and HasOutcome is false.
            if (run == null)
            {
                return new StoredCounts();
            }
            return new StoredCounts
            {
                Scanned = run.GetAttributeValue<int?>("cow_scannedrecordcount"),
                ResultRows = run.GetAttributeValue<int?>("cow_resultrowcount"),
                Pairs = run.GetAttributeValue<int?>("cow_duplicatepaircount"),
                Merged = run.GetAttributeValue<int?>("cow_mergedrowcount"),
                Failed = run.GetAttributeValue<int?>("cow_mergefailedrowcount"),
                SettledOn = run.GetAttributeValue<DateTime?>("cow_countssettledon")
            };
        }

        /// <summary>
        /// Only the stored-count columns of a run.
        /// </summary>
        private static Entity RunCountsOnly(IOrganizationService orgService, Guid bulkOperationId)
        {
            // Retrieve throws when the run does not exist, and the ExecuteApi wrapper turns that
            // into the response's Error.
            return orgService.Retrieve("cow_duplicatedetectionbulkoperation", bulkOperationId,
                new ColumnSet("cow_scannedrecordcount", "cow_resultrowcount", "cow_duplicatepaircount",
                    "cow_mergedrowcount", "cow_mergefailedrowcount", "cow_countssettledon"));
        }

        /// <summary>
        /// Counts a run's result rows without keeping them: reads with no columns until the count
        /// passes FoldLimit, and then answers null - folding would have stopped anyway.
        /// </summary>
        private static int? MeasureRowCount(IOrganizationService orgService, Guid bulkOperationId)
        {
            // The number of pages follows from FoldLimit. At 25,000 and a TotalCap of 5,000 that
            // is 25,000 / 5,000 + 2 = 7 pages, and the count passes the limit by page 6 at the
            // latest (30,000 rows).
            var pages = FoldLimit / TotalCap + 2;
            var count = 0;

            for (var page = 1; page <= pages; page++)
            {
                var query = new QueryExpression("cow_duplicatedetectionbulkresult")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet(false),
                    PageInfo = new PagingInfo { PageNumber = page, Count = TotalCap }
                };
                query.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

                var chunk = orgService.RetrieveMultiple(query);
                count += chunk.Entities.Count;

                // MoreRecords is tested before the limit. A run that ends exactly on a page
                // boundary at or below FoldLimit is still measured exactly.
                if (!chunk.MoreRecords)
                {
                    return count;
                }
                // Null means "above FoldLimit". Callers treat null and a number over FoldLimit
                // alike and take the unfolded path.
                if (count > FoldLimit)
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// The platform total when it lies below TotalCap, where it is exact; otherwise the stored figure.
        /// </summary>
        public static int? ExactTotal(int platformTotal, int? stored)
        {
            // A platform total of -1 means none was returned. At 5,000 or more the total is
            // treated as capped. Example: 4,999 is used as it stands, while 5,000 falls back to
            // the stored figure, which may itself be null.
            return platformTotal >= 0 && platformTotal < TotalCap ? platformTotal : stored;
        }

        /// <summary>
        /// When a run's newest result row was written. Null when there is none or it cannot be read.
        /// </summary>
        private static DateTime? NewestResultWrittenOn(IOrganizationService orgService, Guid bulkOperationId)
        {
            try
            {
                var query = new QueryExpression("cow_duplicatedetectionbulkresult")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("createdon"),
                    PageInfo = new PagingInfo { Count = 1, PageNumber = 1 }
                };
                query.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);
                query.AddOrder("createdon", OrderType.Descending);

                var first = orgService.RetrieveMultiple(query).Entities.FirstOrDefault();
                return first == null ? (DateTime?)null : first.GetAttributeValue<DateTime?>("createdon");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The path for a run too large to fold into sets here.
        ///
        /// Reads only the rows the page shows - in the same order as the folded path (the anchor's
        /// name), so paging is stable. The platform total is used only below TotalCap, where it is
        /// exact; above it the stored figure is shown, or none.
        /// </summary>
        private static DuplicateResultSetsResponse UnfoldedPage(IOrganizationService orgService, Guid bulkOperationId,
            DuplicateResultSetsRequest request, StoredCounts stored, int? rows, List<string> notes)
        {
            var resultCount = stored.ResultRows ?? rows;
            notes.Add("This run has " + (resultCount.HasValue ? resultCount.Value.ToString("N0") + " result rows" : "too many result rows to group into sets here")
                + " - each row is shown as stored, without its duplicates.");

            var pageSize = request.PageSize <= 0 ? DefaultPageSize : Math.Min(request.PageSize, MaxPageSize);
            var page = request.Page <= 0 ? 1 : request.Page;
            var filter = (request.Filter ?? "all").Trim().ToLowerInvariant();
            var search = (request.Search ?? "").Trim();

            var query = new QueryExpression("cow_duplicatedetectionbulkresult")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_id", "cow_name", "cow_status", "cow_merged", "cow_mergefailed", "cow_createdon", "cow_modifiedon"),
                PageInfo = new PagingInfo { Count = pageSize, PageNumber = page, ReturnTotalRecordCount = true }
            };
            query.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            if (filter == "merged")
            {
                query.Criteria.AddCondition("cow_merged", ConditionOperator.Equal, true);
            }
            else if (filter == "failed")
            {
                query.Criteria.AddCondition("cow_mergefailed", ConditionOperator.Equal, true);
            }
            else if (filter == "open")
            {
                // The open filter is two OR groups joined by AND: not merged and not failed. Each
                // group also matches null, because a NotEqual condition does not match a row whose
                // column is empty.
                var notDone = query.Criteria.AddFilter(LogicalOperator.Or);
                notDone.AddCondition("cow_merged", ConditionOperator.NotEqual, true);
                notDone.AddCondition("cow_merged", ConditionOperator.Null);
                var stillNeeded = query.Criteria.AddFilter(LogicalOperator.Or);
                stillNeeded.AddCondition("cow_mergefailed", ConditionOperator.NotEqual, true);
                stillNeeded.AddCondition("cow_mergefailed", ConditionOperator.Null);
            }
            if (search.Length > 0)
            {
                query.Criteria.AddCondition("cow_name", ConditionOperator.Like, "%" + EscapeLike(search) + "%");
            }
            // Ordering by the anchor's name matches Load, so a run reads in the same order on
            // either path.
            query.AddOrder("cow_name", OrderType.Ascending);

            var results = orgService.RetrieveMultiple(query);

            // Rows on this path are shown without their duplicates, and with no result lookup, so
            // no member carries a ResultId.
            var sets = results.Entities.Select(e => ToSet(ToRow(e, null), new List<Row>(), null)).ToList();

            // A total from stored counts is used only without a search. The stored figures cover
            // the whole run, not the rows that match a name. Open needs all of HasOutcome, because
            // it is worked out from three figures.
            int? filteredTotal = null;
            if (search.Length == 0)
            {
                if (filter == "all")
                {
                    filteredTotal = resultCount;
                }
                else if (filter == "merged")
                {
                    filteredTotal = stored.Merged;
                }
                else if (filter == "failed")
                {
                    filteredTotal = stored.Failed;
                }
                else if (filter == "open" && stored.HasOutcome)
                {
                    filteredTotal = OpenFrom(stored);
                }
            }

            // Total is -1 and TotalApproximate is true when neither the platform total nor a
            // stored figure can be trusted.
            var total = ExactTotal(results.TotalRecordCount, filteredTotal);

            return new DuplicateResultSetsResponse
            {
                Sets = sets.ToArray(),
                Total = total ?? -1,
                TotalApproximate = total == null,
                Page = page,
                PageSize = pageSize,
                HasMore = results.MoreRecords,
                Folded = false,
                Counts = StoredOrUnknown(orgService, bulkOperationId, stored, rows, notes),
                Notes = notes.ToArray()
            };
        }

        /// <summary>
        /// Search text is escaped before it is placed between the % wildcards.
        /// </summary>
        private static string EscapeLike(string s)
        {
            // "50%" must search for 50%, not for everything that starts with 50.
            return LikeEscaping.ForLike(s);
        }

        /// <summary>
        /// ExecuteApi: finds - and unless only scanning, deletes - the work-list notes detection
        /// leaves on its runs.
        /// </summary>
        public void Tidy(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            DuplicateRunTidyResponse response;

            try
            {
                var request = JsonConvert.DeserializeObject<DuplicateRunTidyRequest>(operation.cow_Request ?? "{}") ?? new DuplicateRunTidyRequest();
                response = Tidy(pluginContext.OrganizationServiceAsSystem, request);
            }
            catch (Exception ex)
            {
                response = new DuplicateRunTidyResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// At most Max notes per call, of one run when its id is given and of every run otherwise.
        /// </summary>
        public DuplicateRunTidyResponse Tidy(IOrganizationService orgService, DuplicateRunTidyRequest request)
        {
            // A missing or non-positive Max falls back to MaxPageSize, that is 200 notes per call.
            var max = request.Max <= 0 ? MaxPageSize : request.Max;

            var query = new QueryExpression("annotation")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("filesize", "objectid"),
                PageInfo = new PagingInfo { PageNumber = 1, Count = max + 1 }
            };
            // These are the same two subjects WorkListNotes counts. Keep the two in step, or the
            // Tidy card and the clean-up will disagree.
            var subjects = query.Criteria.AddFilter(LogicalOperator.Or);
            subjects.AddCondition("subject", ConditionOperator.Equal, "Records");
            subjects.AddCondition("subject", ConditionOperator.BeginsWith, "CONTINUE_FROM_PAGE=");
            // An id that does not parse clears notes across every run, not none.
            if (Guid.TryParse(request.BulkOperationId, out var bulkOperationId))
            {
                query.Criteria.AddCondition("objectid", ConditionOperator.Equal, bulkOperationId);
            }

            var found = orgService.RetrieveMultiple(query).Entities;
            var response = new DuplicateRunTidyResponse();
            var runs = new HashSet<Guid>();
            var noteIds = new List<Guid>();

            foreach (var note in found)
            {
                // The extra note only sets HasMore. It is not counted, not added to Bytes and not
                // deleted.
                if (noteIds.Count >= max)
                {
                    response.HasMore = true;
                    break;
                }
                noteIds.Add(note.Id);
                response.Bytes += note.GetAttributeValue<int?>("filesize").GetValueOrDefault();
                var owner = note.GetAttributeValue<EntityReference>("objectid");
                if (owner != null)
                {
                    runs.Add(owner.Id);
                }
            }

            response.Notes = noteIds.Count;
            response.Runs = runs.Count;

            // With Scan set, the counts are returned and nothing is deleted. Otherwise exactly the
            // notes counted are deleted.
            if (!request.Scan)
            {
                DetectionRunCompletion.DeleteNotes(orgService, noteIds);
            }

            return response;
        }

        /// <summary>
        /// How long one update-counts call may work before it hands back, so a large recount stays
        /// inside the plug-in's time limit. The caller owns the loop and calls again.
        /// </summary>
        internal static int RecountBudgetSeconds = 20;

        /// <summary>
        /// Rows requested per RetrieveMultiple page while recounting.
        /// </summary>
        public static int RecountPageSize = 5000;

        /// <summary>
        /// What Update counts does with one run: counts its result rows by outcome and stores the
        /// counts and their "as of" time.
        ///
        /// Dataverse has no way to total the rows, so one call steps through pages and adds to a
        /// running total as it goes. The paging cookie and that total are handed back to the
        /// caller, which starts the next call from them. MaxModifiedOn is the newest modified time
        /// seen across all calls; the stored counts are stamped with that, or with now when no row
        /// carried one.
        /// </summary>
        public void Recount(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var response = new DuplicateResultRecountResponse();

            try
            {
                var request = JsonConvert.DeserializeObject<DuplicateResultRecountRequest>(operation.cow_Request ?? "{}");
                if (request == null || !(Guid.TryParse(request.BulkOperationId, out var bulkOperationId)))
                {
                    throw new InvalidPluginExecutionException("bulkOperationId is required.");
                }
                response = Recount(pluginContext.OrganizationServiceAsSystem, bulkOperationId, request);
            }
            catch (Exception ex)
            {
                response = new DuplicateResultRecountResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public DuplicateResultRecountResponse Recount(IOrganizationService orgService, Guid bulkOperationId, DuplicateResultRecountRequest request)
        {
            // Rows, Merged and Failed come back from the caller as running totals. A first call
            // must send zeros and no cookie, or the new counts are added to old ones.
            var page = request.Page <= 0 ? 1 : request.Page;
            var cookie = request.Cookie;
            var rows = request.Rows;
            var merged = request.Merged;
            var failed = request.Failed;
            // An empty or unreadable MaxModifiedOn becomes DateTime.MinValue, which stands for "no
            // modified time seen yet" both here and when the stamp is chosen below.
            if (!DateTime.TryParse(request.MaxModifiedOn, null, System.Globalization.DateTimeStyles.AdjustToUniversal
                                                              | System.Globalization.DateTimeStyles.AssumeUniversal, out var maxModifiedOn))
            {
                maxModifiedOn = DateTime.MinValue;
            }
            var stopwatch = Stopwatch.StartNew();
            // hasMorePages holds whether more pages remain, not whether the recount has finished. The loop
            // keeps going only while the last page reported more records and the budget is not
            // spent. The response reports the opposite as Done.
            var hasMorePages = true;

            // The budget is checked before each page, so one call can run past
            // RecountBudgetSeconds by the time of one RetrieveMultiple. Example with 12,000 rows
            // at 5,000 per page: if the budget runs out after page 2, the call returns Done false,
            // Page 3, the cookie from page 2 and Rows 10,000, and the caller's next call starts
            // from those.
            while (hasMorePages && stopwatch.Elapsed.TotalSeconds < RecountBudgetSeconds)
            {
                var query = new QueryExpression("cow_duplicatedetectionbulkresult")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_merged", "cow_mergefailed", "modifiedon"),
                    PageInfo = new PagingInfo { PageNumber = page, Count = RecountPageSize, PagingCookie = cookie }
                };
                query.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

                var chunk = orgService.RetrieveMultiple(query);

                foreach (var r in chunk.Entities)
                {
                    rows++;
                    // Failed is tested before merged, so a row flagged both ways is counted once,
                    // as failed. This matches the outcome order in ToSet, where failed beats
                    // merged.
                    if (r.GetAttributeValue<bool?>("cow_mergefailed") == true)
                    {
                        failed++;
                    }
                    else if (r.GetAttributeValue<bool?>("cow_merged") == true)
                    {
                        merged++;
                    }
                    // The newest modified time is taken while the page is already in hand.
                    var modifiedOn = r.GetAttributeValue<DateTime?>("modifiedon");
                    if (modifiedOn.HasValue)
                    {
                        if (modifiedOn.Value.ToUniversalTime() > maxModifiedOn)
                        {
                            maxModifiedOn = modifiedOn.Value.ToUniversalTime();
                        }
                    }
                }

                // The cookie and page are taken from the last page read, so the next call asks for
                // the page after it.
                hasMorePages = chunk.MoreRecords;
                cookie = chunk.PagingCookie;
                page++;
            }

            var response = new DuplicateResultRecountResponse
            {
                Done = !hasMorePages,
                Page = page,
                Cookie = cookie,
                Rows = rows,
                Merged = merged,
                Failed = failed
            };

            // MinValue goes back as null rather than as a date, so the next call's parse falls
            // back to MinValue again.
            response.MaxModifiedOn = maxModifiedOn == DateTime.MinValue
                ? null
                : maxModifiedOn.ToString("o");

            // The run's counts are written only once the last page has been read. A call that
            // stops on the budget writes nothing, so the stored figures never show a partial
            // total.
            if (!hasMorePages)
            {
                // quiet: the operation's own modifiedon must not be moved by its own counts.
                var runUpdate = new Entity("cow_duplicatedetectionbulkoperation", bulkOperationId);
                runUpdate["cow_resultrowcount"] = rows;
                runUpdate["cow_mergedrowcount"] = merged;
                runUpdate["cow_mergefailedrowcount"] = failed;
                // The counts are stamped with the newest row change they cover, not with the time
                // of counting. ChangedSince then compares against that stamp. When no row had a
                // modified time, now is used instead.
                runUpdate["cow_countssettledon"] = maxModifiedOn == DateTime.MinValue ? DateTime.UtcNow : maxModifiedOn;
                var quiet = new UpdateRequest { Target = runUpdate };
                Common.MakeQuiet(quiet);
                orgService.Execute(quiet);
            }

            return response;
        }

        private enum DetectionJobState
        {
            None,
            Working,
            Finished,
            Failed,
            Cancelled
        }

        /// <summary>
        /// Whether a run's detection job is still working, reached its end, failed, or was cancelled.
        /// </summary>
        private static DetectionJobState DetectionJob(IOrganizationService orgService, Guid bulkOperationId)
        {
            // An active job is decided first, so a job that is still running always wins.
            if (AnyJob(orgService, bulkOperationId, "active", 0))
            {
                return DetectionJobState.Working;
            }
            if (AnyJob(orgService, bulkOperationId, "status", BackgroundJobOperations.StatusError))
            {
                return DetectionJobState.Failed;
            }
            // 181470002 is the job's Canceled status.
            if (AnyJob(orgService, bulkOperationId, "status", BackgroundJobOperations.StatusCanceled))
            {
                return DetectionJobState.Cancelled;
            }
            // Any other detection job of this run, in any state, has finished.
            if (AnyJob(orgService, bulkOperationId, "any", 0))
            {
                return DetectionJobState.Finished;
            }
            return DetectionJobState.None;
        }

        /// <summary>Links a run query to its detection jobs and returns the link's alias.</summary>
        private static string LinkDetectionJob(QueryExpression query)
        {
            // This is a left outer join with the job type in the link criteria. A run without a
            // detection job is still returned, with null job columns, which lets the Null and
            // NotNull tests on the alias tell the two kinds apart.
            var job = query.AddLink("cow_backgroundoperation", "cow_duplicatedetectionbulkoperationid", "cow_bulkoperationid", JoinOperator.LeftOuter);
            job.EntityAlias = "detectionjob";
            job.LinkCriteria.AddCondition("cow_type", ConditionOperator.Equal, BackgroundJobOperations.TypeBulkDetection);
            // One row per run whatever the join returns - the page counts runs, not jobs.
            query.ColumnSet.AddColumn("cow_duplicatedetectionbulkoperationid");
            // Distinct keeps a run with several detection jobs to one row. Without it both the
            // page and TotalRecordCount would count that run once per job.
            query.Distinct = true;
            return job.EntityAlias;
        }

        private static bool AnyJob(IOrganizationService orgService, Guid bulkOperationId, string test, int value)
        {
            var query = new QueryExpression("cow_backgroundoperation") { NoLock = true, TopCount = 1, ColumnSet = new ColumnSet(false) };
            query.Criteria.AddCondition("cow_bulkoperationid", ConditionOperator.Equal, bulkOperationId);
            query.Criteria.AddCondition("cow_type", ConditionOperator.Equal, BackgroundJobOperations.TypeBulkDetection);
            if (test == "active")
            {
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            }
            else if (test == "status")
            {
                query.Criteria.AddCondition("statuscode", ConditionOperator.Equal, value);
            }
            try
            {
                // A failed read counts as no job, so an unreadable job table makes a running run
                // look abandoned once it is past ForegroundStaleMinutes.
                return orgService.RetrieveMultiple(query).Entities.Count > 0;
            }
            catch (Exception)
            {
                // An inaccessible job table reads as "no job".
                return false;
            }
        }

        /// <summary>The open rows from stored counts the caller has checked with HasOutcome; never
        /// below zero.</summary>
        private static int OpenFrom(StoredCounts stored)
        {
            // Example: 100 rows, 30 merged and 5 failed leave 65 open. A result below zero is
            // clamped to 0.
            var open = stored.ResultRows.Value - stored.Merged.Value - stored.Failed.Value;
            return open >= 0 ? open : 0;
        }

        /// <summary>
        /// The stored counts when HasOutcome, otherwise Unknown (-1) - and a note saying why.
        ///
        /// Never the platform's own count: on a run too large to fold, that figure is capped.
        /// </summary>
        private static DuplicateResultCounts StoredOrUnknown(IOrganizationService orgService, Guid bulkOperationId, StoredCounts stored, int? rows, List<string> notes)
        {
            // The stored row count is preferred to the measured one, and -1 stands for unknown.
            // Sets equals rows here because nothing is folded.
            var resultRows = stored.ResultRows ?? rows;
            var counts = new DuplicateResultCounts
            {
                Folded = false,
                ResultRows = resultRows ?? -1,
                Sets = resultRows ?? -1,
                Records = -1,
                ScannedRecords = stored.HasOutcome ? stored.Scanned.GetValueOrDefault(-1) : -1,
                DuplicatePairs = stored.Pairs.GetValueOrDefault(-1)
            };

            if (!stored.HasOutcome)
            {
                counts.Merged = counts.Failed = counts.Open = -1;
                counts.Source = "none";
                notes.Add("This run is too large to count as the page opens, and its counts have not been worked out yet. Use Update counts - it takes about a minute for a run this size, and only has to be done once.");
                return counts;
            }

            counts.Merged = stored.Merged.Value;
            counts.Failed = stored.Failed.Value;
            counts.Open = OpenFrom(stored);
            counts.Source = "stored";
            counts.SettledOn = Iso(stored.SettledOn);

            // HasOutcome guarantees SettledOn, so Value is safe to read here.
            counts.Stale = ChangedSince(orgService, bulkOperationId, stored.SettledOn.Value);
            if (counts.Stale)
            {
                notes.Add("These counts were worked out on " + stored.SettledOn.Value.ToUniversalTime().ToString("d MMM yyyy HH:mm") + " UTC. Rows have changed since, so the merged and not-merged numbers are behind. Use Update counts for the current figures.");
            }

            return counts;
        }

        /// <summary>Whether any merged or failed result row has changed since the given time - one row
        /// is enough to know the stored figures no longer hold.</summary>
        private static bool ChangedSince(IOrganizationService orgService, Guid bulkOperationId, DateTime settledOn)
        {
            var query = new QueryExpression("cow_duplicatedetectionbulkresult") { NoLock = true, TopCount = 1, ColumnSet = new ColumnSet(false) };
            query.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);
            // The settled time is compared in UTC, the same form Recount stores it in.
            query.Criteria.AddCondition("modifiedon", ConditionOperator.GreaterThan, settledOn.ToUniversalTime());
            // Only a merge outcome moves the stored counts.
            var done = query.Criteria.AddFilter(LogicalOperator.Or);
            done.AddCondition("cow_merged", ConditionOperator.Equal, true);
            done.AddCondition("cow_mergefailed", ConditionOperator.Equal, true);
            return orgService.RetrieveMultiple(query).Entities.Count > 0;
        }

        /// <summary>
        /// The run's work-list notes and how much space they take, for the Tidy card.
        /// </summary>
        private static int WorkListNotes(IOrganizationService orgService, Guid bulkOperationId, out long bytes)
        {
            bytes = 0L;

            try
            {
                var query = new QueryExpression("annotation")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("filesize")
                };
                query.Criteria.AddCondition("objectid", ConditionOperator.Equal, bulkOperationId);
                var filter = query.Criteria.AddFilter(LogicalOperator.Or);
                filter.AddCondition("subject", ConditionOperator.Equal, "Records");
                filter.AddCondition("subject", ConditionOperator.BeginsWith, "CONTINUE_FROM_PAGE=");

                // Every note is read, page by page, to total filesize. A missing size counts as 0
                // bytes.
                var notes = Common.GetAllWithPaging(query, orgService);
                foreach (var note in notes)
                {
                    bytes += note.GetAttributeValue<int?>("filesize").GetValueOrDefault(0);
                }
                return notes.Count;
            }
            catch (Exception)
            {
                // The page works without the count - it just has no Tidy card.
                return 0;
            }
        }

        private static string StatusOf(Entity run)
        {
            var state = run.GetAttributeValue<OptionSetValue>("statecode");
            // A run that is not active is reported as inactive, whatever its status code says.
            if (state != null && state.Value != 0)
            {
                return "inactive";
            }

            var code = run.GetAttributeValue<OptionSetValue>("statuscode");
            if (code != null && code.Value == StatusStopped)
            {
                return "stopped";
            }
            if (code != null && code.Value == StatusRunning)
            {
                return "running";
            }
            // A missing status code, or one not matched above, reads as detected.
            return "detected";
        }

        private static bool Contains(string haystack, string needle)
        {
            // A null name never matches. The search ignores case.
            return (haystack ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Iso(DateTime? d)
        {
            return d.HasValue ? d.Value.ToUniversalTime().ToString("o") : null;
        }

        private static string Name(EntityReference r)
        {
            // A reference without a name shows its id. A null reference gives null.
            return r?.Name ?? r?.Id.ToString();
        }


        /// <summary>
        /// ExecuteApi: one page of duplicate runs, with the filters crossing the whole table.
        /// </summary>
        public void RunList(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            DuplicateRunListResponse response;

            try
            {
                var request = JsonConvert.DeserializeObject<DuplicateRunListRequest>(operation.cow_Request ?? "{}") ?? new DuplicateRunListRequest();
                response = RunList(pluginContext.OrganizationServiceAsSystem, request);
            }
            catch (Exception ex)
            {
                // The error response always carries empty arrays for runs and notes.
                response = new DuplicateRunListResponse
                {
                    Error = ex.Message,
                    Runs = new DuplicateRunListItem[0],
                    Notes = new string[0]
                };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>One page of saved duplicate runs, most recent first, with the filters applied
        /// to the whole table - not to the rows already shown.</summary>
        public DuplicateRunListResponse RunList(IOrganizationService orgService, DuplicateRunListRequest request)
        {
            var notes = new List<string>();
            var search = (request.Search ?? "").Trim();
            // The filter is matched against running, stopped and failed. Any other value lists
            // every run.
            var filter = (request.Filter ?? "all").ToLowerInvariant();
            var entity = (request.Entity ?? "").Trim();
            var page = request.Page < 1 ? 1 : request.Page;

            var tables = Tables(orgService, notes);

            var query = new QueryExpression("cow_duplicatedetectionbulkoperation")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(
                    "cow_duplicatepaircount", "cow_scannedrecordcount", "cow_resultrowcount",
                    "cow_mergedrowcount", "cow_mergefailedrowcount", "cow_countssettledon", "cow_name", "cow_duplicatedetectionruleid", "cow_typename",
                    "createdon", "createdby", "modifiedon", "statuscode", "statecode"),
                PageInfo = new PagingInfo { PageNumber = page, Count = RunsPerPage, ReturnTotalRecordCount = true }
            };
            query.AddOrder("createdon", OrderType.Descending);

            if (search.Length > 0)
            {
                var pattern = "%" + EscapeLike(search) + "%";
                var either = new FilterExpression(LogicalOperator.Or);
                either.AddCondition("cow_name", ConditionOperator.Like, pattern);
                either.AddCondition("cow_typename", ConditionOperator.Like, pattern);
                query.Criteria.AddFilter(either);
            }
            // The table filter is an exact match. Search, by contrast, also matches part of a
            // table name.
            if (entity.Length > 0)
            {
                // The exact value an option was saved with - see Tables.
                query.Criteria.AddCondition("cow_typename", ConditionOperator.Equal, entity);
            }

            if (filter == "running")
            {
                // Running, under two hours old, and either fresh or backed by a detection job.
                query.Criteria.AddCondition("statuscode", ConditionOperator.Equal, StatusRunning);
                query.Criteria.AddCondition("createdon", ConditionOperator.GreaterThan, DateTime.UtcNow.AddHours(-StaleAfterHours));
                var jobAlias = LinkDetectionJob(query);
                var alive = new FilterExpression(LogicalOperator.Or);
                alive.AddCondition("createdon", ConditionOperator.GreaterEqual, DateTime.UtcNow.AddMinutes(-ForegroundStaleMinutes));
                alive.AddCondition(jobAlias, "cow_backgroundoperationid", ConditionOperator.NotNull);
                query.Criteria.AddFilter(alive);
            }
            else if (filter == "stopped")
            {
                var jobAlias = LinkDetectionJob(query);
                // A run still marked running counts as stopped once it is past the foreground
                // window and has no detection job.
                var abandoned = new FilterExpression(LogicalOperator.And);
                abandoned.AddCondition("statuscode", ConditionOperator.Equal, StatusRunning);
                abandoned.AddCondition("createdon", ConditionOperator.LessThan, DateTime.UtcNow.AddMinutes(-ForegroundStaleMinutes));
                abandoned.AddCondition(jobAlias, "cow_backgroundoperationid", ConditionOperator.Null);

                var stopped = new FilterExpression(LogicalOperator.Or);
                stopped.AddCondition("statuscode", ConditionOperator.Equal, StatusStopped);
                stopped.AddFilter(abandoned);
                query.Criteria.AddFilter(stopped);
            }
            else if (filter == "failed")
            {
                // The runs with failed rows are read first and then matched by id.
                var failed = RunsWithFailures(orgService, notes);
                // No run has a failed row, so an empty page is returned without running the main
                // query.
                if (failed.Count == 0)
                {
                    return new DuplicateRunListResponse
                    {
                        Runs = new DuplicateRunListItem[0], Total = 0, HasMore = false,
                        Notes = notes.ToArray(), Tables = tables
                    };
                }
                // The page and its total come only from runs found among the first TotalCap failed
                // rows. When there were more, RunsWithFailures has already added a note.
                query.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.In, failed.Cast<object>().ToArray());
            }

            var result = orgService.RetrieveMultiple(query);
            var runs = new List<DuplicateRunListItem>();

            foreach (var e in result.Entities)
            {
                var rule = e.GetAttributeValue<EntityReference>("cow_duplicatedetectionruleid");
                var stored = ReadStored(e);
                var item = new DuplicateRunListItem
                {
                    Id = e.Id.ToString(),
                    Name = e.GetAttributeValue<string>("cow_name"),
                    RuleId = rule?.Id.ToString(),
                    RuleName = rule?.Name,
                    Entity = e.GetAttributeValue<string>("cow_typename"),
                    CreatedOn = Iso(e.GetAttributeValue<DateTime?>("createdon")),
                    CreatedBy = Name(e.GetAttributeValue<EntityReference>("createdby")),
                    Status = StatusOf(e),
                    Duplicates = stored.Pairs.GetValueOrDefault(-1),
                    Scanned = stored.HasOutcome ? stored.Scanned.GetValueOrDefault(-1) : -1
                };

                if (stored.HasOutcome)
                {
                    var settledOn = stored.SettledOn;
                    // Stored counts are used unless rows have changed since they were worked out.
                    if (!settledOn.HasValue || !ChangedSince(orgService, e.Id, settledOn.Value))
                    {
                        item.Open = OpenFrom(stored);
                        item.Merged = stored.Merged.GetValueOrDefault();
                        item.Failed = stored.Failed.GetValueOrDefault();
                        item.Counted = true;
                        item.Approximate = false;
                    }
                }

                runs.Add(item);
            }

            // A run still marked running past the foreground window: with no detection job it has
            // stopped; past two hours it is treated as detected.
            foreach (var run in result.Entities)
            {
                var item = runs.First(r => r.Id == run.Id.ToString());
                if (item.Status != "running")
                {
                    continue;
                }
                var createdOn = run.GetAttributeValue<DateTime?>("createdon");
                if (!createdOn.HasValue)
                {
                    continue;
                }
                var age = DateTime.UtcNow - createdOn.Value.ToUniversalTime();
                if (age.TotalMinutes <= ForegroundStaleMinutes)
                {
                    continue;
                }

                // No detection job at all means stopped. A run that has a job, in any state, stays
                // running until StaleAfterHours and is shown as detected after that.
                if (DetectionJob(orgService, run.Id) == DetectionJobState.None)
                {
                    item.Status = "stopped";
                }
                else if (age.TotalHours > StaleAfterHours)
                {
                    item.Status = "detected";
                }
            }

            // Counts is called after the status pass and fills only items not already Counted from
            // stored figures.
            Counts(orgService, runs, notes);

            return new DuplicateRunListResponse
            {
                Runs = runs.ToArray(),
                Total = result.TotalRecordCount,
                HasMore = result.MoreRecords,
                Notes = notes.ToArray(),
                Tables = tables
            };
        }

        /// <summary>
        /// Every table a run was saved for, read from the whole table - a small page must not choose
        /// the list's own filter options.
        /// </summary>
        private static string[] Tables(IOrganizationService orgService, List<string> notes)
        {
            try
            {
                var query = new QueryExpression("cow_duplicatedetectionbulkoperation")
                {
                    NoLock = true,
                    Distinct = true,
                    ColumnSet = new ColumnSet("cow_typename"),
                    TopCount = 500
                };
                // Only the first 500 distinct table names are read, in alphabetical order. The
                // in-memory Distinct also drops blank names.
                query.Criteria.AddCondition("cow_typename", ConditionOperator.NotNull);
                query.AddOrder("cow_typename", OrderType.Ascending);

                return orgService.RetrieveMultiple(query).Entities
                    .Select(e => e.GetAttributeValue<string>("cow_typename"))
                    .Where(t => !String.IsNullOrWhiteSpace(t))
                    .Distinct()
                    .ToArray();
            }
            catch (Exception)
            {
                // The page is about the saved runs, not the select: it still shows them.
                notes.Add("The list of tables could not be read, so the Table filter offers only All.");
                return new string[0];
            }
        }

        /// <summary>
        /// Run ids that have at least one failed merge, from at most TotalCap failed rows.
        /// </summary>
        private static List<Guid> RunsWithFailures(IOrganizationService orgService, List<string> notes)
        {
            var query = new QueryExpression("cow_duplicatedetectionbulkresult")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_duplicatedetectionbulkoperationid"),
                PageInfo = new PagingInfo { PageNumber = 1, Count = TotalCap }
            };
            // There is no run filter here, so rows from every run share the single page of
            // TotalCap rows.
            query.Criteria.AddCondition("cow_mergefailed", ConditionOperator.Equal, true);

            var rows = orgService.RetrieveMultiple(query);
            var ids = new HashSet<Guid>();
            foreach (var e in rows.Entities)
            {
                // Several failed rows of one run collapse into one id.
                var run = e.GetAttributeValue<EntityReference>("cow_duplicatedetectionbulkoperationid");
                if (run != null)
                {
                    ids.Add(run.Id);
                }
            }
            if (rows.MoreRecords)
            {
                notes.Add("There are more failed merges than can be read at once, so this list may be missing some runs. Open a run to see its own failures.");
            }
            return ids.ToList();
        }

        private static void Counts(IOrganizationService orgService, List<DuplicateRunListItem> runs, List<string> notes)
        {
            var stopwatch = Stopwatch.StartNew();

            foreach (var run in runs)
            {
                if (run.Counted)
                {
                    continue;
                }
                // The budget is checked before each run, so the last run counted can take the loop
                // past CountBudgetMs. Each run counted costs up to four queries.
                if (stopwatch.ElapsedMilliseconds > CountBudgetMs)
                {
                    break;
                }

                var id = new Guid(run.Id);
                var total = RowsIn(orgService, id, null);

                // A run with no rows skips the three outcome queries and keeps its item's default
                // figures.
                if (total > 0)
                {
                    run.Open = RowsIn(orgService, id, "open");
                    run.Merged = RowsIn(orgService, id, "cow_merged");
                    run.Failed = RowsIn(orgService, id, "cow_mergefailed");
                }

                // Any figure that reached TotalCap may be capped, so the whole run is marked
                // approximate. Example: 5,000 open rows would show as "5,000+".
                run.Approximate = total >= TotalCap || run.Open >= TotalCap || run.Merged >= TotalCap || run.Failed >= TotalCap;
                run.Counted = true;
            }

            var uncounted = runs.Count(r => !r.Counted);
            if (uncounted > 0)
            {
                notes.Add(uncounted + (uncounted == 1 ? " run on this page was" : " runs on this page were")
                    + " not counted - counting them all would have taken too long. They show a dash instead of a number, and the totals above leave them out. Open one to see its own numbers.");
            }
        }

        /// <summary>
        /// Rows of one run - all of them, the open ones, or those with the given flag set - from the
        /// platform's total record count, which is capped; a run with rows but no total counts as
        /// TotalCap.
        /// </summary>
        private static int RowsIn(IOrganizationService orgService, Guid runId, string what)
        {
            var query = new QueryExpression("cow_duplicatedetectionbulkresult")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false),
                PageInfo = new PagingInfo { PageNumber = 1, Count = 1, ReturnTotalRecordCount = true }
            };
            query.Criteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, runId);

            if (what == "open")
            {
                // Neither merged nor failed.
                var open = new FilterExpression(LogicalOperator.And);
                // Unlike the open filter in UnfoldedPage, no Null alternatives are added here.
                open.AddCondition("cow_mergefailed", ConditionOperator.NotEqual, true);
                open.AddCondition("cow_merged", ConditionOperator.NotEqual, true);
                query.Criteria.AddFilter(open);
            }
            else if (what != null)
            {
                // what must be the logical name of a boolean column on the result table. Null
                // counts every row of the run.
                query.Criteria.AddCondition(what, ConditionOperator.Equal, true);
            }

            var result = orgService.RetrieveMultiple(query);
            // TotalRecordCount is -1 when the platform gives no total. A run that still returned a
            // row is then reported as TotalCap, so it reads as capped rather than as zero.
            return result.TotalRecordCount >= 0 ? result.TotalRecordCount : result.Entities.Count > 0 ? TotalCap : 0;
        }

        /// <summary>Rows before "5,000+" in the page's own figures.</summary>
        private const int TotalCap = 5000;
        /// <summary>
        /// The time the run list may spend counting runs that have no usable stored figures. Runs
        /// past it are left uncounted and noted.
        /// </summary>
        private const int CountBudgetMs = 15000;

        /// <summary>
        /// How long a run still marked running but backed by a job is believed on the list.
        /// </summary>
        private const int StaleAfterHours = 2;

        /// <summary>
        /// A fresh run is believed without a job check; past this, a run with no job never will have one.
        /// </summary>
        private const int ForegroundStaleMinutes = 15;
    }
}
