/*
 * Opens a data quality calculation run for one entity and queues DataQualityEntityCalcExecute to
 * do the work. BeforeProcessing loads the active rules, takes the primary id attribute from the
 * first one, finds the entity's score config and reports that counting has begun.
 * InternalProcessing counts the records to calculate. AfterProcessing publishes 0 of that total
 * and queues the execute step with no last id. The three fields carry values between these phases,
 * and failures in counting or queueing mark the score config as errored before being rethrown.
 */
using System;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    /// <summary>
    /// First step of the data quality entity calculation queue: resolve the score config, get the total record
    /// count, and queue the execute step that processes the records.
    /// </summary>
    public class DataQualityEntityCalcInitialize : BaseOperation<DataQualityEntityCalcInitialize.ArgsContainer>
    {
        /// <summary>
        /// Filled in BeforeProcessing and InternalProcessing and read by the later phases, so they
        /// hold nothing useful before those have run.
        /// </summary>
        private string primaryIdAttribute;
        private Guid? scoreConfigId;
        private int totalCount;

        /// <summary>
        /// Arguments of the entity calculation operation.
        /// </summary>
        public class ArgsContainer
        {
            /// <summary>
            /// Logical name of the entity to calculate the data quality rules for.
            /// </summary>
            public string Entity { get; set; }

            /// <summary>
            /// Whether only records missing results / a calculation should be processed.
            /// </summary>
            public bool OnlyMissing { get; set; }
        }

        protected override void BeforeProcessing()
        {
            var rules = DataQualityRuleConfigurationHelper.Get(this.OrgService, this.Args.Entity);
            // Without rules there is no primary id attribute to page by, so the run stops with an
            // error before anything is counted.
            if (rules.Length == 0)
            {
                throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException($"No active data quality rules exist for entity '{this.Args.Entity}'.");
            }

            this.primaryIdAttribute = rules[0].PrimaryIdAttribute;
            // Null when no config exists or the lookup fails; every Update call then returns at
            // once, and the run continues without progress reporting.
            this.scoreConfigId = DataQualityScoreConfigProgress.FindConfigId(this.OrgService, this.Args.Entity);
            DataQualityScoreConfigProgress.Update(this.OrgService, this.scoreConfigId, "Getting record count", markAsDone: false, markAsError: false);

            this.AddLogAndsWorkingOn("Starting data quality calculation...", "Getting record count.");
        }

        protected override void InternalProcessing()
        {
            try
            {
                // OnlyMissing decides which count is taken: false counts all records, while true
                // counts only those with missing results.
                var countRequest = new BulkDataQualityRuleFill.GetTotalCountRequest
                {
                    Entity = this.Args.Entity,
                    IdField = this.primaryIdAttribute,
                    CountAll = !this.Args.OnlyMissing,
                    CountMissingResults = this.Args.OnlyMissing,
                    ActiveOnlyPerScoreConfig = true
                };

                // The server side count is tried first, and a null answer falls back to counting
                // in memory with BulkDataQualityRuleFill.
                this.totalCount = DataQualityServerSide.TryGetTotalCount(this.OrgService, countRequest)
                                  ?? new BulkDataQualityRuleFill().GetTotalCount(this.OrgService, countRequest).Count;
            }
            catch (Exception ex)
            {
                DataQualityScoreConfigProgress.Update(this.OrgService, this.scoreConfigId, ex.Message, markAsDone: false, markAsError: true);
                throw;
            }
        }

        protected override void AfterProcessing()
        {
            try
            {
                DataQualityScoreConfigProgress.Update(this.OrgService, this.scoreConfigId, $"Calculated 0 / {this.totalCount} records", markAsDone: false, markAsError: false);
                this.AddLogAndsWorkingOn($"{this.totalCount} records to calculate.", "Calculating.");

                // ProcessedCount 0 and LastId null make the execute step begin at the first record
                // by id.
                this.Next = new DataQualityEntityCalcExecute
                {
                    Args = new DataQualityEntityCalcExecute.ArgsContainer
                    {
                        Entity = this.Args.Entity,
                        PrimaryIdAttribute = this.primaryIdAttribute,
                        OnlyMissing = this.Args.OnlyMissing,
                        ScoreConfigId = this.scoreConfigId,
                        TotalCount = this.totalCount,
                        ProcessedCount = 0,
                        LastId = null
                    }
                }.GetParameters(this);
            }
            catch (Exception ex)
            {
                DataQualityScoreConfigProgress.Update(this.OrgService, this.scoreConfigId, ex.Message, markAsDone: false, markAsError: true);
                this.AddLogAndsWorkingOn("ERROR", "");
                // Only this failure path deactivates the operation as errored; a counting failure
                // is rethrown without deactivating it.
                this.Deactivate(true);
                throw;
            }
        }
    }
}
