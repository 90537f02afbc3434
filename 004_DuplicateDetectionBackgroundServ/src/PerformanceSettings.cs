/*
 * Copies tuning values for bulk detection, bulk merge and data-quality processing from
 * configuration into static properties of those operations, then logs the values in effect. Each
 * read passes the property's current value as its fallback, so calling Apply again re-reads
 * configuration on top of whatever is already set. The targets are process-wide statics, so only
 * work that reads them after Apply returns sees the new values.
 */
using DuplicateDetection.BackgroundProcessor.Operations.BulkDetection;
using DuplicateDetection.BackgroundProcessor.Operations.BulkMerge;
using DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule;
using NLog;

namespace DuplicateDetection.BackgroundService
{
    // Sets the background processor's static knobs from the settings; a setting that is not given keeps the built-in value.
    public static class PerformanceSettings
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static void Apply()
        {
            FindDupesForRecordAndRule.BatchSize = AppConfig.GetInt("BulkDetectionBatchSize", FindDupesForRecordAndRule.BatchSize);
            FindDupesForRecordAndRule.DegreeOfParallelism = AppConfig.GetInt("BulkDetectionDegreeOfParallelism", FindDupesForRecordAndRule.DegreeOfParallelism);
            FindDupesForRecordAndRule.UseExecuteMultipleWrites = AppConfig.GetBool("BulkDetectionUseExecuteMultipleWrites", FindDupesForRecordAndRule.UseExecuteMultipleWrites);
            FindDupesForRecordAndRule.ServerSideExecution = AppConfig.GetBool("BulkDetectionServerSideExecution", FindDupesForRecordAndRule.ServerSideExecution);
            BulkMergeMerge.ServerSideExecution = AppConfig.GetBool("BulkMergeServerSideExecution", BulkMergeMerge.ServerSideExecution);
            BulkMergeMerge.MergesPerStep = AppConfig.GetInt("BulkMergeMergesPerStep", BulkMergeMerge.MergesPerStep);
            BulkMergeMerge.DegreeOfParallelism = AppConfig.GetInt("BulkMergeDegreeOfParallelism", BulkMergeMerge.DegreeOfParallelism);
            // The configuration key is DataQualityServerSideExecution even though the property is
            // named Enabled; configuration files must use the key strings, not the property names.
            DataQualityServerSide.Enabled = AppConfig.GetBool("DataQualityServerSideExecution", DataQualityServerSide.Enabled);
            DataQualityServerSide.BatchSize = AppConfig.GetInt("DataQualityBatchSize", DataQualityServerSide.BatchSize);

            // This is logged after all the assignments, so the line reports the effective values
            // whether they came from configuration or from the built-in defaults.
            logger.Info($"Bulk detection: batch size {FindDupesForRecordAndRule.BatchSize}, parallelism {FindDupesForRecordAndRule.DegreeOfParallelism}, " +
                $"server side {FindDupesForRecordAndRule.ServerSideExecution}, ExecuteMultiple writes {FindDupesForRecordAndRule.UseExecuteMultipleWrites}; " +
                $"bulk merge: server side {BulkMergeMerge.ServerSideExecution}, merges per step {BulkMergeMerge.MergesPerStep}, parallelism {BulkMergeMerge.DegreeOfParallelism}; " +
                $"data quality: server side {DataQualityServerSide.Enabled}, batch size {DataQualityServerSide.BatchSize}");
        }
    }
}
