/*
 * Collects the ids of the records a duplicate-detection bulk run should check and stores them as
 * notes attached to that run. It deserializes the request from the operation, then looks up the
 * run and its rule through a no-lock context. It builds one QueryExpression from the rule's
 * FetchXML (or the whole table), an Active-only limit, an optional record-id subset and an
 * optional view filter. The query is paged under a time budget and retried once when the error
 * mentions statecode. Ids are written in JSON chunks to document notes, a further note records
 * where paging stopped when reading didn't finish, and the note ids become the operation's
 * response.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DuplicateDetection.Plugins.Operations
{
    public class GetAllRecordsOperation : BaseOperation
    {
        /// <summary>
        /// Time budget in seconds handed to the paging helper on each read, the statecode retry
        /// included.
        /// </summary>
        private static Int32 MAX_EXEC_SECONDS = 60;

        public void GetAllRecords(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // operation.cow_Request holds the JSON request; BulkOperationId, EntitySchemaName and
            // the two ContinueFrom paging values are all read from it below.
            var request = JsonConvert.DeserializeObject<GetAllRecordsRequest>(operation.cow_Request);

            var context = new DataContextNoLock(pluginContext.OrganizationServiceAsSystem);
            // Used here only to turn FetchXML into queries and to fetch the filtering view's
            // FetchXML.
            var detect = new DuplicateDetection(null);

            // Look up what the rule is filtering on (nolock context to guard against race conditions)
            var ruleInfo = (from op in context.cow_duplicatedetectionbulkoperationSet
                            join rule in context.cow_duplicatedetectionruleSet
                            on op.cow_DuplicateDetectionRuleId.Id equals rule.cow_duplicatedetectionruleId
                            where op.cow_duplicatedetectionbulkoperationId == request.BulkOperationId
                            select new
                            {
                                rule.cow_IncludeInactive,
                                rule.cow_FilteringFetchXML,
                                op.cow_RecordIdsFilter,
                                op.cow_FilteringViewId,
                                rule.cow_SourcePrimaryIdAttribute,
                                rule.cow_PrimaryIdAttribute,
                            }).FirstOrDefault();

            if (ruleInfo == null)
            {
                // A missing run / rule is an error.
                throw new InvalidPluginExecutionException(string.Format(
                    "The detection run {0} or its duplicate rule no longer exists, so there are no records to read. Start the rule again.",
                    request.BulkOperationId));
            }

            var includeInactive = ruleInfo.cow_IncludeInactive;

            // When the rule has FetchXML, it is converted into a QueryExpression and becomes the
            // base of the selection; every later condition is added to this same query.
            var selectionQuery = ruleInfo != null && ruleInfo.cow_FilteringFetchXML != null
                ? detect.GetQueryFromFetch(pluginContext.OrganizationServiceAsSystem, ruleInfo.cow_FilteringFetchXML)
                : null;

            // Without a filter, query all records of the entity
            if (selectionQuery == null)
            {
                selectionQuery = new QueryExpression(request.EntitySchemaName);
            }

            ConditionExpression activeCondition = null;
            // includeInactive is nullable, so both null and false lead into the Active-only limit;
            // only an explicit true skips it.
            if (includeInactive != true)
            {
                // Add a criteria to limit to Active records
                bool anyStatecodeCondition = selectionQuery?.Criteria?.Conditions?.Any(c => c.AttributeName == "statecode") == true;

                // Only the top-level conditions are searched, so a statecode test nested in a
                // child filter of the rule's FetchXML does not stop the Active limit from being
                // added.
                if (!anyStatecodeCondition)
                {
                    // Kept in activeCondition so the statecode retry below can take exactly this
                    // condition out again; it stays null when nothing was added here.
                    activeCondition = new ConditionExpression("statecode", ConditionOperator.Equal, 0);
                    selectionQuery.Criteria.AddCondition(activeCondition); // Must be Active
                }
            }

            // A run can reference a subset of records, which stacks with any other conditions in the Query.
            if (!string.IsNullOrWhiteSpace(ruleInfo.cow_RecordIdsFilter))
            {
                // The filter is a ';'-separated list of ids, so three ids give a three-element In
                // condition on cow_SourcePrimaryIdAttribute. If any entry fails to parse as a
                // Guid, the exception is dropped and no id subset is applied at all.
                try
                {
                    Guid[] recordIds = ruleInfo.cow_RecordIdsFilter.Split(';')
                        .Select(s => new Guid(s)).ToArray();

                    if (recordIds.Length > 0)
                    {
                        selectionQuery.Criteria.AddCondition(new ConditionExpression(
                            ruleInfo.cow_SourcePrimaryIdAttribute, ConditionOperator.In, recordIds));
                    }
                }
                catch { }
            }

            // Narrow the rows further with the selected view's own filter, applied on top of the
            // selection above. A view whose FetchXML can't be found is skipped.
            if (ruleInfo != null && !string.IsNullOrWhiteSpace(ruleInfo.cow_FilteringViewId))
            {
                Guid viewId = Guid.Parse(ruleInfo.cow_FilteringViewId);
                string viewFetchXml = detect.GetViewGlobalOrPersonalFetchXml(pluginContext.OrganizationServiceAsSystem, viewId);

                // Only a found, user-scoped view is rewritten; any other view's FetchXML is used
                // exactly as fetched.
                if (viewFetchXml != null && FetchXmlUserScope.IsUserScoped(viewFetchXml))
                {
                    // A user-scoped view is resolved against the user recorded for this run.
                    Guid readerUserId = FetchXmlUserScope.ScopeUserForRun(
                        pluginContext.OrganizationServiceAsSystem, request.BulkOperationId,
                        pluginContext.InitiatingUserId);
                    // Guid.Empty means no user was determined for the run, and the view's FetchXML
                    // is then used without being resolved to a user.
                    if (readerUserId != Guid.Empty)
                    {
                        viewFetchXml = FetchXmlUserScope.ResolveToUser(viewFetchXml, readerUserId);
                    }
                }

                if (viewFetchXml != null)
                {
                    // Only the view's criteria are taken, not its columns or orders; they are
                    // attached as a child filter of the selection criteria, beside the rule,
                    // Active and id conditions.
                    QueryExpression viewQuery = detect.GetQueryFromFetch(pluginContext.OrganizationServiceAsSystem, viewFetchXml);
                    if (viewQuery.Criteria != null)
                    {
                        selectionQuery.Criteria.AddFilter(viewQuery.Criteria);
                    }
                }
            }

            Common.GetAllWithPagingWithTimeoutResponse resp = null;

            // Ensure we have an order for results of primary id to make paging consistent

            try
            {
                // A fixed order on the source primary id keeps pages stable, so reading that
                // resumes from a page number and cookie continues where the earlier read ended; an
                // existing order on that column is not added twice.
                if (!selectionQuery.Orders.Any(o => o.AttributeName == ruleInfo.cow_SourcePrimaryIdAttribute))
                {
                    selectionQuery.Orders.Add(new OrderExpression(ruleInfo.cow_SourcePrimaryIdAttribute, OrderType.Ascending));
                }

                // The read goes through pluginContext.OrganizationService, while the lookups above
                // use the system service. It starts from the page and cookie in the request, and
                // its IsDone and ContinueFrom values are used below to record where reading
                // stopped.
                resp = Common.GetAllWithPagingWithTimeout(selectionQuery, pluginContext.OrganizationService, MAX_EXEC_SECONDS, request.ContinueFromPageNumber, request.ContinueFromPagingCookie, null);
            }
            catch (Exception ex)
            {
                // Getting this error message when statecode is used on some queries - so retry without it
                if (ex.Message.Contains("statecode"))
                {
                    // Retry the same query without the added statecode condition
                    if (activeCondition != null)
                    {
                        // The record-id subset and the view criteria are kept; only the Active
                        // limit is absent, and rows are also ordered by cow_PrimaryIdAttribute.
                        selectionQuery.Criteria.Conditions.Remove(activeCondition);
                    }

                    // The retry also orders by cow_PrimaryIdAttribute when that column isn't
                    // ordered yet; when activeCondition is null, this order is the only change to
                    // the query.
                    if (!selectionQuery.Orders.Any(o => o.AttributeName == ruleInfo.cow_PrimaryIdAttribute))
                    {
                        selectionQuery.Orders.Add(new OrderExpression(ruleInfo.cow_PrimaryIdAttribute, OrderType.Ascending));
                    }

                    // A failure of this retry is not caught here and propagates as thrown.
                    resp = Common.GetAllWithPagingWithTimeout(selectionQuery, pluginContext.OrganizationService, MAX_EXEC_SECONDS, request.ContinueFromPageNumber, request.ContinueFromPagingCookie, null);
                }
                else
                {
                    // Errors that don't mention statecode are rethrown with the original exception
                    // kept as the inner exception.
                    throw new InvalidPluginExecutionException("Reading the records for this run failed: " + ex.Message, ex);
                }
            }

            // Read the "guid" of each record and save to non sharepoint annotations
            var guids = new List<string>();
            // Each id is stored in 'N' form, 32 hex digits without hyphens.
            foreach (var entity in resp.Results)
            {
                guids.Add(entity.Id.ToString("N"));
            }

            // Make multiple ones, splitting by no more than 20000 records
            var references = new List<string>();

            var serializer = new DataContractJsonSerializer(typeof(System.Collections.Generic.List<string>));
            // Ceiling division: 45000 ids give (45000 + 19999) / 20000 = 3 chunks.
            Int32 splitIntoChunkNumber = (guids.Count + 20000 - 1) / 20000;
            if (splitIntoChunkNumber == 0)
            {
                // With no ids the division gives 0, so one chunk is forced, producing a single
                // note that holds an empty JSON list.
                splitIntoChunkNumber = 1;
            }

            for (Int32 i = 0; i < splitIntoChunkNumber; ++i)
            {
                Int32 chunkStart = i * 20000;
                // The last chunk takes only what remains: with 45000 ids, chunks hold 20000, 20000
                // and 45000 - 40000 = 5000.
                List<String> listOfGuids = guids.GetRange(chunkStart, Math.Min(20000, guids.Count - chunkStart));

                string newValue;
                using (MemoryStream stream = new MemoryStream())
                {
                    // The chunk is written as a JSON string array, then read back as text from its
                    // UTF-8 bytes.
                    serializer.WriteObject(stream, listOfGuids);
                    newValue = Encoding.UTF8.GetString(stream.ToArray());
                }

                // Each chunk becomes a document note attached to the bulk run, with its JSON
                // Base64-encoded into DocumentBody.
                var guidsAnnotation = new Annotation()
                {
                    ObjectId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, request.BulkOperationId),
                    DocumentBody = Base64Encode(newValue),
                    IsDocument = true,
                    FileName = "result.txt",
                    NoteText = "Records to check",
                    Subject = "Records"
                };

                Guid newAnnotationId = pluginContext.OrganizationService.Create(guidsAnnotation);
                // Note ids are kept in 'D' form, with hyphens, in creation order.
                references.Add(newAnnotationId.ToString("D"));
            }

            // Only when paging stopped early is a plain note added: its subject carries the page
            // number to continue from and its text the paging cookie, the same two values the
            // request accepts for resuming.
            if (!resp.IsDone)
            {
                var newAnnotation = new Annotation()
                {
                    ObjectId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, request.BulkOperationId),
                    IsDocument = false,
                    NoteText = resp.ContinueFromPagingCookie,
                    Subject = $"CONTINUE_FROM_PAGE={resp.ContinueFromPage}"
                };

                Guid newAnnotationId = pluginContext.OrganizationService.Create(newAnnotation);
                references.Add(newAnnotationId.ToString("D"));
            }
            
            // The response is the note ids joined with SplitCharacter, the chunk notes first and
            // the continuation note, if any, last.
            operation.cow_Response = string.Join(SplitCharacter, references.ToArray());
        }

        /// <summary>
        /// Encodes the text's UTF-8 bytes as Base64, the form in which the chunk notes'
        /// DocumentBody is set.
        /// </summary>
        private string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
    }
}
