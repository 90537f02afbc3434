/*
 * Recalculates data-quality scores in batches sized by EffectiveBatchSize. Each step chains a
 * fresh instance of itself until a batch reports zero updates, at which point the rule is marked
 * done. A batch runs through the server-side action or, when that returns null, through the
 * in-process PerformScoreUpdate. The running count and total travel in the args. The batch count
 * passes from InternalProcessing to AfterProcessing through a field.
 */
using System;
using static DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    public class DataQualityScoreRecalcExecute : BaseOperation<DataQualityScoreRecalcExecute.ArgsContainer>
    {
        public class ArgsContainer
        {
            public Guid RuleId { get; set; }
            public string Entity { get; set; }
            public string PrimaryIdAttribute { get; set; }
            public int TotalCount { get; set; }
            public int UpdatedCount { get; set; }
        }

        /// <summary>
        /// Zero here ends the chain in AfterProcessing.
        /// </summary>
        private int updatedThisRun;

        protected override void BeforeProcessing()
        {
        }

        protected override void InternalProcessing()
        {
            try
            {
                // No cursor is sent, so every step sends the same request and the chain ends only
                // when a batch reports zero updates.
                var request = new UpdateDataQualityScoreRequest
                {
                    Entity = Args.Entity,
                    PrimaryIdAttribute = Args.PrimaryIdAttribute,
                    Take = DataQualityServerSide.EffectiveBatchSize
                };

                // A null from the action path falls through the ?? to the local score update.
                this.updatedThisRun = DataQualityServerSide.TryGetUpdatedCount(this.OrgService, "data_quality_rule_bulk_calculate_score",
                        DuplicateDetection.Plugins.Helpers.JsonConvert.SerializeObject(request))
                    ?? new DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill().PerformScoreUpdate(this.OrgService, request, true);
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
                var totalUpdatedSoFar = Args.UpdatedCount + this.updatedThisRun;

                if (this.updatedThisRun != 0)
                {
                    // Unlike the rule calculation, the raised total is already used in this step's
                    // own text. For example, TotalCount 200 with 230 recalculated so far shows 230
                    // / 230.
                    int nextTotalCount = Args.TotalCount;
                    if (nextTotalCount < totalUpdatedSoFar)
                        nextTotalCount = totalUpdatedSoFar;

                    UpdateDataQualityRuleProgress(Args.RuleId, $"Recalculated {totalUpdatedSoFar} / {nextTotalCount} scores", false, false);
                    AddLogAndsWorkingOn($"Recalculated {totalUpdatedSoFar} / {nextTotalCount} scores", "Recalculating scores.");

                    this.Next = new DataQualityScoreRecalcExecute
                    {
                        Args = new DataQualityScoreRecalcExecute.ArgsContainer
                        {
                            RuleId = Args.RuleId,
                            Entity = Args.Entity,
                            PrimaryIdAttribute = Args.PrimaryIdAttribute,
                            TotalCount = nextTotalCount,
                            UpdatedCount = totalUpdatedSoFar
                        }
                    }.GetParameters(this);
                }
                else
                {
                    // A batch with zero updates marks the rule done, deactivates the operation and
                    // sets no next step.
                    UpdateDataQualityRuleProgress(Args.RuleId, "Done", true, false);
                    this.AddLogAndsWorkingOn("Done", "");
                    this.Deactivate(false);
                    this.Next = null;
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
