using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// The background operation (type Merge rest) that works through the deferred part of a merge's
    /// rest - the related records and links the merge did not move inside its time budget. The job's
    /// parameters name the merge's history and carry the tallies so far.
    ///
    /// Each run works for one budget under a claim on the merge's history. The job ends when nothing
    /// is left, when the merge can no longer be worked, when moving fails, or when a whole step moves
    /// nothing; while records are left it stays to run again.
    /// </summary>
    public class MergeRestJobDriver
    {
        /// <summary>Merge rest (OperationType.MergeRest).</summary>
        public const int JobType = 181470008;

        /// <summary>How long one run works the rest.</summary>
        public static readonly TimeSpan InCrmBudget = TimeSpan.FromSeconds(70);

        /// <summary>Works one budget of the rest - JobBudget's contract. True while the job is to run again.</summary>
        public bool RunBudget(PluginContext ctx, global::DuplicateDetection.Data.cow_backgroundoperation job)
        {
            var owner = job.OwnerId?.Id ?? Guid.Empty;
            // Related records are moved as the job's owner only when the job asks for it and a
            // factory exists. The job and the history are always handled through the system
            // service.
            var records = job.cow_RunAsCurrentUser == true && owner != Guid.Empty && ctx.ServiceFactory != null
                ? ctx.ServiceFactory.CreateOrganizationService(owner)
                : ctx.OrganizationServiceAsSystem;
            return RunBudget(records, ctx.OrganizationServiceAsSystem, new OptionalLogger(ctx.TracingService, false), ctx.ExecutionContext, job.Id, InCrmBudget, timeLimit: true);
        }

        public static bool RunBudget(IOrganizationService records, IOrganizationService system, OptionalLogger logger, IExecutionContext context,
            Guid jobId, TimeSpan budget, bool timeLimit)
        {
            // Taken before any reads, so the mover's budget counts from the start of the run.
            var started = DateTime.UtcNow;
            var job = system.Retrieve("cow_backgroundoperation", jobId, new ColumnSet("cow_parameters", "ownerid"));
            var owner = job.GetAttributeValue<EntityReference>("ownerid")?.Id ?? Guid.Empty;
            Request request = null;
            // Parameters that cannot be parsed are treated like parameters that name no merge.
            try { request = JsonConvert.DeserializeObject<Request>(job.GetAttributeValue<string>("cow_parameters") ?? ""); }
            catch (Exception) { }
            if (request == null || request.HistoryId == Guid.Empty) { End(system, jobId, done: false, "Move the rest: the job does not say which merge. Start it from the Merge History page."); return false; }
            // The owner's role is checked on every run, so losing it ends the job at its next run.
            if (!global::DuplicateDetection.Plugins.Helpers.DqaRoles.IsAdminOrBulkOperator(system, owner)) { End(system, jobId, done: false, "Move the rest: the job's owner needs the Data Quality App - Admin or Data Quality App - Bulk Operations role."); return false; }
            Entity header;
            try
            {
                header = system.Retrieve("cow_mergehistory", request.HistoryId, new ColumnSet(MergeHistoryRecorder.RestColumns));
            }
            catch (Exception) { End(system, jobId, done: false, "Move the rest: the merge's history no longer exists (it may have been removed by the history retention)."); return false; }
            var name = header.GetAttributeValue<string>("cow_name");
            // Only a history whose status is 181470001 is worked. Any other status ends the job as
            // done without moving anything.
            if (header.GetAttributeValue<OptionSetValue>("cow_status")?.Value != MergeHistoryRecorder.StatusMerged) { End(system, jobId, done: true, "Move the rest: " + name + " is no longer a finished merge (it was undone, or it failed), so nothing was moved."); return false; }
            var remaining = RemainingWork.FromColumn(header.GetAttributeValue<string>("cow_remaining"));
            // An empty list ends the job as finished, reporting the tallies carried in the
            // parameters.
            if (remaining.IsEmpty) { End(system, jobId, done: true, Summary("Move the rest finished: " + name + ".", request)); return false; }
            // A claim whose lease has passed is ignored, so a run that died can be taken over.
            if (MergeUndo.ClaimOf(header, out _, out var heldUntil) && heldUntil > DateTime.UtcNow)
            {
                if (MergeUndo.IsRestClaim(header)) return true;          // another run is working this one's rest
                End(system, jobId, done: true, "Move the rest: " + name + " is being undone, so nothing was moved.");
                return false;
            }
            // The claim is taken before Resume, so two runs never move the same list at once.
            if (!Claim(system, header, budget, timeLimit)) return true;     // another run took the rest's claim
            var history = MergeHistoryRecorder.Resume(system, logger, header);
            var mover = new CommonMergeLogic(records, records, null, context, null, logger, null)
            {
                RelatedLinksBudget = budget,
                ExecutionStartedUtc = started,
                LinksTimeLimit = timeLimit,
                HistoryService = system
            };
            try { mover.MoveRest(history, remaining); }
            catch (Exception ex)
            {
                // The list goes back whole, so a later run finds the records still to move.
                foreach (var one in remaining.OneToMany) history.Remaining.AddOneToMany(one.Entity, one.Attribute);
                foreach (var many in remaining.ManyToMany) history.Remaining.AddManyToMany(many);
                // Writes the restored list and releases the claim even on failure.
                history.FinishRest(header);
                // The request's tallies are not yet increased at this point, so this step's counts
                // are passed to Summary separately.
                End(system, jobId, done: false, Summary("Move the rest stopped: " + ex.Message + " Start it again from Merge History to go on.", request, history));
                return false;
            }
            history.FinishRest(header);                 // the left-over list, the claim's release, the merge's totals
            // The tallies are added only after FinishRest, so later Summary calls pass no current
            // recorder and nothing is counted twice.
            request.Moved += history.Log.RelatedCount;
            request.Links += history.Log.AssociationCount;
            request.NotMoved += history.Log.NotMoved.Count;
            var parameters = new Entity("cow_backgroundoperation", jobId);
            parameters["cow_parameters"] = JsonConvert.SerializeObject(request);
            // Records that could not be moved count as progress. A step where every record failed
            // therefore goes on to the next run instead of stopping here.
            if (!history.Remaining.IsEmpty && history.Log.RelatedCount + history.Log.AssociationCount + history.Log.NotMoved.Count == 0)
            {
                // A step that moved nothing ends the job rather than trying the same list again.
                system.Update(parameters);
                End(system, jobId, done: false, Summary("Move the rest stopped: a whole step went by without moving anything (still left: " + history.Remaining.Describe() + "). Start it again from Merge History.", request));
                return false;
            }
            if (!history.Remaining.IsEmpty)
            {
                parameters["cow_log"] = Summary("Moving the rest of " + name + ": still going.", request) + " (updated " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC)";
                system.Update(parameters);
                return true;
            }
            // Saves the final tallies before End writes its own log and closes the job.
            system.Update(parameters);
            End(system, jobId, done: true, Summary("Move the rest finished: " + name + ".", request)
                + (request.NotMoved > 0 ? " Some records could not be moved - the merge's history lists them under Not moved." : ""));
            return false;
        }

        /// <summary>
        /// Pass current only while its counts are not yet in the request's tallies.
        /// </summary>
        static string Summary(string lead, Request request, MergeHistoryRecorder current = null)
        {
            var moved = request.Moved + (current?.Log.RelatedCount ?? 0);
            var links = request.Links + (current?.Log.AssociationCount ?? 0);
            return lead + " Moved " + moved + " related record(s) and " + links + " link(s) to the kept record.";
        }

        /// <summary>Claims the rest for this run: a lease for the run's budget (two hours when it has no time limit) plus the claim's margin, past which another run may take the rest over.</summary>
        static bool Claim(IOrganizationService system, Entity header, TimeSpan budget, bool timeLimit)
        {
            // Example: with the time limit on, the lease is now plus 70 s plus LeaseMargin.
            // Without it, the lease is now plus 2 h plus LeaseMargin.
            var lease = DateTime.UtcNow + (timeLimit ? budget : TimeSpan.FromHours(2)) + MergeUndo.LeaseMargin;
            var update = new Entity("cow_mergehistory", header.Id) { RowVersion = header.RowVersion };
            update["cow_undolog"] = MergeUndo.RestClaimText(Guid.NewGuid(), DateTime.UtcNow, lease);
            var request = new Microsoft.Xrm.Sdk.Messages.UpdateRequest { Target = update };
            // When the history has a row version, the update fails if another run changed the row
            // since it was read.
            if (!string.IsNullOrEmpty(header.RowVersion)) request.ConcurrencyBehavior = Microsoft.Xrm.Sdk.ConcurrencyBehavior.IfRowVersionMatches;
            // Any failure counts as a lost claim, and the caller then returns true so the job runs
            // again.
            try { system.Execute(request); return true; }
            catch (Exception) { return false; }   // another run holds the rest's claim
        }

        static void End(IOrganizationService system, Guid jobId, bool done, string message)
        {
            // The log is cut to 100000 characters before it is written.
            system.Update(new global::DuplicateDetection.Data.cow_backgroundoperation { Id = jobId, cow_Log = MergeHistoryRecorder.Truncate(message, 100000) });
            system.Execute(new Microsoft.Crm.Sdk.Messages.SetStateRequest
            {
                EntityMoniker = new EntityReference("cow_backgroundoperation", jobId),
                State = new OptionSetValue((int)global::DuplicateDetection.Data.cow_backgroundoperationState.Inactive),
                Status = new OptionSetValue(done ? (int)global::DuplicateDetection.Data.cow_backgroundoperation_statuscode.SucceededSuccessfullyCompleted : (int)global::DuplicateDetection.Data.cow_backgroundoperation_statuscode.Error)
            });
        }

        /// <summary>The job's parameters: the merge whose rest is worked and the tallies moved so far.</summary>
        [DataContract]
        public class Request
        {
            /// <summary>
            /// Only historyId is always written. Zero tallies are left out and read back as 0, so a
            /// new job's parameters need just the history.
            /// </summary>
            [DataMember(Name = "historyId")]
            public Guid HistoryId { get; set; }

            [DataMember(Name = "moved", EmitDefaultValue = false)]
            public int Moved { get; set; }

            [DataMember(Name = "links", EmitDefaultValue = false)]
            public int Links { get; set; }

            [DataMember(Name = "notMoved", EmitDefaultValue = false)]
            public int NotMoved { get; set; }
        }
    }
}
