/*
 * Two operation handlers each read a JSON request from cow_Request, call the MergeTracking
 * helpers, and write a TrackingResponse as JSON to cow_Response. Status reports on each requested
 * table and says whether the initiating user can create the column. Enable first checks that
 * permission, then enables one table. Neither handler throws: any failure becomes the response's
 * error text.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Reports, and turns on, the column the Merge Undo feature needs on a table.
    /// </summary>
    public class MergeTrackingOperation : BaseOperation
    {
        [DataContract]
        public class StatusRequest
        {
            /// <summary>Names of the tables to report. An empty list reports none.</summary>
            [DataMember(Name = "tables")]
            public string[] Tables { get; set; }
        }

        [DataContract]
        public class EnableRequest
        {
            /// <summary>A table name.</summary>
            [DataMember(Name = "table")]
            public string Table { get; set; }
        }

        [DataContract]
        public class TrackingResponse
        {
            [DataMember(Name = "tables")]
            public MergeTracking.TableStatus[] Tables { get; set; }
            [DataMember(Name = "canCreate")]
            public bool CanCreate { get; set; }
            [DataMember(Name = "error")]
            public string Error { get; set; }
        }

        public void Status(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var response = new TrackingResponse();
            try
            {
                var request = JsonConvert.DeserializeObject<StatusRequest>(operation.cow_Request ?? "{}") ?? new StatusRequest();
                // Blank names are dropped, the rest trimmed, lower-cased and de-duplicated, then
                // capped at ten; for example ["Account", " account ", ""] becomes ["account"].
                var tables = (request.Tables ?? new string[0])
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => t.Trim().ToLowerInvariant()).Distinct().Take(10).ToArray();
                response.Tables = tables.Select(t => MergeTracking.Status(pluginContext.OrganizationServiceAsSystem, t)).ToArray();
                // Lookups run through the system service, but the permission is judged for the
                // initiating user rather than the system account.
                response.CanCreate = MergeTracking.CanCreate(pluginContext.OrganizationServiceAsSystem, pluginContext.ExecutionContext.InitiatingUserId);
            }
            catch (Exception ex) { response.Error = ex.Message; }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public void Enable(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var response = new TrackingResponse();
            try
            {
                // A missing request or a JSON "null" yields an empty request, which then fails the
                // table check with a plain message.
                var request = JsonConvert.DeserializeObject<EnableRequest>(operation.cow_Request ?? "{}") ?? new EnableRequest();
                if (string.IsNullOrWhiteSpace(request.Table))
                    throw new InvalidPluginExecutionException("table is required.");
                var table = request.Table.Trim().ToLowerInvariant();
                // Checked up front so the caller gets a plain message rather than a fault from the metadata service.
                if (!MergeTracking.CanCreate(pluginContext.OrganizationServiceAsSystem, pluginContext.ExecutionContext.InitiatingUserId))
                    throw new InvalidPluginExecutionException("Creating the column needs the System Administrator or System Customizer role.");
                // Both the user's service and the system service are passed, so
                // MergeTracking.Enable decides which call runs as whom.
                response.Tables = new[] {
                    MergeTracking.Enable(pluginContext.OrganizationService, pluginContext.OrganizationServiceAsSystem, table)
                };
                // True here because reaching this line means the CanCreate check above passed.
                response.CanCreate = true;
            }
            catch (Exception ex) { response.Error = ex.Message; }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }
    }
}
