/*
 * Saves edited label text for administrators only: the outer Save checks the caller first, then
 * hands the raw JSON to the inner Save. The inner Save parses the request into items and sends
 * each item's text as an update, in batches of 100, through ExecuteMultipleRequest. It counts the
 * rows that took and collects a message for each that did not. Any exception, such as a refused
 * caller or malformed JSON, is put into the serialized response's Error rather than thrown to the
 * platform.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Operations
{
    public class TranslationSaveOperation : BaseOperation
    {
        // Saves changed text. Text only - nothing else on a label row is editable from the app.

        [DataContract]
        public class SaveRequest
        {
            [DataMember(Name = "items")]
            public SaveItem[] Items { get; set; }
        }

        [DataContract]
        public class SaveItem
        {
            [DataMember(Name = "id")]
            public string Id { get; set; }

            [DataMember(Name = "text")]
            public string Text { get; set; }
        }

        [DataContract]
        public class SaveResponse
        {
            [DataMember(Name = "saved")]
            public int Saved { get; set; }

            [DataMember(Name = "failed")]
            public int Failed { get; set; }

            [DataMember(Name = "problems")]
            public string[] Problems { get; set; }

            [DataMember(Name = "error")]
            public string Error { get; set; }
        }

        // updates sent per round trip
        private const int BatchSize = 100;

        public void Save(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            SaveResponse response;
            try
            {
                // only an administrator may change the app's wording.
                DqaRoles.RequireAdmin(pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId,
                                      "Changing the app's wording");
                // The admin check runs before this line, so nothing is written when that check
                // throws.
                response = Save(pluginContext.OrganizationServiceAsSystem, operation.cow_Request);
            }
            catch (Exception ex)
            {
                // Saved and Failed stay 0 here, so a call that fails as a whole reports no rows
                // either way.
                response = new SaveResponse { Error = ex.Message, Problems = new string[0] };
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public SaveResponse Save(IOrganizationService orgService, string request)
        {
            // An empty or whitespace request gives zero items and a response with every count at
            // 0, not an error.
            var data = string.IsNullOrWhiteSpace(request) ? null : JsonConvert.DeserializeObject<SaveRequest>(request);
            var items = new List<SaveItem>(data != null && data.Items != null ? data.Items : new SaveItem[0]);

            var problems = new List<string>();
            var saved = 0;

            // For example, 250 items give batches starting at 0, 100 and 200, and the last one
            // holds 50.
            for (int start = 0; start < items.Count; start += BatchSize)
            {
                var multi = new ExecuteMultipleRequest
                {
                    Settings = new ExecuteMultipleSettings
                    {
                        // one bad row must not refuse the rest - a customer who changed forty words
                        // needs to know which ones did not take, not to guess
                        ContinueOnError = true,
                        ReturnResponses = true,
                    },
                    Requests = new OrganizationRequestCollection(),
                };

                // the items in the order their requests were added, so a fault can be matched
                // back to its row by position
                var position = new List<SaveItem>();

                for (int i = start; i < items.Count && i < start + BatchSize; i++)
                {
                    var item = items[i];
                    Guid id;
                    // A null item or an id that does not parse sends no request, but its message
                    // still counts toward Failed.
                    if (item == null || !Guid.TryParse(item.Id, out id))
                    {
                        problems.Add("A row was sent without a usable id and was skipped.");
                        continue;
                    }

                    // fields: cow_label only. Never state.
                    var label = new Entity("cow_label", id);
                    label["cow_label"] = item.Text ?? "";

                    multi.Requests.Add(new UpdateRequest { Target = label });
                    position.Add(item);
                }

                // A batch whose rows were all skipped is not sent at all.
                if (multi.Requests.Count == 0) continue;

                var response = (ExecuteMultipleResponse)orgService.Execute(multi);
                // Because ReturnResponses is true, successful updates come back as well, and saved
                // counts those that have no Fault.
                foreach (var r in response.Responses)
                {
                    if (r.Fault == null)
                    {
                        saved++;
                        continue;
                    }
                    // RequestIndex counts from zero within this batch only, which is why position
                    // is rebuilt for each batch rather than indexing into items.
                    var label = r.RequestIndex >= 0 && r.RequestIndex < position.Count
                        ? position[r.RequestIndex].Id : "(unknown row)";
                    problems.Add(label + ": " + r.Fault.Message);
                }
            }

            // Failed is the length of problems, so it covers skipped rows as well as faults
            // returned by the platform.
            return new SaveResponse
            {
                Saved = saved,
                Failed = problems.Count,
                Problems = problems.ToArray(),
            };
        }
    }
}
