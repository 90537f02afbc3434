using System;
using DuplicateDetection.Plugins.Operations;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    // Server-side execution of the data quality bulk work via the cow_ExecDuplicateDetectionOperation action. Options are static so
    // they hold for the whole processor process.
    public static class DataQualityServerSide
    {
        /// <summary>
        /// Enabled and BatchSize apply to the whole process. Changing them affects every
        /// data-quality job from the next call on.
        /// </summary>
        public static bool Enabled = true;
        public static int BatchSize = 100;

        // Set after the action proves missing or failing: stop retrying for the rest of the processor run instead of
        // paying a failed round trip on every batch.
        private static volatile bool unavailable = false;

        /// <summary>
        /// Clamps BatchSize to at least 1: 0 or -5 gives batches of 1.
        /// </summary>
        public static int EffectiveBatchSize
        {
            get { return BatchSize < 1 ? 1 : BatchSize; }
        }

        // Exec via the action, or null when disabled, when the action is unavailable, or on any call failure (which switches to the
        // in-process path for the rest of the run).
        public static string TryExec(Microsoft.Xrm.Sdk.IOrganizationService orgService, string operationName, string requestJson)
        {
            // Once unavailable is set, nothing here clears it, so the in-process path holds for
            // the rest of the process.
            if (!Enabled || unavailable) return null;

            var log = NLog.LogManager.GetCurrentClassLogger();

            try
            {
                var request = new Microsoft.Xrm.Sdk.OrganizationRequest("cow_ExecDuplicateDetectionOperation");
                request["Operation"] = operationName;
                request["Request"] = requestJson;

                Microsoft.Xrm.Sdk.OrganizationResponse response = null;
                // Only an exception that escapes the retry wrapper reaches the catch below.
                new RetryExecutor(log).Execute(() => { response = orgService.Execute(request); });

                var responseJson = (response != null && response.Results.Contains("Response"))
                    ? (string)response["Response"]
                    : null;

                // A missing or empty "Response" also marks the action unavailable, the same as an
                // exception does.
                if (string.IsNullOrEmpty(responseJson))
                {
                    unavailable = true;
                    log.Warn("Server-side operation '" + operationName + "' returned no response - the org's plugin likely predates the data-quality operations. Falling back to in-process processing for this run.");
                    return null;
                }

                return responseJson;
            }
            catch (Exception ex)
            {
                unavailable = true;
                log.Warn(ex, "Server-side operation '" + operationName + "' failed - falling back to in-process processing for this run.");
                return null;
            }
        }

        public static int? TryGetTotalCount(Microsoft.Xrm.Sdk.IOrganizationService orgService,
            DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill.GetTotalCountRequest request)
        {
            var json = TryExec(orgService, "data_quality_rule_get_total_count",
                DuplicateDetection.Plugins.Helpers.JsonConvert.SerializeObject(request));
            // A response that deserializes to null also yields null, and callers then fall back to
            // the in-process count.
            return json == null
                ? (int?)null
                : DuplicateDetection.Plugins.Helpers.JsonConvert.DeserializeObject<
                    DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill.GetTotalCountResponse>(json)?.Count;
        }

        public static int? TryGetUpdatedCount(Microsoft.Xrm.Sdk.IOrganizationService orgService, string operationName, string requestJson)
        {
            var result = TryGetUpdated(orgService, operationName, requestJson);
            // Null is passed through unchanged so callers can use ?? to choose the in-process
            // path.
            return result == null ? (int?)null : result.UpdatedCount;
        }

        // The full batch response (updated count + last id) so the chainer can hand the cursor to the next batch.
        public static DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill.UpdateDataQualityRuleResponse TryGetUpdated(
            Microsoft.Xrm.Sdk.IOrganizationService orgService, string operationName, string requestJson)
        {
            var json = TryExec(orgService, operationName, requestJson);
            if (json == null) return null;

            // A null result makes DataQualityRuleCalculationExecute run the batch in-process.
            return DuplicateDetection.Plugins.Helpers.JsonConvert.DeserializeObject<
                DuplicateDetection.Plugins.Operations.BulkDataQualityRuleFill.UpdateDataQualityRuleResponse>(json);
        }
    }
}
