/*
 * Handles a note-creation operation record. The operation's JSON request is read for a document
 * body, which is saved as a new annotation through the caller's organization service. The new
 * note's id is then written back to the operation as a JSON response.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using System;

namespace DuplicateDetection.Plugins.Operations
{
    public class CreateNoteOperation
    {
        public void CreateNote(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            CreateNoteRequest createNoteRequest = JsonConvert.DeserializeObject<CreateNoteRequest>(operation.cow_Request);

            // The id comes from the private overload, which returns the id the service assigns
            // when it creates the annotation.
            Guid noteId = this.CreateNote(pluginContext.OrganizationService, createNoteRequest.DocumentBody);

            CreateNoteResponse response = new CreateNoteResponse() { NoteId = noteId };
            // The response is stored on the operation record itself; nothing is returned to the
            // caller.
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        private Guid CreateNote(Microsoft.Xrm.Sdk.IOrganizationService orgService, string documentBody)
        {
            Annotation note = new Annotation()
            {
                DocumentBody = documentBody
            };
            return orgService.Create(note);
        }
    }
}
