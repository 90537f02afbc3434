/*
 * Processes one batch of data-quality rule results per step, then chains a new instance of itself
 * until a batch updates nothing. InternalProcessing builds an update request from the args and
 * sends it through the server-side action. When that returns null, it runs the same request
 * in-process through BulkDataQualityRuleFill. The batch's updated count and last id are kept in
 * fields for AfterProcessing. AfterProcessing adds the count to the running total, reports
 * progress, and then either builds the next step's args or marks the rule done and deactivates.
 * Running state passes between steps only through ArgsContainer.
 */
using System;
using static DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    public class DataQualityRuleCalculationExecute : BaseOperation<DataQualityRuleCalculationExecute.ArgsContainer>
    {
        /// <summary>
        /// State copied from step to step: TotalCount and UpdatedCount form the progress text, and
        /// AfterId is the cursor, which is carried forward only in recalculate mode.
        /// </summary>
        public class ArgsContainer
        {
            public DuplicateDetection.Data.Models.Configuration.DataQualityRuleConfig Config { get; set; }
            public int TotalCount { get; set; }
            public int UpdatedCount { get; set; }
            public bool Recalculate { get; set; }
            public Guid? AfterId { get; set; }
        }

        /// <summary>
        /// Filled by InternalProcessing and read by AfterProcessing; a value of zero ends the
        /// chain.
        /// </summary>
        private int updatedThisRun;
        private Guid? lastId;

        protected override void BeforeProcessing()
        {
        }

        protected override void InternalProcessing()
        {
            try
            {
                var request = new UpdateDataQualityRuleResultRequest
                {
                    RuleConfig = Args.Config,
                    Take = DataQualityServerSide.EffectiveBatchSize,
                    Recalculate = Args.Recalculate,
                    AfterId = Args.AfterId
                };
                
                // The whole batch in one round trip via the server-side action when available, otherwise in-process.
                var result = DataQualityServerSide.TryGetUpdated(this.OrgService, "data_quality_rule_bulk_calculate",
                    DuplicateDetection.Plugins.Helpers.JsonConvert.SerializeObject(request));
                // Null means the action is disabled, already marked unavailable, or just failed,
                // so the same request runs locally.
                if (result == null)
                {
                    var logs = new System.Collections.Generic.Dictionary<string, Microsoft.Xrm.Sdk.EntityReference>();
                    result = new DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill().PerformUpdate(this.OrgService, request, logs, true);
                }
                // A null result counts as zero updates, which makes AfterProcessing finish the
                // rule.
                this.updatedThisRun = result?.UpdatedCount ?? 0;
                this.lastId = result?.LastId;
            }
            catch (Exception ex)
            {
                // Records the error on the rule's progress before rethrowing; deactivation is left
                // to AfterProcessing's handler or the caller.
                UpdateDataQualityRuleProgress(Args.Config.RuleId, ex.Message, false, true);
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
                    UpdateDataQualityRuleProgress(Args.Config.RuleId, $"Updated {totalUpdatedSoFar} / {Args.TotalCount}", false, false);
                    AddLogAndsWorkingOn($"Updated {totalUpdatedSoFar} / {Args.TotalCount}", $"Updating records.");

                    // Raises the total handed to the next step to at least the running count. For
                    // example, TotalCount 500 with 520 updated so far passes 520 on, while this
                    // step's own text still reads 520 / 500.
                    int nextTotalCount = Args.TotalCount;
                    if(nextTotalCount < totalUpdatedSoFar)
                        nextTotalCount = totalUpdatedSoFar;

                    // In recalculate mode the cursor moves to this batch's last id, keeping the
                    // previous cursor when the batch returned none. Otherwise AfterId is null, so
                    // every batch starts from the beginning of its query.
                    var nextStep = new DataQualityRuleCalculationExecute
                    {
                        Args = new DataQualityRuleCalculationExecute.ArgsContainer
                        {
                            Config = Args.Config,
                            TotalCount = nextTotalCount,
                            UpdatedCount = totalUpdatedSoFar,
                            Recalculate = Args.Recalculate,
                            AfterId = Args.Recalculate ? (lastId ?? Args.AfterId) : (Guid?)null
                        }
                    };

                    // Next holds the parameters of the following step, built from this one; the
                    // else branch sets it to null to stop.
                    this.Next = nextStep.GetParameters(this);
                }
                else
                {
                    // A batch with zero updates ends the run: the rule is reported done, the
                    // operation is deactivated and no next step is set.
                    UpdateDataQualityRuleProgress(Args.Config.RuleId, "Done", true, false);
                    this.AddLogAndsWorkingOn("Done", "");
                    this.Deactivate(false);
                    this.Next = null;
                }
            }
            catch (Exception ex)
            {
                // On failure the rule gets the error message, the log shows ERROR and the
                // operation is deactivated before the exception is rethrown.
                UpdateDataQualityRuleProgress(Args.Config.RuleId, ex.Message, false, true);
                AddLogAndsWorkingOn("ERROR", "");
                Deactivate(true);
                throw;
            }
        }
    }
}
