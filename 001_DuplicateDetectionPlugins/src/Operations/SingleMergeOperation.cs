/*
 * Runs one record merge described by a JSON request stored on an operation record, then writes a
 * JSON result back to that record. Merge builds a CommonMergeLogic from the request and runs it,
 * turning any exception into a message instead of letting it escape. It then updates each bulk
 * duplicate, bulk result or bulk operation record the request names. Last, it either throws or
 * stores a MergeResponse in cow_Response.
 */
using System.ServiceModel;
using System.Text;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Operations
{
    public class SingleMergeOperation
        : BaseOperation
    {
        public void Merge(PluginContext pluginContext, cow_duplicatedetectionoperation operation, ITracingService tracingService)
        {
            // Set by either catch block, and then used for the bulk-record updates, the throw
            // decision and the response's HasError.
            bool hasErrors = false;
            var sbError = new StringBuilder();

            var request = JsonConvert.DeserializeObject<MergeRequest>(operation.cow_Request);
            // In the merge logic built next, KeepHistory is true unless the request's value is
            // explicitly false, so null counts as true. An Origin of "assistant" in any letter
            // case selects the assistant history flow, and any other value selects the manual
            // flow.
            var logger = new OptionalLogger(tracingService, request.ExtraLogging);

            // First create the merge logic
            var mergeLogic = new CommonMergeLogic(pluginContext.OrganizationService, pluginContext.OrganizationService, pluginContext.TracingService,
                pluginContext.ExecutionContext, request.BypassExecutionSettings, logger, request.Cache)
            {
                HistoryService = pluginContext.OrganizationServiceAsSystem,
                HistoryFlow = string.Equals(request.Origin, "assistant", System.StringComparison.OrdinalIgnoreCase) ? MergeHistoryRecorder.FlowAssistant : MergeHistoryRecorder.FlowManual,
                HistoryBulkOperationId = request.BulkOperationId,
                KeepHistory = !(request.KeepHistory == false)
            };

            // string value that will receive a string if performing a rest-based merge
            string restNote = null;

            try
            {
                mergeLogic.PerformMerge(request.EntitySchemaName, request.TargetId, request.SourceId, request.IncludeRelated, request.Fields,
                    request.InactiveState, request.InactiveStatus, request.IncludeOneToMany, request.IncludeManyToMany, request.ForceFieldOverwrite);

                // RestNote stays null unless the merge logic exposes a left-for-later history id.
                if (mergeLogic.LeftForLaterHistoryId.HasValue)
                {
                    restNote = MergeRestQueue.AfterMerge(pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId, mergeLogic.LeftForLaterHistoryId.Value, mergeLogic.LeftForLaterName, logger);
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Only one catch block runs, so sbError holds at most one message.
                hasErrors = true;
                HandleOrganizationServiceFault(sbError, ex);
            }
            catch (System.Exception ex)
            {
                hasErrors = true;
                HandleGeneralException(sbError, ex);
            }

            // check if this was from a duplicate record that needs updating
            if (request.BulkDuplicateId != null)
            {
                // These updates run after the try block, so linked records are marked even when
                // the merge failed, with hasErrors passed along.
                mergeLogic.MarkBulkDuplicateAsMerged(request.BulkDuplicateId.Value, hasErrors);
            }

            // check if this was from a bulk result that needs updating
            if (request.BulkResultId != null)
            {
                mergeLogic.MarkBulkDuplicateAsMergedFromBulkResult(request.BulkResultId.Value, request.SourceId, hasErrors);
            }

            // check if this was from a bulk operation that needs updating
            if (request.BulkOperationId != null)
            {
                mergeLogic.MarkRecordMergedInBulkOperation(request.BulkOperationId.Value, request.SourceId, hasErrors);
            }

            // With SkipErrors set, a failure is reported through HasError and ErrorDetails instead
            // of aborting. Either way, the bulk records were already updated.
            if (hasErrors && !request.SkipErrors)
            {
                throw new InvalidPluginExecutionException(sbError.ToString());
            }

            // generate the response object
            var response = new MergeResponse
            {
                HasError = hasErrors,
                ErrorDetails = sbError.ToString(),
                Cache = request.Cache,
                RestNote = restNote
            };

            // ErrorDetails is an empty string after a successful merge.
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        #region private routines

        /// <summary>
        /// Both handlers keep only the exception message, not inner exceptions or the stack trace.
        /// </summary>
        private static void HandleGeneralException(StringBuilder sbError, System.Exception ex)
        {
            sbError.Append(ex.Message);
        }

        private static void HandleOrganizationServiceFault(StringBuilder sbError, FaultException<OrganizationServiceFault> ex)
        {
            sbError.Append(ex.Message);
        }

        #endregion
    }
}
