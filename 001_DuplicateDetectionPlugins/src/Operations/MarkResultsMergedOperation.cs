/*
 * Marks one merge result as merged, taking the request text as that result's GUID and passing the
 * work to CommonMergeLogic.
 */
using System;
using DuplicateDetection.Data.Models;
using Microsoft.Xrm.Sdk;
using DuplicateDetection.Data;

namespace DuplicateDetection.Plugins.Operations
{
    public class MarkResultsMergedOperation
    {
        public void MarkResultMerged(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // A null, empty or non-GUID request throws here, before any merge logic is built.
            if (!Guid.TryParse(operation.cow_Request, out var resultId))
            {
                throw new InvalidPluginExecutionException("Invalid parameters (result id): " + operation.cow_Request);
            }
            // The user-context service is passed for both service arguments, and a new
            // MergeDataCache is created on every call.
            var commonMergeLogic = new CommonMergeLogic(pluginContext.OrganizationService, pluginContext.OrganizationService, pluginContext.TracingService, pluginContext.ExecutionContext, null, null, new MergeDataCache());
            commonMergeLogic.MarkBulkResultMerged(resultId, false, null, null);
        }
    }
}
