using System;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    /// <summary>
    /// Second step of the data quality entity calculation queue: evaluates one batch of records
    /// and requeues itself until all records are done.
    /// </summary>
    public class DataQualityEntityCalcExecute : BaseOperation<DataQualityEntityCalcExecute.ArgsContainer>
    {
        private int processedThisRun;
        private Guid? lastId;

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
            /// Primary id attribute of the entity.
            /// </summary>
            public string PrimaryIdAttribute { get; set; }

            /// <summary>
            /// Whether only records missing results / a calculation should be processed.
            /// </summary>
            public bool OnlyMissing { get; set; }

            /// <summary>
            /// Id of the data quality score config record to update with the progress.
            /// </summary>
            public Guid? ScoreConfigId { get; set; }

            /// <summary>
            /// Total number of records to calculate.
            /// </summary>
            public int TotalCount { get; set; }

            /// <summary>
            /// Number of records already calculated in the previous runs.
            /// </summary>
            public int ProcessedCount { get; set; }

            /// <summary>
            /// Id of the last record processed, used to continue paging by id.
            /// </summary>
            public Guid? LastId { get; set; }
        }

        protected override void BeforeProcessing()
        {
        }

        protected override void InternalProcessing()
        {
            try
            {
                // AfterId continues after the last id of the previous batch; null starts from the
                // beginning.
                var request = new BulkDataQualityRuleFill.EntityCalculationRequest
                {
                    Entity = this.Args.Entity,
                    PrimaryIdAttribute = this.Args.PrimaryIdAttribute,
                    Take = DataQualityServerSide.EffectiveBatchSize,
                    OnlyMissing = this.Args.OnlyMissing,
                    AfterId = this.Args.LastId
                };

                // null means the server side calculation is unavailable; calculate in memory instead.
                BulkDataQualityRuleFill.EntityCalculationResponse response = null;
                // A null reply, or JSON that deserializes to null, falls back to the in-memory
                // calculation below.
                var serverJson = DataQualityServerSide.TryExec(this.OrgService, "data_quality_entity_bulk_calculate", JsonConvert.SerializeObject(request));
                if (serverJson != null)
                {
                    response = JsonConvert.DeserializeObject<BulkDataQualityRuleFill.EntityCalculationResponse>(serverJson);
                }
                if (response == null)
                {
                    // The in-memory calculation writes in ExecuteMultiple batches and starts with an
                    // empty reference dictionary.
                    response = new BulkDataQualityRuleFill().PerformEntityCalculation(this.OrgService, request, new System.Collections.Generic.Dictionary<string, EntityReference>(), useBatch: true);
                }
                // A null response counts as zero processed and no last id, which ends the run in
                // AfterProcessing.
                this.processedThisRun = response?.ProcessedCount ?? 0;
                this.lastId = response?.LastId;
            }
            catch (Exception ex)
            {
                // The error is written to the config record before rethrowing, so the card shows
                // the failure.
                DataQualityScoreConfigProgress.Update(this.OrgService, this.Args.ScoreConfigId, ex.Message, markAsDone: false, markAsError: true);
                throw;
            }
        }

        protected override void AfterProcessing()
        {
            try
            {
                // Running total across all requeued runs; for example, 400 earlier plus 100 in
                // this batch gives 500.
                var processed = this.Args.ProcessedCount + this.processedThisRun;

                // Stop when no more records are found (regardless of the total count) to avoid endless requeues.
                if (this.processedThisRun != 0 && this.lastId.HasValue)
                {
                    // The total is raised to the processed count when more records turn up than
                    // were first counted, so progress never reads like 520 / 500.
                    var total = this.Args.TotalCount < processed ? processed : this.Args.TotalCount;
                    DataQualityScoreConfigProgress.Update(this.OrgService, this.Args.ScoreConfigId, $"Calculated {processed} / {total} records", markAsDone: false, markAsError: false);
                    this.AddLogAndsWorkingOn($"Calculated {processed} of {total} records.", "Calculating.");

                    // The next batch carries forward the raised total, the running count and the
                    // last id as its paging cursor.
                    this.Next = new DataQualityEntityCalcExecute
                    {
                        Args = new DataQualityEntityCalcExecute.ArgsContainer
                        {
                            Entity = this.Args.Entity,
                            PrimaryIdAttribute = this.Args.PrimaryIdAttribute,
                            OnlyMissing = this.Args.OnlyMissing,
                            ScoreConfigId = this.Args.ScoreConfigId,
                            TotalCount = total,
                            ProcessedCount = processed,
                            LastId = this.lastId
                        }
                    }.GetParameters(this);
                }
                else
                {
                    // An empty batch or a missing last id ends the run as done, even when
                    // processed is below the total.
                    DataQualityScoreConfigProgress.Update(this.OrgService, this.Args.ScoreConfigId, $"Done - {processed} records calculated", markAsDone: true, markAsError: false);
                    this.AddLogAndsWorkingOn($"Data quality calculation finished. {processed} records calculated.", "");
                    this.Deactivate(false);
                    // No more records: no further step is queued.
                    this.Next = null;
                }
            }
            catch (Exception ex)
            {
                DataQualityScoreConfigProgress.Update(this.OrgService, this.Args.ScoreConfigId, ex.Message, markAsDone: false, markAsError: true);
                this.AddLogAndsWorkingOn("ERROR", "");
                this.Deactivate(true);
                throw;
            }
        }
    }
}
