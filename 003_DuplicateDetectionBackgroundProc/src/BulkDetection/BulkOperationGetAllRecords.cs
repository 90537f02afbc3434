/*
 * Collects every record id of the bulk operation's source entity and queues
 * FindDupesForRecordAndRule to work through them. GetAllRecordsOperation is called repeatedly, and
 * each call answers with note ids. Each note holds either a base64 JSON array of record ids or a
 * checkpoint giving the page number and paging cookie to continue from. The loop keeps calling
 * until an answer contains no checkpoint, deleting each call's notes after reading them. All ids
 * then go onto a stack, which is handed to the next step together with the batch size and zeroed
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DuplicateDetection.BackgroundProcessor.Operations.BulkDetection;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Newtonsoft.Json;
using static DuplicateDetection.BackgroundProcessor.Operations.BulkDetection.FindDupesForRecordAndRule;

namespace DuplicateDetection.BackgroundProcessor.Operations.BulkDetection
{
    public class BulkOperationGetAllRecords : BaseOperation<BulkOperationGetAllRecords.ArgsContainer>
    {
        public class ArgsContainer
        {
            public Guid RuleId { get; set; }
            public string EntitySchemaName { get; set; }
            public Guid BulkOperationId { get; set; }
        }

        // Record ids read page by page; pushed in reverse so the stack pops them in source order.
        private Stack<Guid> recordsToProcess = new Stack<Guid>();

        protected override void InternalProcessing()
        {
            var getAllRecordsRequest = new GetAllRecordsRequest
            {
                EntitySchemaName = this.Args.EntitySchemaName,
                BulkOperationId = this.Args.BulkOperationId
            };

            // Both stay null until a checkpoint note has been read, so the first call starts from
            // the beginning.
            int? pageNumber = null; string pagingCookie = null;
            var fetchedIds = new List<Guid>();
            bool resultComplete = false;

            while (!resultComplete)
            {
                if (pageNumber != null && pagingCookie != null)
                {
                    getAllRecordsRequest.ContinueFromPageNumber = pageNumber; getAllRecordsRequest.ContinueFromPagingCookie = pagingCookie;
                }

                var op = new cow_duplicatedetectionoperation { cow_operation = "get_all_records", cow_Request = JsonConvert.SerializeObject(getAllRecordsRequest) };
                // The context is built by hand, with the processor's own service filling both the
                // user and the system slot, so both run as the same identity.
                var pluginContext = new Plugins.PluginContext() { OrganizationService = this.OrgService, OrganizationServiceAsSystem = this.OrgService };

                new Plugins.Operations.GetAllRecordsOperation().GetAllRecords(pluginContext, op);

                // The note ids written by this call; their annotations are read and then deleted.
                var noteIds = op.cow_Response.Split(new string[] { "###" }, StringSplitOptions.RemoveEmptyEntries).Select(x => Guid.Parse(x)).ToArray();
                // Assume this is the last page; a checkpoint note in this answer sets the flag
                // back to false. Example: for the answer "a###b", where note a holds ids and note
                // b has the subject CONTINUE_FROM_PAGE=3, the loop makes another call from page 3
                // with b's note text as the cookie.
                resultComplete = true;

                var collectedIds = new List<Guid>();
                foreach (var noteId in noteIds)
                {
                    var annotation = this.OrgService.Retrieve(Annotation.EntityLogicalName, noteId, new ColumnSet(true)).ToEntity<Annotation>();
                    // Notes with any other subject are not read, but they are still deleted.
                    if (annotation.Subject == "Records")
                    {
                        // DocumentBody is base64 of UTF-8 JSON; for example, an array of two ids
                        // appends two entries, in note order.
                        var ids = JsonConvert.DeserializeObject<Guid[]>(Encoding.UTF8.GetString(Convert.FromBase64String(annotation.DocumentBody)));
                        fetchedIds.AddRange(ids);
                    }
                    else if (annotation.Subject.StartsWith("CONTINUE_FROM_PAGE="))
                    {
                        // Checkpoint for continuing with the next page.
                        resultComplete = false;
                        // The page number is the subject text after the prefix, and int.Parse
                        // throws if it is not an integer; the cookie is the note text.
                        pageNumber = int.Parse(annotation.Subject.Replace("CONTINUE_FROM_PAGE=", "")); pagingCookie = annotation.NoteText;
                    }

                    // Every annotation from this call is deleted.
                    collectedIds.Add(noteId);
                }
                // Removed only once the whole call has been read (a failed call keeps its annotations).
                DetectionRunCompletion.DeleteNotes(this.OrgService, collectedIds);
            }

            // Push in reverse so the stack pops in source order.
            for (int i = fetchedIds.Count - 1; i >= 0; i--) this.recordsToProcess.Push(fetchedIds[i]);

            // The stack instance itself is handed over, and TotalRecords is counted once here,
            // before any record is popped.
            this.Next = new FindDupesForRecordAndRule
            {
                Args = new FindDupesForRecordAndRule.ArgsContainer
                {
                    RuleId = this.Args.RuleId,
                    BulkOperationId = this.Args.BulkOperationId,
                    EntitySchemaName = this.Args.EntitySchemaName,
                    RecordsToProcess = this.recordsToProcess,
                    StepSize = ConfiguredBatchSize(),
                    DupeCount = 0,
                    ProcessedRecords = 0,
                    TotalRecords = this.recordsToProcess.Count
                }
            }.GetParameters(this);
        }

        protected override void BeforeProcessing()
        {
            this.AddLogAndsWorkingOn("Retrieving all records...", "Retrieving records");
        }

        protected override void AfterProcessing()
        {
            this.AddLogAndsWorkingOn($"Got {this.recordsToProcess.LongCount()} records to process.");
        }
    }
}
