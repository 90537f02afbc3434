using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Drives cow_backgroundoperation jobs of type Initial data-quality calculation (181470003)
    /// and Score recalculation (181470004) in-process. Each run works on the rule referenced by
    /// cow_DataQualityRuleId within a wall-clock budget, writing progress to both the job row and
    /// the rule row (cow_BulkUpdateProgress / cow_BulkUpdateStatus). If records remain, the phase
    /// state is kept in cow_SavedState and the continue token ("in-crm-dq:&lt;iteration&gt;") is
    /// advanced; a hard iteration ceiling applies.
    ///
    /// Type 181470003 (Initial calculation): fill the data-quality rule results (PerformUpdate)
    /// until a pass updates 0, using the job's cow_parameters
    /// (DataQualityRuleRecalcRequest.Recalculate) to choose fill-empty vs recalculate-all.
    /// Type 181470004 (Score recalculation): clear existing scores (ClearDataQualityScore) until
    /// nothing matches, then switch to Phase="recalc" and recalculate the score across all records
    /// (PerformScoreUpdate). A count-based stall guard finishes the job if the remaining-record
    /// metric stops improving for three consecutive runs.
    ///
    /// When the score recalculation completes, the matching cow_dataqualityscoreconfig row (by
    /// entity schema name) gets cow_lastcalculatedon stamped.
    /// </summary>
    public class BulkDataQualityJobDriver : IPlugin
    {
        /// <summary>
        /// Full token form is this prefix followed by the iteration number, e.g. "in-crm-dq:0" for
        /// the first run and "in-crm-dq:7" after seven saved runs.
        /// </summary>
        public const string ContinueTokenPrefix = "in-crm-dq:";
        public const string ContinueTokenField = "cow_continuetoken";

        private const int TypeInitialCalculation = 181470003;
        private const int TypeScoreRecalculation = 181470004;
        private const int StatusInProgress = 181470001;
        private const int StatusDone = 181470002;
        private const int StatusError = 181470003;

        private const int MaxIterations = 1000000;
        private const int Take = 100;

        // Keeps each run well within the 2-minute sandbox limit.
        private static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(60);

        private const string PhaseFill = "fill";
        private const string PhaseClear = "clear";
        private const string PhaseRecalc = "recalc";

        [DataContract]
        private class DqState
        {
            [DataMember] public string Phase { get; set; }
            [DataMember] public int Cleared { get; set; }
            [DataMember] public int Updated { get; set; }
            // Total records to process in the current phase. The calculation loop bails out early
            // once a phase has processed roughly its whole record set five times over (see Exceeded) —
            // a guard against an update that doesn't actually change anything (the record stays a
            // candidate for the same phase forever). Not the completion signal; that's
            // still the "no records left" check.
            [DataMember] public int PhaseTotal { get; set; }
            // Last value of the remaining-record metric, used by the stall guard.
            [DataMember] public int LastRemaining { get; set; }
            [DataMember] public int NoProgress { get; set; }
            // Fill phase: fill-only vs recalculate-all flag, and the after-id cursor used while
            // recalculating.
            [DataMember] public bool Recalculate { get; set; }
            [DataMember] public Guid? AfterId { get; set; }
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            var ctx = new PluginContext(serviceProvider);
            // Each guard below returns silently, leaving the job row untouched.
            if (!ctx.ExecutionContext.InputParameters.Contains("Target")) return;
            var target = ctx.ExecutionContext.InputParameters["Target"] as Entity;
            if (target == null) return;

            var job = LoadJob(ctx, target.Id);
            if (job == null) return;
            // A missing cow_type reads as 0 and never matches either handled type.
            int type = job.cow_Type?.Value ?? 0;
            if (type != TypeInitialCalculation && type != TypeScoreRecalculation) return;
            if (job.statuscode == null || job.statuscode.Value != (int)cow_backgroundoperation_statuscode.InProgress) return;
            string token = job.GetAttributeValue<string>(ContinueTokenField) ?? string.Empty;
            // Only a row carrying this prefix has been started by BulkDataQualityJobKickoff. A row
            // with an empty or foreign token is not run here.
            if (!token.StartsWith(ContinueTokenPrefix)) return;

            // An unparseable suffix restarts the count at 0 rather than failing the run.
            int iteration = ParseIteration(token);
            // Safety ceiling: ends the job as Finish even if records remain.
            if (iteration >= MaxIterations)
            {
                Finish(ctx, job.Id, "Data quality job stopped: reached the safety iteration limit.");
                return;
            }
            if (job.cow_DataQualityRuleId == null)
            {
                Finish(ctx, job.Id, "Data quality job finished: no rule configured.");
                return;
            }
            var ruleId = job.cow_DataQualityRuleId.Id;

            // Rule configuration, built from the cow_DataQualityRule row itself.
            DataQualityRuleConfig config;
            // A configuration load failure is handled the same as a missing configuration.
            try { config = DataQualityRuleConfigurationHelper.Get(ctx.OrganizationServiceAsSystem, ruleId); }
            catch { config = null; }
            if (config == null || string.IsNullOrWhiteSpace(config.Entity) || string.IsNullOrWhiteSpace(config.PrimaryIdAttribute))
            {
                SetRuleProgress(ctx, ruleId, "Data quality rule configuration is missing or invalid.", StatusError);
                Finish(ctx, job.Id, "Data quality job finished: rule configuration is missing or invalid.");
                return;
            }

            // Initial / restored per-type state.
            DqState state = string.IsNullOrWhiteSpace(job.cow_SavedState) ? null : SafeDeserialize(job.cow_SavedState);
            if (state == null)
            {
                // LastRemaining starts at int.MaxValue so the first measured metric always counts
                // as progress for the stall guard.
                state = new DqState { Cleared = 0, Updated = 0, NoProgress = 0, LastRemaining = int.MaxValue };
                if (type == TypeScoreRecalculation)
                {
                    state.Phase = PhaseClear;
                    // Count only records that actually have a score.
                    state.PhaseTotal = Count(ctx, config, new BulkDataQualityRuleFill.GetTotalCountRequest
                    {
                        Entity = config.Entity, IdField = config.PrimaryIdAttribute, CountNonEmptyScore = true,
                    });
                }
                else
                {
                    state.Phase = PhaseFill;
                    // Empty or unparseable cow_parameters falls back to fill-empty mode.
                    state.Recalculate = WantsRecalculation(job.GetAttributeValue<string>("cow_parameters"));
                    state.PhaseTotal = Count(ctx, config, new BulkDataQualityRuleFill.GetTotalCountRequest
                    {
                        Entity = config.Entity, IdField = config.PrimaryIdAttribute,
                        RuleResultField = config.RuleResultField, CountAll = state.Recalculate,
                    });
                }
            }

            var fill = new BulkDataQualityRuleFill();
            var stopwatch = Stopwatch.StartNew();
            bool completed = false;
            bool exhausted = false;
            string errorMessage = null;
            int done = 0;
            // The budget is checked only before each page, so a page started just before 60 s can
            // still run past it.
            while (stopwatch.Elapsed < TimeBudget)
            {
                try
                {
                    if (state.Phase == PhaseClear)
                    {
                        int cleared = fill.ClearDataQualityScore(ctx.OrganizationServiceAsSystem, new BulkDataQualityRuleFill.ClearDataQualityScoreRequest
                        {
                            Entity = config.Entity, PrimaryIdAttribute = config.PrimaryIdAttribute, Take = Take,
                        });
                        // A clear pass that touches nothing ends the clear phase. The recalc phase
                        // gets a fresh total over all records.
                        if (cleared == 0)
                        {
                            // All scores cleared — switch to recalculation.
                            state.Phase = PhaseRecalc;
                            state.PhaseTotal = Count(ctx, config, new BulkDataQualityRuleFill.GetTotalCountRequest
                            {
                                Entity = config.Entity, IdField = config.PrimaryIdAttribute, CountAll = true,
                            });
                            // Reset so the recalc metric, which runs on a different scale, is not
                            // compared with the last clear-phase count.
                            state.LastRemaining = int.MaxValue;
                            state.NoProgress = 0;
                            // Goes back through the time check, so recalc work starts in this same
                            // run if budget is left.
                            continue; // resume recalc-phase work within this window
                        }
                        state.Cleared += cleared;
                        done += cleared;
                        // Example: PhaseTotal 200 gives a bound of 200 * 5 + 1000 = 2000. The
                        // phase stops once more than 2000 records have been cleared.
                        if (Exceeded(state.Cleared, state.PhaseTotal)) { exhausted = true; break; }
                        continue;
                    }

                    if (state.Phase == PhaseRecalc)
                    {
                        int updated = fill.PerformScoreUpdate(ctx.OrganizationServiceAsSystem, new BulkDataQualityRuleFill.UpdateDataQualityScoreRequest
                        {
                            Entity = config.Entity, PrimaryIdAttribute = config.PrimaryIdAttribute, Take = Take,
                        });
                        // A recalc page that updates nothing is the only completion signal for
                        // score recalculation.
                        if (updated == 0)
                        {
                            completed = true;
                            break;
                        }
                        state.Updated += updated;
                        done += updated;
                        if (Exceeded(state.Updated, state.PhaseTotal)) { exhausted = true; break; }
                        continue;
                    }

                    // PhaseFill: fill (or recalculate) the rule results one page at a time.
                    var response = fill.PerformUpdate(ctx.OrganizationServiceAsSystem, new BulkDataQualityRuleFill.UpdateDataQualityRuleResultRequest
                        {
                            RuleConfig = config, Take = Take,
                            Recalculate = state.Recalculate, AfterId = state.AfterId,
                        }, new Dictionary<string, EntityReference>());
                    int pageUpdated = response.UpdatedCount;
                    if (state.Recalculate)
                    {
                        // Cursor by id: recalculated records keep matching the query,
                        // so without it the same page would be returned again.
                        if (response.LastId.HasValue) state.AfterId = response.LastId;
                    }
                    if (pageUpdated == 0) { completed = true; break; } // nothing left to fill
                    state.Updated += pageUpdated;
                    done += pageUpdated;
                    if (Exceeded(state.Updated, state.PhaseTotal)) { exhausted = true; break; }
                }
                catch (Exception ex)
                {
                    // An exception ends this run's loop only. Saved state still advances below, so
                    // the failing page is retried on the next run, and the message reaches the job
                    // log if the stall guard ends the job.
                    errorMessage = ex.Message;
                    break;
                }
            }

            // Counts are totals across all runs of the job, not just this run.
            string progress = $"Cleared {state.Cleared}, updated {state.Updated}.";

            if (completed)
            {
                SetRuleProgress(ctx, ruleId, "Done", StatusDone);
                // Only a fully completed score recalculation updates the "last calculated" timestamp.
                if (type == TypeScoreRecalculation) StampCalculated(ctx, config.Entity);
                Finish(ctx, job.Id, "Data quality job finished (in-CRM). " + progress);
                return;
            }
            if (exhausted)
            {
                // An exhausted phase still marks the rule Done, not Error. The counts are kept as
                // its progress text.
                SetRuleProgress(ctx, ruleId, progress, StatusDone);
                Finish(ctx, job.Id, "Data quality job stopped: no progress (records could not be processed"
                    + (errorMessage != null ? ": " + errorMessage : "") + "). " + progress);
                return;
            }

            // -1 means the metric could not be measured, and such a run counts as no progress.
            int remaining = RemainingMetric(ctx, config, state);
            // Example: metrics 500, 500, 500, 500 over four runs raise NoProgress to 1, 2, then 3,
            // and the job finishes on the fourth run.
            if (remaining >= 0 && remaining < state.LastRemaining)
            {
                state.LastRemaining = remaining;
                state.NoProgress = 0;
            }
            else
            {
                // A rise is stored too, so a later drop below the new value counts as progress
                // again.
                if (remaining >= 0) state.LastRemaining = remaining;
                state.NoProgress++;
            }
            if (state.NoProgress >= 3)
            {
                SetRuleProgress(ctx, ruleId, progress, StatusDone);
                Finish(ctx, job.Id, "Data quality job stopped: no further progress"
                    + (errorMessage != null ? " (last error: " + errorMessage + ")" : "") + ". " + progress);
                return;
            }

            SetRuleProgress(ctx, ruleId, progress, StatusInProgress);
            // State and the next iteration are written in one update, so the next run resumes
            // exactly from this point.
            ContinueWithState(ctx, job.Id, iteration + 1, state);
        }

        private static bool Exceeded(int done, int phaseTotal)
        {
            // phaseTotal == int.MaxValue means the count query was unavailable — no reliable bound;
            // only the time budget and iteration cap apply.
            if (phaseTotal <= 0 || phaseTotal == int.MaxValue) return false;
            // Past this bound we assume an update isn't taking (e.g. it doesn't actually move the record
            // off the candidate set) and stop rather than loop forever.
            return done > (long)phaseTotal * 5 + 1000;
        }

        /// <summary>
        /// Returns true only when cow_parameters parses and sets Recalculate. Any parse failure
        /// means fill-only.
        /// </summary>
        private static bool WantsRecalculation(string parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters)) return false;
            try
            {
                var recalc = JsonConvert.DeserializeObject<DataQualityRuleRecalcRequest>(parameters);
                return recalc != null && recalc.Recalculate;
            }
            catch (Exception) { return false; }
        }

        private int Count(PluginContext ctx, DataQualityRuleConfig config, BulkDataQualityRuleFill.GetTotalCountRequest request)
        {
            // int.MaxValue is the "unknown" sentinel that Exceeded and RemainingMetric check for.
            try { return new BulkDataQualityRuleFill().GetTotalCount(ctx.OrganizationServiceAsSystem, request).Count; }
            catch { return int.MaxValue; }
        }

        /// <summary>
        /// Returns a count that should fall as work proceeds, or -1 when unknown. The stall guard
        /// compares consecutive values.
        /// </summary>
        private int RemainingMetric(PluginContext ctx, DataQualityRuleConfig config, DqState state)
        {
            if (state.Phase == PhaseFill)
            {
                if (state.Recalculate)
                {
                    // Every record gets recalculated: estimate from the number processed so far.
                    if (state.PhaseTotal != int.MaxValue) return Math.Max(0, state.PhaseTotal - state.Updated);
                    return -1;
                }
                // Fill-only mode measures directly: how many records still lack a rule result.
                var total = Count(ctx, config, new BulkDataQualityRuleFill.GetTotalCountRequest
                {
                    Entity = config.Entity, IdField = config.PrimaryIdAttribute,
                    RuleResultField = config.RuleResultField,
                });
                return total == int.MaxValue ? -1 : total;
            }

            var remaining = Count(ctx, config, new BulkDataQualityRuleFill.GetTotalCountRequest
            {
                Entity = config.Entity, IdField = config.PrimaryIdAttribute, CountNonEmptyScore = true,
            });
            if (remaining == int.MaxValue) return -1;
            // Clear phase: the number of records that still carry a score.
            if (state.Phase == PhaseClear) return remaining;

            // Recalc phase: records still without a score.
            if (state.PhaseTotal == int.MaxValue) return -1;
            // Example: PhaseTotal 1000 with 300 scored records gives 700 still to score. A
            // negative difference is clamped to 0.
            int stillToScore = state.PhaseTotal - remaining;
            return stillToScore < 0 ? 0 : stillToScore;
        }

        private cow_backgroundoperation LoadJob(PluginContext ctx, Guid id)
        {
            try
            {
                // Any retrieve failure returns null, and the driver then exits without touching
                // the job.
                return ctx.OrganizationServiceAsSystem.Retrieve(cow_backgroundoperation.EntityLogicalName, id,
                    new ColumnSet("cow_type", "statuscode", ContinueTokenField, "cow_savedstate", "cow_dataqualityruleid", "cow_parameters"))
                    .ToEntity<cow_backgroundoperation>();
            }
            catch { return null; }
        }

        private void SetRuleProgress(PluginContext ctx, Guid ruleId, string progress, int status)
        {
            var update = new cow_DataQualityRule
            {
                cow_DataQualityRuleId = ruleId,
                cow_BulkUpdateProgress = progress,
                cow_BulkUpdateStatus = new OptionSetValue(status),
            };
            var request = new UpdateRequest { Target = update };
            // Failures are swallowed so that updating the rule status never blocks finishing or
            // continuing the job.
            try { Common.ExecuteQuiet(ctx.OrganizationServiceAsSystem, request); } catch { }
        }

        /// <summary>Records the completion time on the cow_dataqualityscoreconfig row matching the rule's entity.</summary>
        private void StampCalculated(PluginContext ctx, string entity)
        {
            try
            {
                // Only the first row matching the entity is stamped. With no matching row, nothing
                // is written.
                var q = new QueryExpression("cow_dataqualityscoreconfig")
                {
                    TopCount = 1, NoLock = true,
                    ColumnSet = new ColumnSet("cow_dataqualityscoreconfigid"),
                };
                q.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, entity);
                var rows = ctx.OrganizationServiceAsSystem.RetrieveMultiple(q).Entities;
                if (rows.Count == 0) return;
                var update = new Entity("cow_dataqualityscoreconfig", rows[0].Id)
                {
                    ["cow_lastcalculatedon"] = DateTime.UtcNow,
                };
                var request = new UpdateRequest { Target = update };
                Common.MakeQuiet(request);
                ctx.OrganizationServiceAsSystem.Execute(request);
            }
            catch { /* best-effort */ }
        }

        private static int ParseIteration(string token)
        {
            return int.TryParse(token.Substring(ContinueTokenPrefix.Length), out int n) ? n : 0;
        }

        private static DqState SafeDeserialize(string json)
        {
            try { return JsonConvert.DeserializeObject<DqState>(json); } catch { return null; }
        }

        /// <summary>
        /// Saves the per-type state in cow_SavedState, logs progress and advances the continue token
        /// so the next run resumes the job.
        /// </summary>
        private void ContinueWithState(PluginContext ctx, Guid id, int nextIteration, DqState state)
        {
            string phaseLabel = state.Phase == PhaseClear ? "clearing scores"
                : (state.Phase == PhaseRecalc ? "recalculating scores" : "calculating");
            var update = new cow_backgroundoperation
            {
                Id = id,
                cow_SavedState = JsonConvert.SerializeObject(state),
                cow_Log = $"Data quality ({phaseLabel}): cleared {state.Cleared}, updated {state.Updated} record(s) so far... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)",
            };
            // The token travels in the same update as the saved state, so the iteration and state
            // never diverge.
            update[ContinueTokenField] = ContinueTokenPrefix + nextIteration;
            ctx.OrganizationServiceAsSystem.Update(update);
        }

        private void Finish(PluginContext ctx, Guid id, string message)
        {
            string existing = "";
            try
            {
                // If the old log cannot be read, only the new message is kept.
                var current = ctx.OrganizationServiceAsSystem.Retrieve("cow_backgroundoperation", id, new ColumnSet("cow_log"));
                existing = current.GetAttributeValue<string>("cow_log") ?? "";
            }
            catch { }

            ctx.OrganizationServiceAsSystem.Update(new cow_backgroundoperation
            {
                Id = id,
                cow_Log = message + "\r\n" + existing,
            });
            // Every path through this driver ends as Finish, including configuration and stall
            // stops. Only the rule row shows Error.
            ctx.OrganizationServiceAsSystem.Execute(new SetStateRequest
            {
                EntityMoniker = new EntityReference("cow_backgroundoperation", id),
                State = new OptionSetValue((int)cow_backgroundoperationState.Inactive),
                Status = new OptionSetValue((int)cow_backgroundoperation_statuscode.SucceededSuccessfullyCompleted),
            });
        }
    }
}
