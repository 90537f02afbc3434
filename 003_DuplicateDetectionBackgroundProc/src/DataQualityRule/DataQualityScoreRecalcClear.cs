/*
 * Clears stored data-quality scores on an entity, one batch per step, and hands off to
 * DataQualityScoreRecalcCountAll once a batch clears nothing. Each step sends a clear request
 * sized by EffectiveBatchSize through the server-side action. When the action returns null, it
 * falls back to the in-process ClearDataQualityScore. AfterProcessing adds the batch's count to
 * the running total carried in the args and reports progress. It then chains either another clear
 * step or the counting step that begins recalculation.
 */
using System;
using static DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    public class DataQualityScoreRecalcClear : BaseOperation<DataQualityScoreRecalcClear.ArgsContainer>
    {
        public class ArgsContainer
        {
            public Guid RuleId { get; set; }
            public string Entity { get; set; }
            public string PrimaryIdAttribute { get; set; }
            public int TotalToClear { get; set; }
            public int ClearedCount { get; set; }
        }

        /// <summary>
        /// Records cleared by this step's batch; zero switches the chain to the counting step.
        /// </summary>
        private int clearedThisRun;

        protected override void BeforeProcessing()
        {
        }

        protected override void InternalProcessing()
        {
            try
            {
                // No cursor is sent, so every clear step issues the same request, and the phase
                // ends only when a batch reports zero cleared.
                var request = new ClearDataQualityScoreRequest
                {
                    Entity = Args.Entity,
                    PrimaryIdAttribute = Args.PrimaryIdAttribute,
                    Take = DataQualityServerSide.EffectiveBatchSize
                };

                // TryGetUpdatedCount gives null when the action is disabled, marked unavailable or
                // failing, and the ?? then runs the clear locally.
                this.clearedThisRun = DataQualityServerSide.TryGetUpdatedCount(this.OrgService, "data_quality_rule_clear_score",
                        DuplicateDetection.Plugins.Helpers.JsonConvert.SerializeObject(request))
                    ?? new DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill().ClearDataQualityScore(this.OrgService, request, true);
            }
            catch (Exception ex)
            {
                UpdateDataQualityRuleProgress(Args.RuleId, ex.Message, false, true);
                throw;
            }
        }

        protected override void AfterProcessing()
        {
            try
            {
                var clearedSoFar = Args.ClearedCount + this.clearedThisRun;
                // The total is lifted to at least the cleared count so the text cannot show more
                // cleared than total. For example, TotalToClear 300 with 320 cleared so far
                // reports 320 / 320.
                var total = Args.TotalToClear < clearedSoFar ? clearedSoFar : Args.TotalToClear;

                if (this.clearedThisRun != 0)
                {
                    UpdateDataQualityRuleProgress(Args.RuleId, $"Cleared {clearedSoFar} / {total} scores", false, false);
                    AddLogAndsWorkingOn($"Cleared {clearedSoFar} / {total} scores", "Clearing scores.");

                    // The next clear step carries the lifted total and the running count.
                    this.Next = new DataQualityScoreRecalcClear
                    {
                        Args = new DataQualityScoreRecalcClear.ArgsContainer
                        {
                            RuleId = Args.RuleId,
                            Entity = Args.Entity,
                            PrimaryIdAttribute = Args.PrimaryIdAttribute,
                            TotalToClear = total,
                            ClearedCount = clearedSoFar
                        }
                    }.GetParameters(this);
                }
                else
                {
                    // A batch that clears nothing ends the clear phase. The rule is not marked
                    // done here; the chain moves on to a full record count instead.
                    UpdateDataQualityRuleProgress(Args.RuleId, "Getting record count for recalculation", false, false);
                    AddLogAndsWorkingOn("Scores cleared. Getting total count.", "Getting record count.");

                    this.Next = new DataQualityScoreRecalcCountAll
                    {
                        Args = new DataQualityScoreRecalcCountAll.ArgsContainer
                        {
                            RuleId = Args.RuleId,
                            Entity = Args.Entity,
                            PrimaryIdAttribute = Args.PrimaryIdAttribute
                        }
                    }.GetParameters(this);
                }
            }
            catch (Exception ex)
            {
                // On failure the rule gets the error message, the log shows ERROR and the
                // operation is deactivated before rethrowing.
                UpdateDataQualityRuleProgress(Args.RuleId, ex.Message, false, true);
                AddLogAndsWorkingOn("ERROR", "");
                Deactivate(true);
                throw;
            }
        }
    }
}
