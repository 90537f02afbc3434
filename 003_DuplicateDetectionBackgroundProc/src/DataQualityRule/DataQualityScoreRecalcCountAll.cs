/*
 * Counts every record of the entity as the step between clearing scores and recalculating them,
 * then chains the first DataQualityScoreRecalcExecute step with that count. The count comes from
 * the server-side action or, when that returns null, from an in-process query. It is held in a
 * field until AfterProcessing uses it.
 */
using System;
using static DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    public class DataQualityScoreRecalcCountAll : BaseOperation<DataQualityScoreRecalcCountAll.ArgsContainer>
    {
        public class ArgsContainer
        {
            public Guid RuleId { get; set; }
            public string Entity { get; set; }
            public string PrimaryIdAttribute { get; set; }
        }

        /// <summary>
        /// Written by InternalProcessing and read by AfterProcessing as the recalculation's
        /// starting total.
        /// </summary>
        private int totalCount;

        protected override void BeforeProcessing()
        {
        }

        protected override void InternalProcessing()
        {
            try
            {
                // Only the entity, the id field and CountAll are set; unlike the rule
                // calculation's count, no result field is given.
                var request = new GetTotalCountRequest
                {
                    Entity = Args.Entity,
                    IdField = Args.PrimaryIdAttribute,
                    CountAll = true
                };

                this.totalCount = DataQualityServerSide.TryGetTotalCount(this.OrgService, request)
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
                UpdateDataQualityRuleProgress(Args.RuleId, $"Recalculated 0 / {this.totalCount} scores", false, false);
                AddLogAndsWorkingOn($"Recalculated 0 / {this.totalCount} scores", "Recalculating scores.");

                // Recalculation starts at UpdatedCount 0, with this count as its total.
                this.Next = new DataQualityScoreRecalcExecute
                {
                    Args = new DataQualityScoreRecalcExecute.ArgsContainer
                    {
                        RuleId = Args.RuleId,
                        Entity = Args.Entity,
                        PrimaryIdAttribute = Args.PrimaryIdAttribute,
                        TotalCount = this.totalCount,
                        UpdatedCount = 0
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
