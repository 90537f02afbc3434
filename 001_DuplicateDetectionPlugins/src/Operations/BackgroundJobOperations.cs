/*
 * Serves the Background Operations screen: it lists background-operation records grouped by
 * status, returns one job in full with its parsed log and its parameters described in words, and
 * carries out the Cancel, Retry and Start-now actions. Each plugin-facing entry point deserialises
 * a JSON request from cow_Request, calls an overload that takes organization services directly,
 * and writes either the serialised result or the exception message back to cow_Response. List and
 * Details both build their rows through ToRow, and QueuePositions and AnythingRunning are shared
 * by the detail view and the Start action. The instance holds a cache of match-key kinds and the
 * service they are read through; List and Details set that service before they call ToRow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Instance state is the key reader, the key-kind cache and the two replaceable functions, so a
    /// cached key kind lasts as long as the instance it was read through. The public Type and
    /// Status constants are the option values stored in cow_type and statuscode, and every query
    /// and switch below compares against them by name.
    /// </summary>
    public class BackgroundJobOperations : BaseOperation
    {
        /// <summary>Background-operation types. 0 duplicate detection, 1 merge, 2 phonetic keys, 3-5 data quality.</summary>
        public const int TypeBulkDetection = 181470000;
        public const int TypeBulkMerge = 181470001;
        public const int TypeFillPhonetic = 181470002;
        public const int TypeDqInitial = 181470003;
        public const int TypeDqScoreRecalc = 181470004;
        public const int TypeDqCalculation = 181470005;
        /// <summary>
        /// TypeHealthSnapshot gets a label in TypeLabel, but Describe has no branch for it, so its
        /// parameters appear only in the generic technical list.
        /// </summary>
        public const int TypeHealthSnapshot = 181470006;

        /// <summary>Status reason values of a background operation.</summary>
        public const int StatusScheduled = 1;
        /// <summary>
        /// The status values do not form a range: Scheduled and Done are small numbers and the
        /// others are large option values, so code always tests them one by one and never by
        /// comparison.
        /// </summary>
        public const int StatusInProgress = 181470001;
        public const int StatusDone = 2;
        public const int StatusError = 181470000;
        public const int StatusCanceled = 181470002;

        /// <summary>
        /// statecode values: QueuePositions only ranks Active rows, and Cancel sets Inactive
        /// together with the Canceled status reason.
        /// </summary>
        private const int StateActive = 0;
        private const int StateInactive = 1;
        /// <summary>
        /// Page-size bounds for the finished list: a request of 0 or less gets 50, a request of 80
        /// gets 80, and a request of 500 is cut to 200.
        /// </summary>
        private const int DefaultPageSize = 50;
        private const int MaxPageSize = 200;

        /// <summary>At most this many waiting, running or failed jobs are read for the screen.</summary>
        private const int OpenJobsCeiling = 2000;
        /// <summary>
        /// Cap on the automatic runs folded into groups; once it is reached, List adds a note to
        /// the response.
        /// </summary>
        private const int AutomaticCeiling = 5000;
        /// <summary>
        /// Used twice: a due waiting job this many minutes overdue counts as stalled, and
        /// AnythingRunning only counts a running job modified within this many minutes.
        /// </summary>
        private const int StalledAfterMinutes = 60;
        /// <summary>
        /// The default number of log lines Details returns when logLimit is 0, and also the largest
        /// page Page asks for in one request.
        /// </summary>
        private const int DefaultLogLimit = 500;

        /// <summary>
        /// List sets this to the system service and Details sets it to the caller's service;
        /// KeyKindLabel reads match keys through whichever was set last.
        /// </summary>
        private IOrganizationService keyReader;

        /// <summary>The match-key label needs a second lookup, and the screen asks again every few seconds while
        /// it is watching a job move - so a key is read once per screen.</summary>
        private readonly Dictionary<Guid, int> keyKinds = new Dictionary<Guid, int>();

        /// <summary>
        /// Group 1 is a "yyyy-MM-dd HH:mm:ss" timestamp with optional fractional seconds, group 2
        /// is everything after it; leading spaces before the timestamp are allowed.
        /// </summary>
        private static readonly Regex LogLine = new Regex("^\\s*(\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d(?:\\.\\d+)?)\\s*(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Captures the first non-space token after "Data Quality Calculation" in names that end in
        /// a minute-precision timestamp and "(automatic)"; AutomaticEntity uses it only when the
        /// parameters name no entity.
        /// </summary>
        private static readonly Regex AutomaticName = new Regex("^Data Quality Calculation (\\S+) \\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d \\(automatic\\)$", RegexOptions.Compiled);
        /// <summary>
        /// Finds the first "entity" string value anywhere in the parameter text, nested objects
        /// included, not only at the top level.
        /// </summary>
        private static readonly Regex ParametersEntity = new Regex("\"entity\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.Compiled);
        /// <summary>
        /// A value is a quoted string that may contain escapes, an array or object with at most one
        /// inner level of nesting, or a bare token running up to the next comma or closing brace.
        /// Matching resumes after each consumed value, so keys inside a matched object are not
        /// returned as pairs of their own.
        /// </summary>
        private static readonly Regex TopLevelPairs = new Regex("\"([A-Za-z0-9_]+)\"\\s*:\\s*(\"(?:[^\"\\\\]|\\\\.)*\"|\\[(?:[^\\[\\]]|\\[[^\\]]*\\])*\\]|\\{(?:[^{}]|\\{[^}]*\\})*\\}|[^,}]+)", RegexOptions.Compiled);
        /// <summary>
        /// Accepts ERROR, WARN, WARNING, INFO or DEBUG in any case, with an optional colon and
        /// spaces after it; ParseLine turns WARNING into WARN.
        /// </summary>
        private static readonly Regex LevelPrefix = new Regex("^(ERROR|WARN(?:ING)?|INFO|DEBUG)\\s*:?\\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The columns ToRow reads. Base puts them on the open and finished queries, and Details
        /// adds the record filter and filtering view on top.
        /// </summary>
        private static readonly string[] RowColumns =
        {
            "cow_name", "cow_type", "statuscode", "createdon", "modifiedon", "cow_scheduledon", "cow_repeated",
            "cow_repetitiontype", "cow_repetitionvalue", "cow_runascurrentuser", "cow_workingon", "cow_log",
            "cow_parameters", "ownerid", "cow_duplicatedetectionruleid", "cow_dataqualityruleid",
            "cow_ddphoneticmatchid", "cow_bulkoperationid", "cow_startedon", "cow_finishedon", "cow_dueon", "cow_priority"
        };

        /// <summary>The current time; replaceable so a test can move the clock.</summary>
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

        /// <summary>How the screen names each kind of job.</summary>
        public static string TypeLabel(int type)
        {
            // Any value not listed, including the 0 that ToRow uses for a missing type, is
            // labelled "Job"; CreateCopy uses that label as the name when a job has none.
            switch (type)
            {
                case TypeBulkDetection: return "Duplicate detection";
                case TypeBulkMerge: return "Merge";
                case TypeFillPhonetic: return "Match key fill";
                case TypeDqInitial: return "Data quality - first calculation";
                case TypeDqScoreRecalc: return "Data quality - score recalculation";
                case TypeDqCalculation: return "Data quality calculation";
                case TypeHealthSnapshot: return "Data health snapshot";
                // These two cases use constants declared by the undo and rest-of-merge drivers, so
                // jobs those drivers create get their own names here.
                case MergeUndoJobDriver.JobType: return "Undo merges";
                case MergeRestJobDriver.JobType: return "Move the rest of a merge";
                default: return "Job";
            }
        }

        /// <summary>A phonetic job names the key it is working on, not just "Match key fill".</summary>
        private string KeyKindLabel(Entity row, Guid keyId)
        {
            // Any failure, including a keyReader that has not been set yet, returns null, and
            // ToRow then keeps the plain type label.
            try
            {
                // Only a key that is not in the cache costs a Retrieve, so repeated polls of the
                // same screen read each key once.
                if (!keyKinds.TryGetValue(keyId, out int kind))
                {
                    var key = keyReader.Retrieve("cow_phoneticmatchfield", keyId, new ColumnSet("cow_keytype"));
                    // A key record without a key type is cached and labelled as kind 0.
                    kind = key.GetAttributeValue<OptionSetValue>("cow_keytype")?.Value ?? 0;
                    keyKinds[keyId] = kind;
                }

                // The label text comes from MatchKeyEncoder.KindLabel for the cached kind.
                return MatchKeyEncoder.KindLabel(kind);
            }
            catch (System.Exception)
            {
                // Null tells ToRow to append nothing to the type label.
                return null;
            }
        }

        /// <summary>How the screen names each status.</summary>
        public static string StatusLabel(int status)
        {
            // Cancel, Retry and Start lowercase these labels inside their error messages, for
            // example "This job is completed".
            switch (status)
            {
                case StatusScheduled: return "Waiting";
                case StatusInProgress: return "Running";
                case StatusDone: return "Completed";
                case StatusError: return "Failed";
                case StatusCanceled: return "Cancelled";
                default: return "Unknown";
            }
        }

        /// <summary>The part of the screen a job with this status is shown in.</summary>
        public static string GroupOf(int status)
        {
            // Done, Canceled and any value not listed, including the 0 of a missing status, all
            // land in "finished". List counts, reorders and folds rows by these four exact
            // strings.
            switch (status)
            {
                case StatusError: return "attention";
                case StatusInProgress: return "running";
                case StatusScheduled: return "waiting";
                default: return "finished";
            }
        }

        /// <summary>Works out how the engine is run. Replaceable, like <see cref="Now"/>, so a test does not have
        /// to register a different plugin to change it.</summary>
        public Func<IOrganizationService, string> EngineLookup { get; set; }

        /// <summary>
        /// The Background Operations screen - the jobs the caller may read.
        ///
        /// The query travels as one JSON string because Custom API request parameters carry one value each.
        /// </summary>
        public void List(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Whatever happens below, cow_Response is written, either with the list or with an
            // Error message only.
            BackgroundJobListResponse response;

            try
            {
                // A missing request is treated as "{}", and a request of "null" deserialises to
                // null and is replaced by a request with every value at its default.
                var parameters = JsonConvert.DeserializeObject<BackgroundJobListRequest>(operation.cow_Request ?? "{}")
                                 ?? new BackgroundJobListRequest();

                // The caller's service reads the jobs, so record security decides which rows come
                // back; the system service is handed on for the lookups described on the overload.
                response = List(pluginContext.OrganizationService,
                                pluginContext.OrganizationServiceAsSystem,
                                pluginContext.InitiatingUserId,
                                parameters);
            }
            catch (System.Exception ex)
            {
                // Deserialisation errors and query failures both end up here, as the message text
                // alone.
                response = new BackgroundJobListResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>Reads as the caller.  Every job is owned by whoever started it, so that is all the security
        /// there is - each person sees their own jobs, and an administrator, who can read them all, sees them all.
        ///
        /// <paramref name="systemService"/> reads the match keys, the queue order and the plug-in steps that
        /// state how the next job will be started.</summary>
        public BackgroundJobListResponse List(IOrganizationService userService, IOrganizationService systemService, Guid userId,
                                              BackgroundJobListRequest request)
        {
            // Match-key kinds for phonetic jobs are read through the system service during a List.
            keyReader = systemService;
            // One clock reading serves the whole call, so Due, OverdueMinutes and the queue
            // positions are all computed against the same instant.
            var now = Now();
            // Example: PageSize 0 gives 50, PageSize 80 gives 80 and PageSize 500 gives 200; a
            // page of 0 or less becomes page 1.
            int pageSize = request.PageSize <= 0 ? DefaultPageSize : System.Math.Min(request.PageSize, MaxPageSize);
            int page = request.Page <= 0 ? 1 : request.Page;
            var notes = new List<string>();

            // Finished starts at -1, meaning unknown, and stays -1 unless the server returns a
            // usable total.
            var response = new BackgroundJobListResponse
            {
                Jobs = new List<BackgroundJobRow>(),
                Automatic = new List<BackgroundJobAutomaticGroup>(),
                Counts = new BackgroundJobCounts { Finished = -1 },
                Engine = new BackgroundJobEngine(),
                Page = page,
                PageSize = pageSize,
                Notes = notes
            };

            Guid ruleId;
            // A RuleId that is missing or is not a GUID means no rule filter is applied.
            bool byRule = Guid.TryParse(request.RuleId, out ruleId);

            //Every job that still has something to do comes back as one query, however long it has been there.
            var open = Base(request, byRule, ruleId, userId);
            // Failed, running and waiting jobs are read in full, newest created first, through
            // Page rather than one screen page.
            open.Criteria.AddCondition("statuscode",
                                       ConditionOperator.In,
                                       StatusError, StatusInProgress, StatusScheduled);
            open.AddOrder("createdon", OrderType.Descending);
            var openJobs = Page(userService, open, OpenJobsCeiling);
            // The test is >=, so exactly 2,000 open jobs also produce the note, because Page
            // cannot tell whether more exist beyond the ceiling.
            if (openJobs.Count >= OpenJobsCeiling)
            {
                notes.Add("More than " + OpenJobsCeiling.ToString("N0") + " jobs are waiting, running or failed; only the newest " + OpenJobsCeiling.ToString("N0") + " are shown.");
            }

            //Finished and cancelled jobs that someone started, one page at a time - the automatic runs are folded below.
            var finishedQuery = Base(request, byRule, ruleId, userId);
            // This is the only query paged for the screen; Page and PageSize from the request
            // apply to it alone.
            finishedQuery.Criteria.AddCondition("statuscode", ConditionOperator.In, StatusDone, StatusCanceled);
            // Names ending in "(automatic)" are left out here and counted in the automatic groups
            // instead.
            finishedQuery.Criteria.AddCondition("cow_name", ConditionOperator.NotLike, "%(automatic)");
            finishedQuery.AddOrder("cow_finishedon", OrderType.Descending);
            finishedQuery.AddOrder("modifiedon", OrderType.Descending);

            // The total record count is requested so Counts.Finished can show how many finished
            // jobs match across all pages.
            finishedQuery.PageInfo = new PagingInfo { PageNumber = page, Count = pageSize, ReturnTotalRecordCount = true };
            var finishedPage = userService.RetrieveMultiple(finishedQuery);
            response.HasMore = finishedPage.MoreRecords;
            // A negative total, or a total that hit the platform's count limit, is reported as -1
            // rather than as a number that is too small.
            response.Counts.Finished = finishedPage.TotalRecordCount >= 0 && !finishedPage.TotalRecordCountLimitExceeded ? finishedPage.TotalRecordCount : -1;

            //Every automatic run, for the groups underneath the list - four columns rather than whole rows.
            var folded = Base(request, byRule, ruleId, userId);
            folded.ColumnSet = new ColumnSet("cow_name", "statuscode", "modifiedon", "cow_parameters");
            // The same suffix test as IsAutomatic; failed automatic runs are not read here but
            // come from openJobs in the grouping loop below.
            folded.Criteria.AddCondition("cow_name", ConditionOperator.Like, "%(automatic)");
            folded.Criteria.AddCondition("statuscode", ConditionOperator.In, StatusDone, StatusCanceled);
            folded.AddOrder("modifiedon", OrderType.Descending);
            // Up to 5,000 automatic runs are read in pages of 500, newest modified first.
            var automatic = Page(userService, folded, AutomaticCeiling);
            if (automatic.Count >= AutomaticCeiling)
            {
                notes.Add("Automatic runs are folded from the newest " + AutomaticCeiling.ToString("N0") + " only.");
            }

            // Open jobs come first and are not paged, so every page of the screen carries all of
            // them ahead of that page's finished jobs.
            foreach (var row in openJobs) response.Jobs.Add(ToRow(row, now));
            foreach (var row in finishedPage.Entities) response.Jobs.Add(ToRow(row, now));

            //The order the engine will take the waiting jobs that are due, so the screen shows that order rather
            //than one it computes a second time.
            var positions = QueuePositions(systemService, now);
            // Only waiting jobs that are due get a position; a job that is missing from the map
            // keeps a QueuePosition of 0.
            foreach (var job in response.Jobs)
            {
                // job.Id was written from row.Id in ToRow, so Guid.Parse always gets a valid GUID
                // here.
                if (job.Group == "waiting" && job.Due && positions.TryGetValue(Guid.Parse(job.Id), out var position))
                {
                    job.QueuePosition = position;
                }
            }

            // Waiting jobs are re-sorted: due before not due, then by engine position with
            // unranked ones last, then by scheduled time as text. The text is UTC in round-trip
            // format and has a fixed width, so ordinal order is time order; a null schedule sorts
            // first.
            var waitingAgain = response.Jobs
                                       .Where(j => j.Group == "waiting")
                                       .OrderBy(j => !j.Due ? 1 : 0)                      //the ones that still have a time to wait for, at the back
                                       .ThenBy(j => j.QueuePosition > 0 ? j.QueuePosition : int.MaxValue) //the order the engine takes them in
                                       .ThenBy(j => j.ScheduledOn ?? "", System.StringComparer.Ordinal)   //then by scheduled time
                                       .ToList();

            // Failed and running jobs keep their created-on order from the open query, finished
            // jobs follow in page order, and the reordered waiting jobs go last.
            response.Jobs = response.Jobs.Where(j => j.Group != "waiting").Concat(waitingAgain).ToList();

            //One summary a repeating job's repeats fold into - the rows themselves are on the job's own page.
            var byEntity = new Dictionary<string, BackgroundJobAutomaticGroup>(System.StringComparer.OrdinalIgnoreCase);
            // Finished and cancelled automatic runs are folded together with failed automatic runs
            // taken from openJobs. Failed ones also stay in Jobs, so they are counted both under
            // attention and in their group.
            foreach (var row in automatic.Concat(openJobs.Where(r => IsAutomatic(r) && Status(r) == StatusError)))
            {
                // Runs whose parameters and name yield no entity all fold into one group named
                // "other".
                var entity = AutomaticEntity(row) ?? "other";
                if (!byEntity.TryGetValue(entity, out var group))
                {
                    group = new BackgroundJobAutomaticGroup { Entity = entity, LastStatus = -1 }; //-1: no run of this kind has finished yet
                    byEntity[entity] = group;
                }

                // Count covers every folded run, and Errors only the failed ones among them.
                group.Count++;
                if (Status(row) == StatusError) group.Errors++;

                var modified = row.GetAttributeValue<DateTime?>("modifiedon");
                // The first row seeds the group; a later row replaces it only if its modifiedon,
                // as UTC round-trip text, compares greater. Example: 10:00 is held and a 10:05 row
                // arrives, so the 10:05 row becomes Last. A row without modifiedon never replaces
                // the seed.
                if (group.LastId == null || (modified.HasValue && string.CompareOrdinal(Iso(modified), group.LastOn) > 0))
                {
                    group.LastId = row.Id.ToString();
                    group.LastOn = Iso(modified);
                    group.LastStatus = Status(row);
                    group.LastStatusLabel = StatusLabel(group.LastStatus);
                }
            }

            // Groups are returned sorted by entity name with the default string comparer.
            response.Automatic = byEntity.Values.OrderBy(f => f.Entity).ToList();
            // This total includes the failed automatic runs folded in above.
            response.Counts.Automatic = response.Automatic.Sum(f => f.Count);

            // These three counts come from the rows actually returned, so they are capped by the
            // 2,000 open-job ceiling.
            response.Counts.Attention = response.Jobs.Count(j => j.Group == "attention");
            response.Counts.Running = response.Jobs.Count(j => j.Group == "running");
            response.Counts.Waiting = response.Jobs.Count(j => j.Group == "waiting");

            // The latest modifiedon among jobs that are not waiting, together with each automatic
            // group's last run time; DateTime.MinValue stands in for no value at all.
            var activity = response.Jobs.Where(j => j.Status != StatusScheduled)
                                   .Select(j => Parse(j.ModifiedOn))
                                   .Where(d => d != null).Select(d => d.Value)
                                   .Concat(response.Automatic.Select(a => Parse(a.LastOn))
                                                             .Where(d => d != null).Select(d => d.Value))
                                   .DefaultIfEmpty(DateTime.MinValue)
                                   .Max();
            // No activity found means LastActivityOn is null rather than the minimum date.
            response.Engine.LastActivityOn = activity > DateTime.MinValue ? Iso(activity) : null;

            //Waiting jobs that have been due for a long time while nothing is running mean the engine has stalled.
            int stalled = response.Jobs.Count(j => j.Group == "waiting" && j.Due && j.OverdueMinutes >= StalledAfterMinutes);

            // A running job only makes the engine count as running if JobQueue.IsLive accepts its
            // modifiedon at this instant. The stalled count above only includes due waiting jobs
            // that are at least 60 minutes overdue.
            bool isRunning = response.Jobs.Any(j => j.Group == "running" && JobQueue.IsLive(Parse(j.ModifiedOn), now));

            // Queued and Stalled exclude each other. Example: three due jobs each 90 minutes
            // overdue and no live running job give Queued 0 and Stalled 3; with a live running job
            // they give Queued 3 and Stalled 0.
            response.Engine.Queued = isRunning ? response.Jobs.Count(j => j.Group == "waiting" && j.Due) : 0;
            response.Engine.Stalled = isRunning ? 0 : stalled;

            // A lookup that throws, or one that returns null, is reported as "external".
            try { response.Engine.Kind = (EngineLookup ?? DefaultEngineLookup)(systemService) ?? "external"; } catch (System.Exception) { response.Engine.Kind = "external"; }

            // OwnOnly is true if the caller asked for their own jobs, or if the caller lacks
            // organisation-wide read on background operations.
            response.OwnOnly = request.Mine || !CanReadOrganisationWide(userService, userId);

            return response;
        }

        /// <summary>
        /// Each call builds a new query because every caller then adds its own status and name
        /// conditions to the criteria.
        /// </summary>
        private static QueryExpression Base(BackgroundJobListRequest request, bool byRule, Guid ruleId, Guid userId)
        {
            var query = new QueryExpression("cow_backgroundoperation")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(RowColumns)
            };

            // A Type of 0 or less means every type.
            if (request.Type > 0) query.Criteria.AddCondition("cow_type", ConditionOperator.Equal, request.Type);
            // Mine filters on the owner being the calling user, on top of whatever record security
            // already allows.
            if (request.Mine) query.Criteria.AddCondition("ownerid", ConditionOperator.Equal, userId);

            // One rule id is tested against all three lookup columns at once, so the same filter
            // serves duplicate rules, data-quality rules and phonetic match fields.
            if (byRule)
            {
                var either = new FilterExpression(LogicalOperator.Or);
                either.AddCondition("cow_duplicatedetectionruleid", ConditionOperator.Equal, ruleId);
                either.AddCondition("cow_dataqualityruleid", ConditionOperator.Equal, ruleId);
                either.AddCondition("cow_ddphoneticmatchid", ConditionOperator.Equal, ruleId);
                query.Criteria.AddFilter(either);
            }

            return query;
        }

        /// <summary>Every waiting job that is due right now, in the order the engine will take them - one query, so
        /// the screen and a job's own page agree about it rather than each ranking on their own.</summary>
        public static Dictionary<Guid, int> QueuePositions(IOrganizationService systemService, DateTime now)
        {
            // Positions count from 1 in the order JobQueue.ApplyOrder gives; at most 2,000 jobs
            // are ranked, and jobs beyond that get no position.
            var positions = new Dictionary<Guid, int>();
            try
            {
                var queue = new QueryExpression("cow_backgroundoperation")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_backgroundoperationid")
                };
                // Only active rows with a type are candidates, and JobQueue.DueNow supplies the
                // condition for being due at this instant.
                queue.Criteria.AddCondition("statecode", ConditionOperator.Equal, StateActive);
                queue.Criteria.AddCondition("cow_type", ConditionOperator.NotNull);
                queue.Criteria.AddFilter(JobQueue.DueNow(now));
                JobQueue.ApplyOrder(queue);

                int position = 0;
                // Read through the system service, so positions account for every user's jobs and
                // not only the caller's.
                foreach (var row in Page(systemService, queue, OpenJobsCeiling))
                {
                    positions[row.Id] = ++position;
                }
            }
            catch (System.Exception)
            {
                // An empty map makes callers show no position at all; WhenItStarts then treats the
                // job as first in line.
                positions.Clear(); //part of the read is missing, so any number would be wrong
            }

            return positions;
        }

        /// <summary>
        /// Reads page after page until the server has no more rows or the ceiling is reached. The
        /// page size is the ceiling or 500, whichever is smaller, so a ceiling of 2,000 takes four
        /// pages of 500 and a ceiling of 5,000 takes ten.
        /// </summary>
        private static List<Entity> Page(IOrganizationService service, QueryExpression query, int ceiling)
        {
            var rows = new List<Entity>();
            // The query's own PageInfo is replaced, so any paging already set on it is discarded.
            query.PageInfo = new PagingInfo { PageNumber = 1, Count = System.Math.Min(ceiling, DefaultLogLimit) };

            while (true)
            {
                var page = service.RetrieveMultiple(query);
                rows.AddRange(page.Entities);

                // Because 500 divides both ceilings, the result holds at most exactly the ceiling.
                if (!page.MoreRecords || rows.Count >= ceiling) break;

                query.PageInfo.PageNumber++;
                // The paging cookie from the previous page lets the server continue from where
                // that page ended.
                query.PageInfo.PagingCookie = page.PagingCookie;
            }

            return rows;
        }

        /// <summary>
        /// A missing status reads as 0, which GroupOf puts under "finished" and StatusLabel calls
        /// "Unknown".
        /// </summary>
        private static int Status(Entity row) => row.GetAttributeValue<OptionSetValue>("statuscode")?.Value ?? 0;
        /// <summary>
        /// The suffix test ignores case, and a job with no name is never automatic.
        /// </summary>
        private static bool IsAutomatic(Entity row) => (row.GetAttributeValue<string>("cow_name") ?? "").EndsWith("(automatic)", System.StringComparison.OrdinalIgnoreCase);
        private static string AutomaticEntity(Entity row)
        {
            // The parameters are checked first; the name pattern is only a fallback.
            var parameters = row.GetAttributeValue<string>("cow_parameters"); //this is where an "(automatic)" job keeps its entity
            if (!string.IsNullOrEmpty(parameters))
            {
                var found = ParametersEntity.Match(parameters);
                if (found.Success) return found.Groups[1].Value;
            }

            var name = AutomaticName.Match(row.GetAttributeValue<string>("cow_name") ?? "");
            // Null when neither source names an entity; List then groups the run under "other".
            return name.Success ? name.Groups[1].Value : null;
        }

        /// <summary>One job as it appears on the screen - the shape the grid is drawn from, also used by a test that
        /// wants the same answers the page gets.</summary>
        public BackgroundJobRow ToRow(Entity row, DateTime now)
        {
            // Builds the row from the record's own columns plus a clock reading passed in. Every
            // date is returned as UTC round-trip text, and -1 marks a duration that cannot be
            // measured.
            var type = row.GetAttributeValue<OptionSetValue>("cow_type");
            int status = Status(row);
            var created = row.GetAttributeValue<DateTime?>("createdon");
            var modified = row.GetAttributeValue<DateTime?>("modifiedon");
            var scheduled = row.GetAttributeValue<DateTime?>("cow_scheduledon");
            var started = row.GetAttributeValue<DateTime?>("cow_startedon");
            var finished = row.GetAttributeValue<DateTime?>("cow_finishedon");
            var dueOn = row.GetAttributeValue<DateTime?>("cow_dueon");
            var owner = row.GetAttributeValue<EntityReference>("ownerid");
            var run = row.GetAttributeValue<EntityReference>("cow_bulkoperationid");

            // RunNext is true for any cow_priority of 1 or more. CanCancel and CanRetry mirror the
            // statuses that Cancel and Retry accept.
            var job = new BackgroundJobRow
            {
                Id = row.Id.ToString(),
                Name = row.GetAttributeValue<string>("cow_name"),
                Type = type?.Value ?? 0,
                Status = status,
                StatusLabel = StatusLabel(status),
                Group = GroupOf(status),
                Owner = owner?.Name,
                RunAsUser = row.GetAttributeValue<bool?>("cow_runascurrentuser") ?? false,
                CreatedOn = Iso(created),
                ModifiedOn = Iso(modified),
                DurationSeconds = -1, //not measurable until it has both ends
                WaitedSeconds = -1,
                StartedOn = Iso(started),
                FinishedOn = Iso(finished),
                DueOn = Iso(dueOn),
                RunNext = (row.GetAttributeValue<int?>("cow_priority") ?? 0) >= 1,
                ScheduledOn = Iso(scheduled),
                Repeated = row.GetAttributeValue<bool?>("cow_repeated") ?? false,
                WorkingOn = row.GetAttributeValue<string>("cow_workingon"),
                RunId = run?.Id.ToString(),
                RunName = run?.Name,
                CanCancel = status == StatusScheduled || status == StatusInProgress,
                CanRetry = status == StatusError || status == StatusCanceled
            };

            job.TypeLabel = TypeLabel(job.Type);
            // Only the first lookup that is set is reported, in the order duplicate rule,
            // data-quality rule, phonetic field. Each condition assigns to rule, so after the
            // chain rule holds whichever lookup was found.
            var rule = row.GetAttributeValue<EntityReference>("cow_duplicatedetectionruleid");
            if (rule != null)
            {
                job.RuleKind = "duplicaterule";
            }
            else if ((rule = row.GetAttributeValue<EntityReference>("cow_dataqualityruleid")) != null)
            {
                job.RuleKind = "dataqualityrule";
            }
            else if ((rule = row.GetAttributeValue<EntityReference>("cow_ddphoneticmatchid")) != null)
            {
                job.RuleKind = "phoneticfield";

                // For a phonetic job, the label becomes the type label, a dash and the key-kind
                // label; it stays unchanged when the kind cannot be read.
                var kind = KeyKindLabel(row, rule.Id);
                if (kind != null) job.TypeLabel = job.TypeLabel + " - " + kind;
            }

            if (rule != null)
            {
                job.RuleId = rule.Id.ToString();
                job.RuleName = rule.Name;
            }

            //How long one run took once it was running.
            if (started.HasValue)
            {
                // Example: started at 10:00:00 and finished at 10:02:30 gives 150 seconds; a
                // finish earlier than the start leaves -1.
                if (finished.HasValue && finished.Value >= started.Value) job.DurationSeconds = Seconds(finished.Value - started.Value);
                //How long it waited, measured from when the engine became able to take it, which is Due On or
                //Scheduled On rather than the creation time.
                var dueSince = dueOn ?? scheduled ?? created;
                // Example: no Due On, scheduled for 09:00 and started at 09:05 gives 300 seconds
                // waited; a start before that point leaves -1.
                if (dueSince.HasValue && started.Value >= dueSince.Value) job.WaitedSeconds = Seconds(started.Value - dueSince.Value);
            }

            if (status == StatusScheduled)
            {
                // No schedule, or a schedule already passed, means the engine may take the job
                // now; Start uses the same rule.
                job.Due = !scheduled.HasValue || scheduled.Value <= now;
                // The wait is counted from Due On, then Scheduled On, then creation, and never
                // from a point later than now.
                var waitingSince = dueOn ?? scheduled ?? created ?? now;
                if (waitingSince > now) waitingSince = now;
                // Whole minutes, truncated. Example: due since 08:00 and now 09:30 gives 90, which
                // List counts as stalled because it is at least 60.
                job.OverdueMinutes = job.Due ? System.Math.Max(0, (int)(now - waitingSince).TotalMinutes) : 0;
            }

            if (job.Repeated)
            {
                var repetitionType = row.GetAttributeValue<OptionSetValue>("cow_repetitiontype");
                int value = row.GetAttributeValue<int?>("cow_repetitionvalue") ?? 0;
                // Example: repetition value 1 in hours gives "every hour"; value 3 in days gives
                // "every 3 days"; an unknown type or a value of 0 gives "repeats".
                var unit = repetitionType?.Value == JobQueue.RepeatMinutes ? "minute"
                         : repetitionType?.Value == JobQueue.RepeatHours ? "hour"
                         : repetitionType?.Value == JobQueue.RepeatDays ? "day"
                         : repetitionType?.Value == JobQueue.RepeatMonths ? "month"
                         : null;
                job.Repetition = unit != null && value > 0
                                   ? (value == 1 ? "every " + unit : "every " + value + " " + unit + "s")
                                   : "repeats";
            }

            var log = row.GetAttributeValue<string>("cow_log");
            if (!string.IsNullOrWhiteSpace(log))
            {
                // Splitting on both CR and LF and dropping empty entries keeps CRLF line ends from
                // producing blank lines.
                var lines = log.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Message removes the leading timestamp and trims the rest.
                job.LastLine = Message(lines[0]); //newest first
                // The first match is the newest line whose message starts with ERROR, ignoring
                // case.
                var error = lines.FirstOrDefault(l => Message(l).StartsWith("ERROR", System.StringComparison.OrdinalIgnoreCase));
                if (error != null) job.LastError = Message(error);
            }

            return job;
        }

        /// <summary>A log line without its timestamp.</summary>
        private static string Message(string line)
        {
            // A line without a leading timestamp is returned whole, only trimmed.
            var parts = LogLine.Match(line);
            return (parts.Success ? parts.Groups[2].Value : line).Trim();
        }

        /// <summary>
        /// Converts to UTC before formatting, so every returned time ends in Z; null stays null.
        /// </summary>
        private static string Iso(DateTime? d) => d?.ToUniversalTime().ToString("o");

        /// <summary>
        /// Fractions are truncated and the result is kept between 0 and int.MaxValue.
        /// </summary>
        private static int Seconds(System.TimeSpan span)
            => (int)System.Math.Min(int.MaxValue, System.Math.Max(0, span.TotalSeconds));

        /// <summary>
        /// The reverse of Iso: null or empty text, or text that does not parse, gives null;
        /// anything else is returned as UTC.
        /// </summary>
        private static DateTime? Parse(string iso)
            => string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var d) ? (DateTime?)null : d.ToUniversalTime();

        /// <summary>How the engine is run: through the heartbeat Custom API, through an enabled kick-off plug-in
        /// step, or by something outside.</summary>
        private static string DefaultEngineLookup(IOrganizationService systemService)
        {
            // The Custom API is checked first, so "heartbeat" wins whenever it exists, even if a
            // kick-off step is enabled too.
            var custom = new QueryExpression("customapi")
            {
                ColumnSet = new ColumnSet("uniquename"),
                TopCount = 1,
                NoLock = true
            };
            custom.Criteria.AddCondition("uniquename", ConditionOperator.Equal, "cow_ProcessBackgroundBatch");
            if (systemService.RetrieveMultiple(custom).Entities.Count > 0) return "heartbeat";

            var step = new QueryExpression("sdkmessageprocessingstep")
            {
                ColumnSet = new ColumnSet("name"),
                TopCount = 1,
                NoLock = true
            };
            // Any step whose name contains JobKickoff counts, as long as its statecode is 0.
            step.Criteria.AddCondition("name", ConditionOperator.Like, "%JobKickoff%");
            step.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

            return systemService.RetrieveMultiple(step).Entities.Count > 0 ? "kickoff" : "external";
        }

        /// <summary>Whether the caller reads background operations organisation-wide. Read as the caller.</summary>
        private static bool CanReadOrganisationWide(IOrganizationService userService, Guid userId)
        {
            // Looks up the privilege's id by name, then checks whether any of the caller's role
            // privileges grants it at Global depth.
            try
            {
                var response = (RetrieveUserPrivilegesResponse)userService.Execute(new RetrieveUserPrivilegesRequest { UserId = userId });
                // Without privilege data the answer is true, so the screen does not claim to be
                // limited to the caller's own jobs.
                if (response == null || response.RolePrivileges == null) return true;

                var privilege = new QueryExpression("privilege")
                {
                    ColumnSet = new ColumnSet("privilegeid"),
                    TopCount = 1,
                    NoLock = true
                };
                privilege.Criteria.AddCondition("name", ConditionOperator.Equal, "prvReadcow_backgroundoperation");
                var privilegeRow = userService.RetrieveMultiple(privilege).Entities.FirstOrDefault();
                // If no privilege with that name exists, the answer is also true.
                if (privilegeRow == null) return true;
                // Example: a role that grants this read privilege only at user depth returns
                // false, so List sets OwnOnly.
                return response.RolePrivileges.Any(p => p.PrivilegeId == privilegeRow.Id &&
                                                        p.Depth == PrivilegeDepth.Global);
            }
            catch (System.Exception)
            {
                return true; //if the check cannot be made the security role itself is still the limit
            }
        }

        /// <summary>
        /// One job in full - every information field - plus its log.
        /// </summary>
        public void Details(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Same wrapper shape as List: every failure becomes an Error-only response, and
            // cow_Response is always written.
            BackgroundJobDetailsResponse response;

            try
            {
                var parameters = JsonConvert.DeserializeObject<BackgroundJobDetailsRequest>(operation.cow_Request ?? "{}")
                                 ?? new BackgroundJobDetailsRequest();

                // A jobId that is missing or is not a GUID fails before any read.
                if (!Guid.TryParse(parameters.JobId, out var jobId))
                {
                    throw new InvalidPluginExecutionException("jobId is required.");
                }

                response = Details(pluginContext.OrganizationService, jobId, parameters.LogLimit,
                                   pluginContext.OrganizationServiceAsSystem);
            }
            catch (System.Exception ex)
            {
                response = new BackgroundJobDetailsResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Reads the record as the caller, so a job the caller cannot read makes Retrieve throw,
        /// and the wrapper returns that message as Error.
        /// </summary>
        public BackgroundJobDetailsResponse Details(IOrganizationService userService, Guid jobId, int logLimit,
                                                    IOrganizationService systemService = null)
        {
            // In this path, match-key kinds for the label are read as the caller.
            keyReader = userService;
            var row = userService.Retrieve("cow_backgroundoperation", jobId,
                                           new ColumnSet(RowColumns.Concat(new[]
                                           {
                                               "cow_recordidsfilter",
                                               "cow_filteringviewid"
                                           }).ToArray()));

            var type = row.GetAttributeValue<OptionSetValue>("cow_type");
            int typeValue = type?.Value ?? 0;

            // ToRow and the queue check below each take their own reading of Now.
            var response = new BackgroundJobDetailsResponse
            {
                Job = ToRow(row, Now()),
                Log = new List<BackgroundJobLogLine>(),
                Parameters = new List<BackgroundJobParameter>(),
                Notes = new List<string>()
            };

            //A waiting job that is due gets its place in the queue and whether something is running ahead of it.
            if (response.Job.Group == "waiting" && response.Job.Due && systemService != null)
            {
                // The position and the busy flag are only filled in for a due waiting job, and
                // only when a system service was passed in.
                if (QueuePositions(systemService, Now()).TryGetValue(jobId, out var position))
                {
                    response.Job.QueuePosition = position;
                }

                response.EngineBusy = AnythingRunning(systemService, Now());
            }

            var log = row.GetAttributeValue<string>("cow_log");
            if (!string.IsNullOrWhiteSpace(log))
            {
                var lines = log.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                // LogTotal counts every non-empty line, not just the ones returned.
                response.LogTotal = lines.Length;

                // A negative limit returns every line, 0 returns the default 500, and any other
                // number is used as given.
                int limit = logLimit < 0 ? int.MaxValue : logLimit == 0 ? DefaultLogLimit : logLimit;

                foreach (var line in lines)
                {
                    var parts = ParseLine(line);
                    // Errors are counted across all lines, including those beyond the limit.
                    if (parts.Level == "ERROR") response.LogErrors++;

                    if (response.Log.Count < limit)
                        response.Log.Add(parts);
                }

                // Example: a limit of 20 on a 300-line log returns 20 lines and the note "Showing
                // the latest 20 of 300 log lines."
                if (response.Log.Count < response.LogTotal)
                {
                    response.Notes.Add("Showing the latest " + response.Log.Count.ToString("N0") +
                                       " of " + response.LogTotal.ToString("N0") + " log lines.");
                }
            }

            //The stored parameters, read as top-level JSON pairs and described in words.
            var parameters = row.GetAttributeValue<string>("cow_parameters");
            if (!string.IsNullOrWhiteSpace(parameters))
            {
                // Keys are matched ignoring case, and a key that appears twice keeps its later
                // value.
                var raw = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (Match pair in TopLevelPairs.Matches(parameters))
                {
                    var value = pair.Groups[2].Value.Trim();
                    // Only the surrounding quotes are removed; escape sequences inside the string
                    // are left as they are.
                    if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                        value = value.Substring(1, value.Length - 2);
                    // Empty strings and JSON null are dropped, so Describe treats those keys as
                    // absent.
                    if (value.Length == 0 || value == "null") continue;
                    raw[pair.Groups[1].Value] = value;
                }

                Describe(response.Parameters, raw, typeValue);
            }

            //How many records the job is limited to.
            var filter = row.GetAttributeValue<string>("cow_recordidsfilter");
            if (!string.IsNullOrWhiteSpace(filter))
            {
                // Counts tokens separated by commas, semicolons, spaces or line breaks; for
                // example "a, b;c" counts 3.
                response.RecordFilterCount = filter.Split(new[] { ',', ';', '\n', '\r', ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
            }
            response.FilteringViewId = row.GetAttributeValue<string>("cow_filteringviewid");

            //A job that has moved on cannot be edited - what it ran is already in the log, and changing the fields
            //behind that text would make the record and its log disagree
            response.Editable = Status(row) == StatusScheduled;
            // A missing repetition type or value is returned as 0.
            var repetitionType = row.GetAttributeValue<OptionSetValue>("cow_repetitiontype");
            response.RepetitionType = repetitionType?.Value ?? 0;
            response.RepetitionValue = row.GetAttributeValue<int?>("cow_repetitionvalue") ?? 0;

            return response;
        }

        /// <summary>Turns the stored parameter JSON into words the caller can read.</summary>
        public static void Describe(List<BackgroundJobParameter> into, Dictionary<string, string> raw, int type)
        {
            // used records every key the description has looked at, even one that turned out to be
            // absent, and the two loops at the end rely on it.
            var used = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            string Take(string key) { used.Add(key); return raw.TryGetValue(key, out var v) ? v : null; }
            // Only the text "true", in any case, counts as set; a missing key counts as false.
            bool Flag(string key) => string.Equals(Take(key), "true", System.StringComparison.OrdinalIgnoreCase);

            // Null or empty values produce no entry, so an absent setting simply goes unmentioned.
            void Add(string name, string value) { if (!string.IsNullOrEmpty(value)) into.Add(new BackgroundJobParameter { Name = name, Value = value }); }

            if (type == TypeBulkMerge)
            {
                var order = Take("Order") ?? "";
                var orderType = Take("OrderType") ?? "";
                bool byTime = orderType.Equals("createdon", System.StringComparison.OrdinalIgnoreCase) ||
                              orderType.Equals("modifiedon", System.StringComparison.OrdinalIgnoreCase);
                string orderName = orderType.Equals("modifiedon", System.StringComparison.OrdinalIgnoreCase) ? "last changed"
                                 : orderType.Equals("createdon", System.StringComparison.OrdinalIgnoreCase) ? "created"
                                 : orderType.Equals("dataqualityscore", System.StringComparison.OrdinalIgnoreCase) ? "data quality score"
                                 : orderType.Equals("filledfields", System.StringComparison.OrdinalIgnoreCase) ? "filled fields"
                                 : orderType;

                // Order is read only by its ending. Example: OrderType createdon with an Order
                // ending in asc gives "the oldest record (by created)"; filledfields with desc
                // gives "the record with the most (by filled fields)". An Order that ends in
                // neither produces no "Keeps" entry.
                bool asc = order.EndsWith("asc", System.StringComparison.OrdinalIgnoreCase);
                bool desc = order.EndsWith("desc", System.StringComparison.OrdinalIgnoreCase);
                string kept = byTime ? (asc ? "the oldest record" : desc ? "the newest record" : null)
                                     : (asc ? "the record with the least" : desc ? "the record with the most" : null);
                if (kept != null) Add("Keeps", kept + (orderName.Length > 0 ? " (by " + orderName + ")" : ""));

                Take("BulkOperationId"); //the run is shown as a job of its own

                bool moveRelated = Flag("IncludeRelated");
                // The two relationship lists are counted only to show a total in the description.
                int oneToMany = CountItems(Take("IncludeOneToMany"));
                int manyToMany = CountItems(Take("IncludeManyToMany"));

                // Example: IncludeRelated true with two one-to-many entries and one many-to-many
                // entry gives "moved to the kept record (3 relationship types)".
                Add("Related records", moveRelated ? "moved to the kept record" + ((oneToMany + manyToMany) > 0 ? " (" + (oneToMany + manyToMany) + " relationship types)" : "")
                                                   : "left where they are");

                Add("On an error", Flag("SkipErrors") ? "skips the pair and continues" : "stops");
                Take("AbortOnMergeError"); //not described on its own

                var bypass = Take("BypassExecutionSettings");
                if (bypass != null)
                {
                    var skipped = new List<string>();
                    // These flags are matched as exact text, so a flag only counts when it is
                    // written with no space after the colon.
                    if (bypass.IndexOf("\"BypassSync\":true", System.StringComparison.OrdinalIgnoreCase) >= 0) skipped.Add("synchronous plug-ins");
                    if (bypass.IndexOf("\"BypassAsync\":true", System.StringComparison.OrdinalIgnoreCase) >= 0) skipped.Add("asynchronous plug-ins");
                    if (bypass.IndexOf("\"BypassFlows\":true", System.StringComparison.OrdinalIgnoreCase) >= 0) skipped.Add("flows");
                    Add("Skips automation", skipped.Count > 0 ? string.Join(", ", skipped) : "nothing - plug-ins and flows run as usual");
                }

                if (!string.IsNullOrEmpty(Take("MergeOrderFetchXmlFilter"))) Add("Merge-order filter", "yes (custom FetchXML)");

                var fields = Take("Fields");
                // Long field lists are cut to 117 characters plus "...", 120 in all.
                if (!string.IsNullOrEmpty(fields) && fields != "[]") Add("Fields merged", fields.Length > 120 ? fields.Substring(0, 117) + "..." : fields);

                //settings that get no description of their own
                foreach (var setting in new[] { "InactiveState", "InactiveStatus",
                                                "ExtraLogging", "TargetPrimaryIdAttribute", "Cache" })
                    used.Add(setting);
            }
            else if (type == TypeDqCalculation || type == TypeDqInitial || type == TypeDqScoreRecalc)
            {
                // The three data-quality job types share this description; a missing entity gives
                // no Table line.
                Add("Table", Take("entity"));
                var onlyMissing = Take("onlyMissing");
                // Any value other than true is described as all records.
                if (onlyMissing != null) Add("Records", onlyMissing.Equals("true", System.StringComparison.OrdinalIgnoreCase)
                                                        ? "Only those without a result yet" : "All records");
                Take("idField");
                Take("primaryIdAttribute");
                Take("take");
            }

            //Everything not described above, so a job type added later still appears.
            foreach (var pair in raw)
            {
                // Keys the description never looked at are listed first as technical entries under
                // a humanised name, so a new job type's settings still show up.
                if (used.Contains(pair.Key)) continue;
                var value = pair.Value;
                // Empty arrays and objects are skipped, and long values are cut to 120 characters.
                if (value == "[]" || value == "{}") continue; //empty arrays and objects are noise
                into.Add(new BackgroundJobParameter { Name = Humanise(pair.Key), Value = value.Length > 120 ? value.Substring(0, 117) + "..." : value, Technical = true });
            }

            // Keys that were looked at are then listed as technical entries too, except
            // BulkOperationId and entity; marking a key used only moves it into this second loop.
            foreach (var key in used)
            {
                if (!raw.TryGetValue(key, out var value)) continue;
                if (value == "[]" || value == "{}") continue;

                //The run is shown as its own job with a link
                if (key.Equals("BulkOperationId", System.StringComparison.OrdinalIgnoreCase)) continue;
                //Already shown as the table
                if (key.Equals("entity", System.StringComparison.OrdinalIgnoreCase)) continue;

                into.Add(new BackgroundJobParameter { Name = Humanise(key), Value = value.Length > 120 ? value.Substring(0, 117) + "..." : value, Technical = true });
            }
        }

        /// <summary>
        /// Counts objects when the array contains braces, otherwise commas plus one. Example: two
        /// objects give 2; three quoted names give 3.
        /// </summary>
        private static int CountItems(string jsonArray)
        {
            if (string.IsNullOrEmpty(jsonArray) || jsonArray == "[]") return 0;
            var items = jsonArray.Count(ch => ch == '{');
            return items > 0 ? items : jsonArray.Count(ch => ch == ',') + 1;
        }

        /// <summary>
        /// One log line as the parts the screen shows - the only place the format is read. Old lines (before
        /// the level prefix existed) have no level.
        /// </summary>
        public static BackgroundJobLogLine ParseLine(string line)
        {
            // A null line is treated as empty text; Time stays null whenever no leading timestamp
            // is found.
            var match = LogLine.Match(line ?? "");
            string time = match.Success ? match.Groups[1].Value : null;
            string rest = (match.Success ? match.Groups[2].Value : line ?? "").Trim();

            string level = "";
            var prefix = LevelPrefix.Match(rest);
            // Example: a line whose text reads "warning: low disk" gives Level WARN and Message
            // "low disk"; a line with no level prefix keeps an empty Level.
            if (prefix.Success)
            {
                level = prefix.Groups[1].Value.ToUpperInvariant();
                if (level == "WARNING") level = "WARN";
                rest = rest.Substring(prefix.Length).Trim();
            }

            return new BackgroundJobLogLine { Time = time, Level = level, Message = rest };
        }

        /// <summary>
        /// Example: TargetPrimaryIdAttribute becomes "Target primary id attribute" and onlyMissing
        /// becomes "Only missing"; underscores become spaces.
        /// </summary>
        private static string Humanise(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var spaced = Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", " $1").Replace("_", " ");
            // Everything after the first character is lowercased, so acronyms lose their capitals.
            return char.ToUpperInvariant(spaced[0]) + spaced.Substring(1).ToLowerInvariant();
        }

        /// <summary>Cancel - for a job that is waiting or running.</summary>
        public void Cancel(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Same wrapper shape: a bad jobId or a refused cancel ends up as an Error message.
            BackgroundJobActionResponse response;

            try
            {
                var parameters = JsonConvert.DeserializeObject<BackgroundJobActionRequest>(operation.cow_Request ?? "{}")
                                 ?? new BackgroundJobActionRequest();
                response = Cancel(pluginContext.OrganizationService, Id(parameters), pluginContext.OrganizationServiceAsSystem);
            }
            catch (System.Exception ex)
            {
                response = new BackgroundJobActionResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public BackgroundJobActionResponse Cancel(IOrganizationService userService, Guid jobId,
                                                  IOrganizationService systemService = null)
        {
            //The run reference is read too - cancelling a detection job also stops its run
            var job = userService.Retrieve("cow_backgroundoperation", jobId,
                new ColumnSet("statuscode", "cow_name", "cow_type", "cow_bulkoperationid", "cow_repeated"));
            // Read before the status changes so the reply can say what happens to the repeats.
            bool repeating = job.GetAttributeValue<bool?>("cow_repeated") ?? false;

            int current = Status(job);
            switch (current)
            {
                case StatusScheduled:
                case StatusInProgress:
                    // Moves the record to Inactive with the Canceled status reason, as the caller,
                    // so the caller's own rights must allow the change.
                    userService.Execute(new SetStateRequest
                    {
                        EntityMoniker = new EntityReference("cow_backgroundoperation", jobId),
                        State = new OptionSetValue(StateInactive),
                        Status = new OptionSetValue(StatusCanceled)
                    });
                    var type = job.GetAttributeValue<OptionSetValue>("cow_type")?.Value; var run = job.GetAttributeValue<EntityReference>("cow_bulkoperationid");
                    // A detection job that has a run reference also tells DetectionRunCompletion
                    // that its run stopped, through the system service when one was given.
                    if (type == TypeBulkDetection && run != null)
                    {
                        // A failure while stopping the run is ignored, so the cancel that already
                        // succeeded is still reported.
                        try { DetectionRunCompletion.Stopped(systemService ?? userService, run.Id); }
                        catch (System.Exception) { }
                    }
                    return new BackgroundJobActionResponse
                    {
                        JobId = jobId.ToString(),
                        Status = StatusCanceled,
                        StatusLabel = StatusLabel(StatusCanceled),
                        Message = current == StatusInProgress
                                    ? "Cancelled. The engine stops at the end of its current batch." + (repeating ? " The job keeps repeating - the next run is scheduled as usual." : "")
                                    : "Cancelled." + (repeating ? " It was a repeating job; it no longer repeats." : "")
                    };

                default:
                    // Done, failed, cancelled or unknown jobs are refused with their status named
                    // in the message.
                    throw new InvalidPluginExecutionException("This job is " + StatusLabel(current).ToLowerInvariant() +
                                                              " — only a waiting or running job can be cancelled.");
            }
        }

        /// <summary>Retry - a failed or cancelled job runs again as a new, single job.</summary>
        public void Retry(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            BackgroundJobActionResponse response;

            try
            {
                var parameters = JsonConvert.DeserializeObject<BackgroundJobActionRequest>(operation.cow_Request ?? "{}")
                                 ?? new BackgroundJobActionRequest();
                // The initiating user is passed so EnsureMayRerun can compare it with the job's
                // owner and creator.
                response = Retry(pluginContext.OrganizationService, Id(parameters), pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId);
            }
            catch (System.Exception ex)
            {
                response = new BackgroundJobActionResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public BackgroundJobActionResponse Retry(IOrganizationService userService, Guid jobId,
                                                 IOrganizationService systemService = null, Guid userId = default)
        {
            // ownerid and createdby are read only for the rerun check; the remaining columns are
            // what CreateCopy carries over.
            var job = userService.Retrieve("cow_backgroundoperation", jobId,
                                           new ColumnSet("cow_name", "cow_type", "statuscode", "cow_parameters",
                                               "cow_runascurrentuser", "cow_recordidsfilter", "cow_filteringviewid",
                                               "cow_duplicatedetectionruleid", "cow_dataqualityruleid", "cow_ddphoneticmatchid", "cow_bulkoperationid", "ownerid",
                                               "createdby"));

            int current = Status(job);
            switch (current)
            {
                case StatusError:
                case StatusCanceled:
                    //Only whoever started a merge, or an administrator, may run it again
                    EnsureMayRerun(job, systemService ?? userService, userId);
                    // The original record is left unchanged; the reply names the new copy's id,
                    // not the old one.
                    var copyId = CreateCopy(userService, job, "retry");

                    return new BackgroundJobActionResponse
                    {
                        JobId = copyId.ToString(),
                        Status = StatusScheduled,
                        StatusLabel = StatusLabel(StatusScheduled),
                        Message = "A new job is waiting to run."
                    };

                default:
                    // Only failed and cancelled jobs can be retried, so a waiting, running or
                    // finished job is refused here.
                    throw new InvalidPluginExecutionException("This job is " + StatusLabel(current).ToLowerInvariant() +
                                                              " — only a failed or cancelled job can be retried.");
            }
        }

        /// <summary>
        /// A merge job may only be run again by whoever owns or created it, or by an administrator.
        /// </summary>
        public static void EnsureMayRerun(Entity job, IOrganizationService systemService, Guid userId)
        {
            // Every type other than a merge returns at once with no check.
            var type = job.GetAttributeValue<OptionSetValue>("cow_type")?.Value; if (type != TypeBulkMerge) return;
            // The owner or the creator may rerun the merge.
            if (userId != Guid.Empty && (job.GetAttributeValue<EntityReference>("ownerid")?.Id == userId
                      || job.GetAttributeValue<EntityReference>("createdby")?.Id == userId)) return;
            // Otherwise an administrator according to DqaRoles.IsAdmin may; an empty userId passes
            // neither check, so a merge is always refused without one.
            if (userId != Guid.Empty && DqaRoles.IsAdmin(systemService, userId)) return;
            throw new InvalidPluginExecutionException("This merge job was started by someone else. Only they or a Data Quality App administrator can run it again.");
        }

        private static Guid CreateCopy(IOrganizationService userService, Entity job, string suffix, bool runNext = false)
        {
            var copy = new Entity("cow_backgroundoperation");
            string baseName = job.GetAttributeValue<string>("cow_name") ?? TypeLabel(0);
            // Example: a job named "Nightly merge (run now 2)" that is retried becomes "Nightly
            // merge (retry)"; the result is then cut to 100 characters.
            copy["cow_name"] = Truncate(System.Text.RegularExpressions.Regex.Replace(baseName, " \\((retry|run now)( \\d+)?\\)$", "") + " (" + suffix + ")", 100); //an earlier copy's suffix is replaced, not repeated
            foreach (var field in new[]
                {
                    "cow_type", "cow_parameters",
                    "cow_runascurrentuser",
                    "cow_recordidsfilter", "cow_filteringviewid", "cow_duplicatedetectionruleid", "cow_dataqualityruleid", "cow_ddphoneticmatchid", "cow_bulkoperationid"
                })
            {
                // Only columns present and not null are copied; no schedule, due time or
                // repetition is carried over, so ToRow treats the copy as due.
                if (job.Contains(field) && job[field] != null) copy[field] = job[field];
            }

            copy["cow_repeated"] = false;    //a retry or a run-now copy is a single extra run, not a new recurrence
            // The copy starts as a waiting job whatever the original's status was.
            copy["statuscode"] = new OptionSetValue(StatusScheduled);
            // Only a run-now copy jumps the queue; a retry copy waits in ordinary order.
            if (runNext) copy["cow_priority"] = JobQueue.RunNext;

            // Created as the caller, so the copy is subject to the caller's create rights.
            return userService.Create(copy);
        }

        /// <summary>Start now - moves a waiting job up the queue.</summary>
        public void Start(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Same wrapper shape; KeepSchedule from the request decides between moving the job and
            // copying it.
            BackgroundJobActionResponse response;

            try
            {
                var parameters = JsonConvert.DeserializeObject<BackgroundJobActionRequest>(operation.cow_Request ?? "{}")
                                 ?? new BackgroundJobActionRequest();
                response = Start(pluginContext.OrganizationService, Id(parameters), parameters.KeepSchedule, pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId);
            }
            catch (System.Exception ex)
            {
                response = new BackgroundJobActionResponse { Error = ex.Message };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>By default the job moves up the queue - it runs after whatever is already running and ahead
        /// of everything scheduled on a later date. With <paramref name="keepSchedule"/> the one that is already
        /// waiting is left exactly where it is, and a copy runs now too.</summary>
        public BackgroundJobActionResponse Start(IOrganizationService userService, Guid jobId, bool keepSchedule,
                                                 IOrganizationService systemService = null, Guid userId = default)
        {
            // Reads every column CreateCopy needs, in case a copy is made, plus the schedule,
            // repetition, priority and ownership fields.
            var job = userService.Retrieve("cow_backgroundoperation", jobId,
                                           new ColumnSet("cow_name", "cow_type", "statuscode", "cow_parameters",
                                               "cow_runascurrentuser", "cow_recordidsfilter", "cow_filteringviewid",
                                               "cow_duplicatedetectionruleid", "cow_dataqualityruleid", "cow_ddphoneticmatchid", "cow_bulkoperationid", "cow_scheduledon",
                                               "cow_repeated", "cow_priority", "ownerid", "createdby"));

            int status = Status(job);
            // Only a waiting job can be started; every other status is refused with its status
            // named.
            if (status != StatusScheduled)
            {
                throw new InvalidPluginExecutionException("This job is " + StatusLabel(status).ToLowerInvariant() +
                                                          " — only a waiting job can be started.");
            }

            var now = Now();
            bool repeating = job.GetAttributeValue<bool?>("cow_repeated") ?? false;
            var scheduled = job.GetAttributeValue<DateTime?>("cow_scheduledon");
            // The same rule as ToRow: no schedule, or a schedule already passed.
            bool isDue = !scheduled.HasValue || scheduled.Value <= now;

            var returned = jobId;
            string message;

            if (isDue)
            {
                //Already due - it only needs the priority, unless it has it already.
                if (job.GetAttributeValue<int?>("cow_priority").GetValueOrDefault() < 1)
                {
                    // Due jobs only gain priority, and no update is sent when the priority is
                    // already 1 or more.
                    var promote = new Entity("cow_backgroundoperation", jobId);
                    promote["cow_priority"] = JobQueue.RunNext;
                    userService.Update(promote);
                }
                message = "Moved to the front of the queue.";
            }
            else if (keepSchedule)
            {
                EnsureMayRerun(job, systemService ?? userService, userId); //only when a copy will actually be made
                // The copy gets run-next priority and no schedule; the original keeps its time and
                // its repetition.
                returned = CreateCopy(userService, job, "run now", runNext: true);
                message = "A copy runs now; the run at its scheduled time still happens" + (repeating ? " and the job keeps repeating." : ".");
            }
            else
            {
                //The schedule is cleared, the job is due from now and runs next; a repeating job stops repeating.
                var update = new Entity("cow_backgroundoperation", jobId);
                // Clearing the schedule and setting Due On to now makes the job due at once and
                // restarts its wait measurement from now.
                update["cow_scheduledon"] = null;
                update["cow_dueon"] = now;
                update["cow_priority"] = JobQueue.RunNext;
                if (repeating)
                {
                    // Repetition is switched off and its settings cleared, so the job runs once.
                    update["cow_repeated"] = false;
                    update["cow_repetitiontype"] = null;
                    update["cow_repetitionvalue"] = null;
                }
                userService.Update(update);
                message = repeating ? "The schedule is cleared and the job no longer repeats." : "The schedule is cleared.";
            }

            // The position message is about the returned id, which is the copy when one was made.
            return new BackgroundJobActionResponse
            {
                JobId = returned.ToString(),
                Status = StatusScheduled,
                StatusLabel = StatusLabel(StatusScheduled),
                Message = message + " " + WhenItStarts(systemService ?? userService, returned, now)
            };
        }

        /// <summary>
        /// What the caller is told about when a job will start: its place in the queue and whether something is
        /// running ahead of it.
        /// </summary>
        private string WhenItStarts(IOrganizationService systemService, Guid jobId, DateTime now)
        {
            // A job with no position reads as 0 and gets the same message as position 1.
            QueuePositions(systemService, now).TryGetValue(jobId, out var position);
            bool isRunning = AnythingRunning(systemService, now);
            if (position <= 1)
            {
                return isRunning
                    ? "It starts as soon as the job that is running now finishes."
                    : "It starts when the background service next checks for work.";
            }

            // Example: position 4 means three jobs are ahead of this one in the engine's order.
            int ahead = position - 1; //everything that outranks this one
            return "It runs after " + ahead + (ahead == 1 ? " other job that was" : " other jobs that were") + " also asked to " +
                   "run next" + (isRunning ? ", and after the job that is running now." : ".");
        }

        //Whether a job is running now and has been updated within the last hour

        public static bool AnythingRunning(IOrganizationService systemService, DateTime now)
        {
            // Only existence matters, so one row with no columns is asked for.
            try
            {
                var running = new QueryExpression("cow_backgroundoperation")
                {
                    TopCount = 1,
                    NoLock = true,
                    ColumnSet = new ColumnSet(false)
                };
                running.Criteria.AddCondition("statuscode", ConditionOperator.Equal, StatusInProgress);
                // A running job not modified within the last 60 minutes does not count as running.
                running.Criteria.AddCondition("modifiedon", ConditionOperator.GreaterThan, now.AddMinutes(-StalledAfterMinutes));

                return systemService.RetrieveMultiple(running).Entities.Count > 0;
            }
            catch (System.Exception)
            {
                return false; //claiming nothing is running is the claim that is safe to be wrong
            }
        }

        /// <summary>
        /// Shared by Cancel, Retry and Start; a jobId that is missing or is not a GUID throws, and
        /// the wrapper returns that as Error.
        /// </summary>
        private static Guid Id(BackgroundJobActionRequest request)
        {
            if (!Guid.TryParse(request.JobId, out var jobId))
            {
                throw new InvalidPluginExecutionException("jobId is required.");
            }

            return jobId;
        }

        /// <summary>Cuts a name to the column's length.</summary>
        private static string Truncate(string s, int max) => s == null || s.Length <= max ? s : s.Substring(0, max);
    }
}
