/*
 * Entry step of score recalculation: counts the records that have a score, reports 0 / count, and
 * chains DataQualityScoreRecalcClear. That step clears scores batch by batch before the counting
 * and recalculating steps follow. The count comes from the server-side action, or from an
 * in-process query when the action returns null. It is kept in a field between InternalProcessing
 * and AfterProcessing.
 */
using System;
using static DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    public class DataQualityScoreRecalcInitialize : BaseOperation<DataQualityScoreRecalcInitialize.ArgsContainer>
    {
        public class ArgsContainer
        {
            public Guid RuleId { get; set; }
            public string Entity { get; set; }
            public string PrimaryIdAttribute { get; set; }
        }

        /// <summary>
        /// Only the starting total for the clear phase; the clear steps raise it if more records
        /// are cleared.
        /// </summary>
        private int countToClear;

        protected override void BeforeProcessing()
        {            
            try
            {
                UpdateDataQualityRuleProgress(Args.RuleId, "Getting record count", false, false);
                AddLogAndsWorkingOn("Starting score recalculation...", "Getting record count.");
            }
            catch (Exception ex)
            {
                UpdateDataQualityRuleProgress(Args.RuleId, ex.Message, false, true);
                throw;
            }
        }

        protected override void InternalProcessing()
        {
            try
            {
                // This count sets CountNonEmptyScore rather than CountAll; the full record count
                // is taken later by DataQualityScoreRecalcCountAll.
                var request = new GetTotalCountRequest
                {
                    Entity = this.Args.Entity,
                    IdField = Args.PrimaryIdAttribute,
                    CountNonEmptyScore = true
                };

                this.countToClear = DataQualityServerSide.TryGetTotalCount(this.OrgService, request)
                    ?? new DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill().GetTotalCount(this.OrgService, request).Count;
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
                UpdateDataQualityRuleProgress(Args.RuleId, $"Cleared 0 / {this.countToClear} scores", false, false);
                AddLogAndsWorkingOn($"Cleared 0 / {this.countToClear} scores", "Clearing scores.");

                // The clear phase starts at ClearedCount 0, with this count as its total.
                this.Next = new DataQualityScoreRecalcClear
                {
                    Args = new DataQualityScoreRecalcClear.ArgsContainer
                    {
                        RuleId = Args.RuleId,
                        Entity = Args.Entity,
                        PrimaryIdAttribute = Args.PrimaryIdAttribute,
                        TotalToClear = this.countToClear,
                        ClearedCount = 0
                    }
                }.GetParameters(this);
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
