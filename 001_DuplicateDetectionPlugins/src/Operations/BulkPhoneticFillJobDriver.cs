/*
 * Advances a phonetic fill job by one pass each time it runs. It reads the job and its phonetic
 * match field configuration, restores the running totals serialized in the job's saved state, and
 * pages through the target records with BulkPhoneticFill until the time budget runs out or a page
 * scans nothing. The GUID cursor kept in that state lets the next pass resume where this one
 * stopped. Afterwards it either stamps the next token, finishes as done, or finishes after
 * repeated passes in which the remaining count did not shrink. Progress text and status go to the
 * match field record, while the job record holds the token, state and log.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Drives an in-CRM "Fill In Phonetic Fields" background operation in time-boxed passes.
    /// Acts only on jobs of that type that are In Progress and carry a continue token
    /// ("in-crm-phonetic:N"). Each pass fills phonetic values for up to ~60 s, keeps its running
    /// totals in cow_savedstate, reports progress on the phonetic match field, and then either
    /// stamps the next continue token or finishes the job. After two passes without progress the
    /// job finishes with a summary of what could not be filled.
    /// </summary>
    public class BulkPhoneticFillJobDriver : IPlugin
    {
        /// <summary>
        /// The kickoff plugin stamps this prefix plus "0", and a job whose token lacks the prefix
        /// is ignored here.
        /// </summary>
        public const string ContinueTokenPrefix = "in-crm-phonetic:";
        public const string ContinueTokenField = "cow_continuetoken";

        /// <summary>
        /// Caps the number of passes: a token whose number has reached this value finishes the job
        /// instead of running another pass.
        /// </summary>
        private const int MaxIterations = 1000000;
        /// <summary>
        /// Page size passed to each PerformUpdate call, so a pass of 60 s may run many pages of up
        /// to 100 records.
        /// </summary>
        private const int Take = 100;
        /// <summary>
        /// Checked only before a page starts, so a page that begins just under 60 s can end the
        /// pass somewhat later.
        /// </summary>
        private static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Option values written to the match field's bulk update status; in progress, done and
        /// error are the three states this driver reports.
        /// </summary>
        private const int StatusInProgress = 181470001;
        private const int StatusDone = 181470002;
        private const int StatusError = 181470003;

        /// <summary>
        /// Running totals serialized as JSON into cow_SavedState at the end of each continuing pass
        /// and read back at the start of the next.
        /// </summary>
        [DataContract]
        private class FillState
        {
            [DataMember] public int Total { get; set; }       // pre-scan of empty records
            [DataMember] public int Updated { get; set; }     // cumulative across passes
            /// <summary>
            /// Remaining count from the last pass whose count query succeeded; starts at
            /// int.MaxValue when the first count fails, so any later valid count counts as
            /// progress.
            /// </summary>
            [DataMember] public int LastRemaining { get; set; }
            /// <summary>
            /// Consecutive passes whose remaining count did not fall below LastRemaining; reset to
            /// 0 on progress.
            /// </summary>
            [DataMember] public int NoProgress { get; set; }
            /// <summary>
            /// Id of the last record scanned; null on the first page so paging starts from the
            /// beginning.
            /// </summary>
            [DataMember] public Guid? AfterId { get; set; }   // GUID keyset cursor
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            PluginContext context = new PluginContext(serviceProvider);

            Entity target;
            if (!context.ExecutionContext.InputParameters.Contains("Target"))
                return;
            target = context.ExecutionContext.InputParameters["Target"] as Entity;
            if (target == null)
                return;

            cow_backgroundoperation job = LoadJob(context, target.Id);
            if (job == null)
                return;

            // Only bulk phonetic fill jobs.
            if (job.cow_Type == null || job.cow_Type.Value != BackgroundJobOperations.TypeFillPhonetic)
                return;

            // Only jobs that are In Progress and carry our continue token.
            if (job.statuscode == null || job.statuscode.Value != (int)cow_backgroundoperation_statuscode.InProgress) return;
            // A missing token becomes an empty string, so the prefix check below rejects it
            // instead of throwing.
            string token = job.GetAttributeValue<string>(ContinueTokenField) ?? string.Empty;
            if (!token.StartsWith(ContinueTokenPrefix))
                return;

            // For example "in-crm-phonetic:7" gives 7, and a non-numeric suffix gives 0.
            int iteration = ParseIteration(token);
            if (iteration >= MaxIterations)
            {
                Finish(context, job.Id, "Phonetic fill stopped: reached the safety iteration limit.");
                return;
            }

            // Finishing here also ends the job's wait, so a job without a match field does not
            // keep being driven.
            if (job.cow_DDPhoneticMatchId == null)
            {
                Finish(context, job.Id, "Phonetic fill finished: no phonetic match field configured.");
                return;
            }

            Guid matchFieldId = job.cow_DDPhoneticMatchId.Id;
            cow_PhoneticMatchField cfg;
            try
            {
                cfg = context.OrganizationServiceAsSystem.Retrieve(cow_PhoneticMatchField.EntityLogicalName, matchFieldId,
                    new ColumnSet("cow_entityschemaname", "cow_fieldschemaname", "cow_phoneticfieldschemaname",
                        "cow_alternatefieldschemaname", "cow_primaryidattribute", "cow_language",
                        "cow_keytype", "cow_keyregion", "cow_keyoptions", "cow_refillall")).ToEntity<cow_PhoneticMatchField>();
            }
            catch
            {
                // A failed retrieve ends the job through Finish, which still sets the succeeded
                // status; the reason is only in the log message.
                Finish(context, job.Id, "Phonetic fill finished: phonetic match field not found.");
                return;
            }

            // All five values are needed to build the fill request below; key type, region,
            // options and refill-all may be empty.
            if (string.IsNullOrWhiteSpace(cfg.cow_EntitySchemaName) || string.IsNullOrWhiteSpace(cfg.cow_FieldSchemaName)
                || string.IsNullOrWhiteSpace(cfg.cow_PhoneticFieldSchemaName) || string.IsNullOrWhiteSpace(cfg.cow_PrimaryIdAttribute)
                || cfg.cow_Language == null)
            {
                SetMatchFieldProgress(context, matchFieldId, "Phonetic match field is missing configuration.", StatusError);
                Finish(context, job.Id, "Phonetic fill finished: phonetic match field is missing configuration.");
                return;
            }

            // Carry accumulating state in the job's SavedState across passes.
            FillState state = string.IsNullOrWhiteSpace(job.cow_SavedState) ? null : SafeDeserialize(job.cow_SavedState);
            // Missing or unreadable saved state means this is treated as the first pass and the
            // pre-scan count is taken.
            if (state == null)
            {
                int total = GetTotalCount(context, cfg);
                // A failed count returns -1, which becomes Total 0 and LastRemaining int.MaxValue.
                state = new FillState { Total = Math.Max(total, 0), Updated = 0, LastRemaining = total >= 0 ? total : int.MaxValue, NoProgress = 0 };
            }

            BulkPhoneticFill fill = new BulkPhoneticFill();
            BulkPhoneticFill.UpdatePhoneticFieldRequest req = new BulkPhoneticFill.UpdatePhoneticFieldRequest
            {
                Entity = cfg.cow_EntitySchemaName,
                Field = cfg.cow_FieldSchemaName,
                PhoneticField = cfg.cow_PhoneticFieldSchemaName,
                AlternateField = cfg.cow_AlternateFieldSchemaName,
                IdField = cfg.cow_PrimaryIdAttribute,
                MetaphoneLanguage = cfg.cow_Language.Value,
                KeyType = cfg.cow_KeyType.GetValueOrDefault(),
                Region = cfg.cow_KeyRegion,
                Options = cfg.cow_KeyOptions,
                RefillAll = cfg.cow_RefillAll.GetValueOrDefault(),
                Take = Take,
            };

            Stopwatch sw = Stopwatch.StartNew();
            bool backlogEmpty = false;
            string lastError = null;

            // Each iteration is one page; the loop ends when the budget is spent, a page throws,
            // or a page scans nothing.
            while (sw.Elapsed < TimeBudget)
            {
                // Pages of both modes advance a GUID cursor.
                req.AfterId = state.AfterId;

                BulkPhoneticFill.UpdatePhoneticFieldResponse pass;
                try
                {
                    pass = fill.PerformUpdate(context.OrganizationServiceAsSystem, req);
                }
                catch (Exception ex)
                {
                    // The error ends this pass but not the job; it is kept only for the summary
                    // text if the job later stops for lack of progress.
                    lastError = ex.Message;
                    break;
                }

                // Both modes end only when a page scans nothing; pages that scan records but
                // change none still move the cursor forward. In fill-empty mode the records
                // that cannot get a value stay empty, and the remaining count catches them.
                if (pass == null || pass.Scanned == 0)
                {
                    backlogEmpty = true;
                    break;
                }
                // Moving the cursor past the last scanned id keeps the next page from re-reading
                // the same records, even when none of them changed.
                state.AfterId = pass.LastId;
                state.Updated += pass.UpdatedCount;
            }

            // In refill-all mode the job only ends when a page scans nothing or the iteration cap
            // is reached, since no remaining count is checked here.
            if (req.RefillAll && !backlogEmpty)
            {
                // Refill-all does not shrink a remaining count, so continue with the cumulative
                // count instead of checking what is left.
                SetMatchFieldProgress(context, matchFieldId, $"Updated {state.Updated} / {Math.Max(state.Total, state.Updated)}", StatusInProgress);
                ContinueWithState(context, job.Id, iteration + 1, state);
                return;
            }

            // Counted after the loop, so it reflects this pass's updates; -1 means the count
            // failed.
            int remaining = GetTotalCount(context, cfg);
            // An empty backlog finishes the job even when some records remain empty, because every
            // record has already been scanned.
            if (backlogEmpty || remaining == 0)
            {
                SetMatchFieldProgress(context, matchFieldId, $"Updated {state.Updated} / {Math.Max(state.Total, state.Updated)}", StatusDone, clearOutstanding: true);
                Finish(context, job.Id, $"Phonetic fill finished (in-CRM). Updated {state.Updated} record(s).");
                return;
            }

            // Progress is judged against the last successful count, for example 40 remaining after
            // 50 gives a new LastRemaining of 40 and resets NoProgress.
            if (remaining >= 0 && remaining < state.LastRemaining)
            {
                state.LastRemaining = remaining;
                state.NoProgress = 0;
                SetMatchFieldProgress(context, matchFieldId, $"Updated {state.Updated} / {Math.Max(state.Total, state.Updated)}", StatusInProgress);
                ContinueWithState(context, job.Id, iteration + 1, state);
                return;
            }

            // A failed count (-1) also counts as a pass without progress but leaves LastRemaining
            // unchanged.
            state.NoProgress++;
            if (remaining >= 0)
                state.LastRemaining = remaining;

            // Two passes in a row with the same count end the job, for example 50 then 50 again.
            if (state.NoProgress >= 2)
            {
                // With 50 left and no error the tail reads " 50 record(s) could not be filled (no
                // phonetic value)."; with a failed count it shows only the last error, if any.
                string tail = remaining > 0 ? $" {remaining} record(s) could not be filled (no phonetic value{(lastError != null ? " / repeated error: " + lastError : "")})."
                              : (lastError != null ? " Last error: " + lastError + "." : "");
                // Done without clearing the flags, so the request to update existing data stays
                // set on the match field.
                SetMatchFieldProgress(context, matchFieldId, $"Updated {state.Updated} / {Math.Max(state.Total, state.Updated)}", StatusDone, clearOutstanding: false);
                Finish(context, job.Id, $"Phonetic fill finished (in-CRM). Updated {state.Updated} record(s).{tail}");
            }
            else
            {
                SetMatchFieldProgress(context, matchFieldId, $"Updated {state.Updated} / {Math.Max(state.Total, state.Updated)}", StatusInProgress);
                ContinueWithState(context, job.Id, iteration + 1, state);
            }
        }

        /// <summary>
        /// Asks BulkPhoneticFill for the number of records still to fill, or all records in
        /// refill-all mode; any failure returns -1 instead of throwing.
        /// </summary>
        private int GetTotalCount(PluginContext ctx, cow_PhoneticMatchField cfg)
        {
            try
            {
                BulkPhoneticFill.GetTotalCountRequest req = new BulkPhoneticFill.GetTotalCountRequest
                {
                    Entity = cfg.cow_EntitySchemaName,
                    Field = cfg.cow_FieldSchemaName,
                    PhoneticField = cfg.cow_PhoneticFieldSchemaName,
                    AlternateField = cfg.cow_AlternateFieldSchemaName,
                    IdField = cfg.cow_PrimaryIdAttribute,
                    RefillAll = cfg.cow_RefillAll.GetValueOrDefault(),
                };
                // The request omits language and key settings; only the field names, id field and
                // refill-all flag are passed to the count.
                return new BulkPhoneticFill().GetTotalCount(ctx.OrganizationServiceAsSystem, req).Count;
            }
            catch { return -1; }
        }

        private cow_backgroundoperation LoadJob(PluginContext ctx, Guid id)
        {
            try
            {
                return ctx.OrganizationServiceAsSystem.Retrieve(cow_backgroundoperation.EntityLogicalName, id,
                    new ColumnSet("cow_type", "statuscode", ContinueTokenField, "cow_savedstate", "cow_ddphoneticmatchid")).ToEntity<cow_backgroundoperation>();
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the progress text and status to the match field; used on every outcome so users
        /// see where the job stands.
        /// </summary>
        private void SetMatchFieldProgress(PluginContext ctx, Guid matchFieldId, string progress, int status, bool clearOutstanding = false)
        {
            cow_PhoneticMatchField u = new cow_PhoneticMatchField { cow_PhoneticMatchFieldId = matchFieldId, cow_BulkUpdateProgress = progress, cow_BulkUpdateStatus = new OptionSetValue(status) };
            // Cleared only when the job ends with every record handled, so a finish without
            // progress leaves the flags set.
            if (clearOutstanding)
            {
                // Clear the one-shot request flags in the same update that reports the job as Done.
                u.cow_ExistingDataUpdateRequired = false;
                u.cow_RefillAll = false;
            }
            Microsoft.Xrm.Sdk.Messages.UpdateRequest ur = new Microsoft.Xrm.Sdk.Messages.UpdateRequest { Target = u };
            Helpers.Common.MakeQuiet(ur);
            // A failed progress write is swallowed so it cannot stop the job's own update or state
            // change.
            try { ctx.OrganizationServiceAsSystem.Execute(ur); } catch { /* best-effort progress status */ }
        }

        private static int ParseIteration(string token)
        {
            // The substring starts right after the prefix, which the caller has already confirmed
            // is present.
            return int.TryParse(token.Substring(ContinueTokenPrefix.Length), out int it) ? it : 0;
        }

        private static FillState SafeDeserialize(string json)
        {
            // Returning null makes the caller rebuild the state from a fresh count, which restarts
            // the cursor and totals.
            try { return JsonConvert.DeserializeObject<FillState>(json); }
            catch { return null; }
        }

        private void ContinueWithState(PluginContext ctx, Guid id, int nextIteration, FillState state)
        {
            // Stamp the next continue token together with the serialized accumulating state.
            cow_backgroundoperation u = new cow_backgroundoperation
            {
                Id = id,
                cow_SavedState = JsonConvert.SerializeObject(state),
                cow_Log = $"Filling phonetic values: {state.Updated} / {Math.Max(state.Total, state.Updated)} record(s) updated so far... (updated {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)"
            };
            // The token number grows by one each pass, which is what the MaxIterations check
            // reads.
            u[ContinueTokenField] = ContinueTokenPrefix + nextIteration;
            ctx.OrganizationServiceAsSystem.Update(u);
        }

        private void Finish(PluginContext ctx, Guid id, string message)
        {
            // If reading the log fails, the old log is dropped and only the final message is
            // written.
            string prior = "";
            try
            {
                Entity cur = ctx.OrganizationServiceAsSystem.Retrieve(cow_backgroundoperation.EntityLogicalName, id,
                    new ColumnSet("cow_log"));
                prior = cur.GetAttributeValue<string>("cow_log") ?? "";
            }
            catch { /* ignore */ }

            // The new message is prepended, so the final outcome appears first in the log, above
            // the earlier text.
            ctx.OrganizationServiceAsSystem.Update(new cow_backgroundoperation
            {
                Id = id,
                cow_Log = message + "\r\n" + prior
            });

            // Deactivate the job (statecode 1, statuscode 2) through a state change.
            ctx.OrganizationServiceAsSystem.Execute(new SetStateRequest
            {
                EntityMoniker = new EntityReference(cow_backgroundoperation.EntityLogicalName, id),
                State = new OptionSetValue((int)cow_backgroundoperationState.Inactive),
                Status = new OptionSetValue((int)cow_backgroundoperation_statuscode.SucceededSuccessfullyCompleted),
            });
        }
    }
}
