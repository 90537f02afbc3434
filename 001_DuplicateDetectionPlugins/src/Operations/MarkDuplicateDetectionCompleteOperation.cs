/*
 * Parses a request naming a bulk detection run, closes that run as stopped or completed, and then
 * refreshes its statistics. The request is trimmed and read either as a JSON object with
 * bulkOperationId and an optional scanned count, or as a bare GUID; an unreadable id throws before
 * anything is written. The status change runs outside the try block, so its failure reaches the
 * caller, while failures in the statistics calls are swallowed. The response is set to "OK" only
 * when parsing and the status change succeed.
 */
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Runtime.Serialization;
using DuplicateDetection.Data;

namespace DuplicateDetection.Plugins.Operations
{
    public class MarkDuplicateDetectionCompleteOperation : BaseOperation
    {
        /// <summary>
        /// Marks the bulk operation as Stopped (instead of Completed) and
        /// refreshes its statistics.
        /// Request accepts both a bare GUID and a JSON payload of the
        /// form { "bulkOperationId": "&lt;guid&gt;", "scanned": &lt;int&gt; }.
        /// </summary>
        public void MarkBulkDetectionStopped(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Guid bulkOperationId;
            int? scanned;
            // Parsing comes first so that a bad request throws before the run's status is touched.
            Parse(operation.cow_Request, out bulkOperationId, out scanned);
            // Kept outside the try block: if setting the stopped status fails, the exception
            // propagates and no "OK" response is written.
            DetectionRunCompletion.Stopped(pluginContext.OrganizationServiceAsSystem, bulkOperationId);
            // Persist the runner's own scan total before recomputing duplicated
            // counts from the rows.
            try
            {
                // Scanned is null for a bare GUID request or when the JSON omits scanned, so the
                // stored scan total is left as it was.
                if (scanned.HasValue)
                {
                    DetectionRunCompletion.StoreScannedCount(pluginContext.OrganizationServiceAsSystem, bulkOperationId, scanned.Value);
                }
                DetectionRunCompletion.StoreCountsFromRows(pluginContext.OrganizationServiceAsSystem, bulkOperationId);
            }
            catch (Exception)
            {
                // Stats refresh is best-effort.
            }
            operation.cow_Response = "OK";
        }

        /// <summary>
        /// A null request becomes "" and then fails the bare-GUID branch, so it throws. Leading
        /// whitespace is trimmed before the "{" check. For example,
        /// {"bulkOperationId":"&lt;guid&gt;","scanned":120} yields that GUID and scanned = 120,
        /// while a bare GUID string yields scanned = null.
        /// </summary>
        private static void Parse(string request, out Guid bulkOperationId, out int? scanned)
        {
            scanned = null;
            request = (request ?? "").Trim();
            if (request.StartsWith("{"))
            {
                var payload = JsonConvert.DeserializeObject<CompleteRequest>(request);
                // A JSON object without a bulkOperationId key leaves the property null, so
                // TryParse fails and the request is rejected just like a malformed id.
                if (payload == null || !Guid.TryParse(payload.BulkOperationId, out bulkOperationId))
                {
                    throw new InvalidPluginExecutionException("Invalid parameters (bulk operation id): " + request);
                }
                scanned = payload.Scanned;
            }
            else
            {
                if (!Guid.TryParse(request, out bulkOperationId))
                {
                    throw new InvalidPluginExecutionException("Invalid parameters (bulk operation id): " + request);
                }
            }
        }

        /// <summary>
        /// The DataMember names map the lower-case JSON keys onto these properties; Scanned is
        /// nullable so that an absent key can be told apart from zero.
        /// </summary>
        [DataContract]
        public class CompleteRequest
        {
            [DataMember(Name = "bulkOperationId")]
            public string BulkOperationId { get; set; }
            [DataMember(Name = "scanned")]
            public int? Scanned { get; set; }
        }

        /// <summary>
        /// Uses the same parsing rules as Parse, written inline, but closes the run with Complete
        /// instead of Stopped.
        /// </summary>
        public void MarkBulkDetectionCompleted(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Guid bulkOperationId;
            int? scanned;
            scanned = null;
            string text = (operation.cow_Request ?? "").Trim();
            if (text.StartsWith("{"))
            {
                CompleteRequest completeRequest = JsonConvert.DeserializeObject<CompleteRequest>(text);
                if (completeRequest == null || !Guid.TryParse(completeRequest.BulkOperationId, out bulkOperationId))
                {
                    throw new InvalidPluginExecutionException("Invalid parameters (bulk operation id): " + text);
                }
                scanned = completeRequest.Scanned;
            }
            else
            {
                if (!Guid.TryParse(text, out bulkOperationId))
                {
                    throw new InvalidPluginExecutionException("Invalid parameters (bulk operation id): " + text);
                }
            }
            DetectionRunCompletion.Complete(pluginContext.OrganizationServiceAsSystem, bulkOperationId);
            // Persist the runner's own scan total before recomputing duplicated
            // counts from the rows.
            try
            {
                if (scanned.HasValue)
                {
                    DetectionRunCompletion.StoreScannedCount(pluginContext.OrganizationServiceAsSystem, bulkOperationId, scanned.Value);
                }
                DetectionRunCompletion.StoreCountsFromRows(pluginContext.OrganizationServiceAsSystem, bulkOperationId);
            }
            catch (Exception)
            {
                // Stats refresh is best-effort.
            }
            operation.cow_Response = "OK";
        }
    }
}
