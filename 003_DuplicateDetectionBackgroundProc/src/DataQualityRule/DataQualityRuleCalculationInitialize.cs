/*
 * Starts a data-quality rule calculation by counting the records to process, then chains the first
 * DataQualityRuleCalculationExecute step with that count. BeforeProcessing reports that counting
 * has begun. InternalProcessing gets the count through the server-side action, or through an
 * in-process query when the action returns null. AfterProcessing publishes a 0 / total progress
 * line and builds the first batch's args.
 */
using System;
using static DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    public class DataQualityRuleCalculationInitialize : BaseOperation<DataQualityRuleCalculationInitialize.ArgsContainer>
    {
        public class ArgsContainer
        {
            public DuplicateDetection.Data.Models.Configuration.DataQualityRuleConfig Config { get; set; }
            public bool Recalculate { get; set; }
        }

        /// <summary>
        /// Written by InternalProcessing and read by AfterProcessing as the first batch's
        /// TotalCount.
        /// </summary>
        private int retrievedCount;

        protected override void BeforeProcessing()
        {            
            try
            {
                // The progress update happens outside the try of InternalProcessing, so a failure
                // here also reports the error message and rethrows.
                UpdateDataQualityRuleProgress(Args.Config.RuleId, "Getting record count", false, false);
                AddLogAndsWorkingOn("Starting up...", "Getting record count.");
            }
            catch (Exception ex)
            {
                UpdateDataQualityRuleProgress(Args.Config.RuleId, ex.Message, false, true);
                throw;
            }
        }

        protected override void InternalProcessing()
        {
            try
            {
                // CountAll follows Recalculate, so only a recalculation sets it; the result field
                // is sent in both modes.
                var request = new GetTotalCountRequest
                {
                    Entity = this.Args.Config.Entity,
                    IdField = Args.Config.PrimaryIdAttribute,
                    RuleResultField = this.Args.Config.RuleResultField,
                    CountAll = Args.Recalculate
                };

                // One round trip via the server-side action; null falls back to the in-process query.
                this.retrievedCount = DataQualityServerSide.TryGetTotalCount(this.OrgService, request)
                    ?? new DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill().GetTotalCount(this.OrgService, request).Count;
            }
            catch (Exception ex)
            {
                UpdateDataQualityRuleProgress(Args.Config.RuleId, ex.Message, false, true);
                throw;
            }
        }

        protected override void AfterProcessing()
        {
            try
            {
                UpdateDataQualityRuleProgress(Args.Config.RuleId, $"Updated 0 / {this.retrievedCount}", false, false);
                AddLogAndsWorkingOn($"Updated 0 / {this.retrievedCount}", null);

                // The first batch starts at UpdatedCount 0 and leaves AfterId unset, so the cursor
                // begins empty.
                this.Next = new DataQualityRuleCalculationExecute
                {
                    Args = new DataQualityRuleCalculationExecute.ArgsContainer
                    {
                        Config = Args.Config,
                        TotalCount = this.retrievedCount,
                        UpdatedCount = 0,
                        Recalculate = Args.Recalculate
                    }
                }.GetParameters(this);
            }
            catch (Exception ex)
            {
                // On failure the rule gets the error message, the log shows ERROR and the
                // operation is deactivated before rethrowing.
                UpdateDataQualityRuleProgress(Args.Config.RuleId, ex.Message, false, true);
                AddLogAndsWorkingOn("ERROR", "");
                Deactivate(true);
                throw;
            }
        }
    }
}
