using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Deletes the rows a user has ticked on a records grid.
    ///
    /// The list of tables whose rows may be deleted sits here rather than being whatever the page sends, since a request can always be
    /// sent to the environment directly.
    /// </summary>
    public class RecordsDeleteOperation : BaseOperation
    {
        /// <summary>
        /// Rows are sent to the platform in ExecuteMultiple batches of at most 100 deletes.
        /// </summary>
        private const int BatchSize = 100;

        [DataContract]
        public class DeleteRecordsRequest
        {
            /// <summary>Logical name of the table the rows are in.</summary>
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            /// <summary>Ids of the rows to delete.</summary>
            [DataMember(Name = "ids")]
            public string[] Ids { get; set; }
        }

        [DataContract]
        public class DeleteRecordsResponse
        {
            [DataMember(Name = "deleted")]
            public int Deleted { get; set; }

            [DataMember(Name = "failed")]
            public int Failed { get; set; }

            /// <summary>One line per row that was not deleted; empty when everything went or nothing was asked for.</summary>
            [DataMember(Name = "problems")]
            public string[] Problems { get; set; }

            /// <summary>Ids of the rows that were asked for and NOT deleted, each refused row included, so the page can leave those ticked.</summary>
            [DataMember(Name = "failedIds")]
            public string[] FailedIds { get; set; }

            [DataMember(Name = "error")]
            public string Error { get; set; }
        }

        private static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            cow_duplicatedetectionbulkoperation.EntityLogicalName,
            cow_backgroundoperation.EntityLogicalName,
            cow_label.EntityLogicalName,
        };
        /// <summary>
        /// Only jobs with these status codes may be deleted; any other status, or none, counts as
        /// not finished.
        /// </summary>
        private static readonly HashSet<int> DeletableJobStates = new HashSet<int>
        {
            BackgroundJobOperations.StatusDone,
            BackgroundJobOperations.StatusError,
            BackgroundJobOperations.StatusCanceled,
        };

        public void Delete(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            DeleteRecordsResponse response;
            try { response = Delete(pluginContext.OrganizationService, pluginContext.OrganizationServiceAsSystem, operation.cow_Request); }
            catch (Exception ex) { response = new DeleteRecordsResponse { Error = ex.Message, Problems = new string[0] , FailedIds = new string[0]}; }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// The deletion itself. <paramref name="userService"/> is the signed-in user's own service, so the platform enforces the
        /// permission the user needs before a record goes. <paramref name="systemService"/> only reads the status of job rows:
        /// running ones have to be cancelled, not deleted.
        /// </summary>
        public DeleteRecordsResponse Delete(IOrganizationService userService, IOrganizationService systemService, string request)
        {
            // A null or empty request deserializes to no object, leaving the table name empty;
            // that is not in Allowed and throws.
            var requestObject = JsonConvert.DeserializeObject<DeleteRecordsRequest>(request ?? "");
            var entityName = (requestObject == null ? "" : requestObject.Entity) ?? "";
            // Allowed compares ignoring case, so "Cow_Label" passes, and that spelling is used for
            // the delete requests.
            if (!Allowed.Contains(entityName))
                throw new InvalidPluginExecutionException("Records of this type cannot be deleted from a list. Open the record and delete it there, where what else goes with it is spelled out.");
            var ids = new List<Guid>();
            var problems = new List<string>();
            var failedIds = new List<string>();
            foreach (var value in requestObject != null && requestObject.Ids != null ? requestObject.Ids : new string[0])
            {
                Guid id;
                // A null or empty value adds a problem line but no failed id, so Failed can be
                // larger than the FailedIds count.
                if (!Guid.TryParse(value, out id)) { problems.Add("A row was sent without a usable id and was skipped."); if (!string.IsNullOrEmpty(value)) failedIds.Add(value); continue; }
                ids.Add(id);
            }
            if (string.Equals(entityName, cow_backgroundoperation.EntityLogicalName, StringComparison.OrdinalIgnoreCase))
                ids = KeepOnlyFinishedJobs(systemService, ids, problems, failedIds);
            var deleted = 0;
            // ContinueOnError because a refusal on one row must not stop the rest of the ticked rows going.
            for (var start = 0; start < ids.Count; start += BatchSize)
            {
                var batch = new ExecuteMultipleRequest
                {
                    Settings = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = true },
                    Requests = new OrganizationRequestCollection(),
                };
                var batchRows = new List<Guid>();
                for (var i = start; i < ids.Count && i < start + BatchSize; i++)
                {
                    batch.Requests.Add(new DeleteRequest { Target = new EntityReference(entityName, ids[i]) });
                    batchRows.Add(ids[i]);
                }
                // The batch runs as the user, so a missing permission comes back as a per-row
                // fault, not an exception.
                var answered = (ExecuteMultipleResponse)userService.Execute(batch);
                foreach (var item in answered.Responses)
                {
                    if (item.Fault == null) { deleted++; continue; }
                    // RequestIndex counts within this batch, so it indexes batchRows, not the full
                    // id list; an index outside it reports "(unknown row)".
                    var row = item.RequestIndex >= 0 && item.RequestIndex < batchRows.Count ? batchRows[item.RequestIndex].ToString() : "(unknown row)";
                    problems.Add(row + ": " + item.Fault.Message);
                    failedIds.Add(row);
                }
            }
            // Failed counts every problem line: unusable ids, unfinished jobs and faults alike.
            return new DeleteRecordsResponse { Deleted = deleted, Failed = problems.Count, Problems = problems.ToArray(), FailedIds = failedIds.ToArray() };
        }

        /// <summary>
        /// Keeps only the jobs that have finished and records why the others were dropped. Ids that no longer exist are left out.
        /// </summary>
        private List<Guid> KeepOnlyFinishedJobs(IOrganizationService systemService, List<Guid> ids, List<string> problems, List<string> failedIds)
        {
            var keep = new List<Guid>();
            // No ids means no query at all.
            if (ids.Count == 0) return keep;
            var query = new QueryExpression(cow_backgroundoperation.EntityLogicalName)
            {
                ColumnSet = new ColumnSet("statuscode", "cow_name"),
                Criteria = new FilterExpression(),
            };
            // All ids go into one In condition, in a single query.
            query.Criteria.AddCondition("cow_backgroundoperationid", ConditionOperator.In, ids.ConvertAll<object>(i => i).ToArray());
            var jobsById = new Dictionary<Guid, Entity>();
            foreach (var job in systemService.RetrieveMultiple(query).Entities) jobsById[job.Id] = job;
            foreach (var id in ids)
            {
                Entity job;
                // A job that no longer exists is neither deleted, counted nor listed as failed, so
                // the page gets nothing back for it.
                if (!jobsById.TryGetValue(id, out job)) continue; // already gone
                var status = job.GetAttributeValue<OptionSetValue>("statuscode");
                // A job with no status is treated as unfinished.
                if (status != null && DeletableJobStates.Contains(status.Value)) keep.Add(id);
                else
                {
                    var name = job.GetAttributeValue<string>("cow_name");
                    // Falls back to the id when the job has no name.
                    problems.Add((string.IsNullOrEmpty(name) ? id.ToString() : name) + ": a job that has not finished is cancelled, not deleted.");
                    failedIds.Add(id.ToString());
                }
            }
            return keep;
        }
    }
}
