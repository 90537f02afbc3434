/*
 * Deletes the note whose id arrives as the operation's request text, after checking that the text
 * parses as a GUID.
 */
namespace DuplicateDetection.Plugins.Operations
{
    using System;
    using global::DuplicateDetection.Data;
    using Microsoft.Xrm.Sdk;

    public class CleanBulkOperationOperation : BaseOperation
    {
        public void CleanupBulkOperation(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Guid noteId;
            // Null or malformed request text fails TryParse and is rejected before any delete is
            // attempted.
            if (!Guid.TryParse(operation.cow_Request, out noteId))
            {
                throw new InvalidPluginExecutionException("Invalid parameters (note id): " + operation.cow_Request);
            }

            // The delete uses OrganizationService, not the OrganizationServiceAsSystem used
            // elsewhere.
            pluginContext.OrganizationService.Delete(Annotation.EntityLogicalName, noteId);
        }
    }
}
