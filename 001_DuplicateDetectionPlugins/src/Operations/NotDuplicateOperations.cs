/*
 * Handles "not a duplicate" decisions, each stored as a cow_notduplicate row. Every public method
 * reads operation.cow_Request and writes a JSON reply into operation.cow_Response: Add and Remove
 * parse a JSON pair, RemoveById reads a bare id, and List takes no input. Add and Remove turn the
 * pair into a key through KeyOrThrow and NotDuplicateKey.For. They look for an existing row
 * through OrganizationServiceAsSystem, then create or delete through the caller's
 * OrganizationService. Repeating Add or Remove on a pair already in the wanted state is not an
 * error; the reply reports Changed as false.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    // The "Not a duplicate" decisions. Each one is a row on cow_notduplicate,
    // keyed by the pair of records it names. These operations add, remove and
    // list them.
    public class NotDuplicateOperations : BaseOperation
    {
        public void Add(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // A missing request body becomes "{}". That yields an empty Request, and KeyOrThrow
            // then rejects it because no side is given.
            Request request = JsonConvert.DeserializeObject<Request>(operation.cow_Request ?? "{}");
            string key = KeyOrThrow(request);
            IOrganizationService service = pluginContext.OrganizationService;
            IOrganizationService system = pluginContext.OrganizationServiceAsSystem;

            Response response = new Response { PairKey = key };

            // The lookup runs as system, while the create below runs as the caller.
            if (Existing(system, key) != null)
            {
                // Already there - the answer is the same either way, so say so rather than fail.
                response.Changed = false;
                response.Message = "Already recorded as not a duplicate.";
            }
            else
            {
                // The key holds four pipe-separated parts, read here as entity A, record A, entity
                // B and record B. The row's columns are filled from the key rather than from the
                // request, so they follow the key's order.
                string[] sides = key.Split('|');

                Entity row = new Entity("cow_notduplicate");
                row["cow_pairkey"] = key;
                row["cow_entitya"] = sides[0];
                row["cow_recorda"] = sides[1];
                row["cow_entityb"] = sides[2];
                row["cow_recordb"] = sides[3];
                row["cow_name"] = Describe(request);

                // The rule id is stored only when it parses to a non-empty GUID. The "D" format
                // writes it with hyphens and no braces.
                if (!string.IsNullOrWhiteSpace(request.RuleId) &&
                    Guid.TryParse(request.RuleId, out Guid ruleId) && ruleId != Guid.Empty)
                {
                    row["cow_ruleid"] = ruleId.ToString("D");

                    if (!string.IsNullOrWhiteSpace(request.RuleName))
                    {
                        // The rule name is kept only together with a valid rule id and is cut to
                        // its first 200 characters.
                        row["cow_rulename"] = request.RuleName.Length > 200 ? request.RuleName.Substring(0, 200) : request.RuleName;
                    }
                }

                // The person's own connection, so the row is created as them.
                service.Create(row);

                response.Changed = true;
                response.Message = "These two records will no longer be offered as duplicates of each other.";
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public void Remove(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Request request = JsonConvert.DeserializeObject<Request>(operation.cow_Request ?? "{}");
            string key = KeyOrThrow(request);

            IOrganizationService system = pluginContext.OrganizationServiceAsSystem;

            Response response = new Response { PairKey = key };

            // Found as system, deleted through the caller's own service.
            Entity existing = Existing(system, key);

            if (existing == null)
            {
                response.Changed = false;
                response.Message = "That pair was not on the list.";
            }
            else
            {
                pluginContext.OrganizationService.Delete("cow_notduplicate", existing.Id);

                response.Changed = true;
                response.Message = "These two records can be offered as duplicates again.";
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        // Removes the decision whose row id is given, however it was keyed.
        public void RemoveById(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // The request here is a plain row id, not JSON. A missing or unparsable id throws
            // before anything is deleted.
            string id = (operation.cow_Request ?? string.Empty).Trim();

            if (!Guid.TryParse(id, out Guid pairId))
            {
                throw new InvalidPluginExecutionException("No decision was named to remove.");
            }

            // The delete is sent without a lookup first. The reply always reports Changed as true
            // and carries no PairKey.
            pluginContext.OrganizationService.Delete("cow_notduplicate", pairId);

            operation.cow_Response = JsonConvert.SerializeObject(
                new Response { Changed = true, Message = "These two records can be offered as duplicates again." });
        }

        // Every decision the caller can read, newest first. At most two hundred come back, with
        // More set when there were more than that, so a page never gathers an
        // unbounded table.
        public void List(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            QueryExpression query = new QueryExpression("cow_notduplicate")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_notduplicateid", "cow_name", "cow_pairkey", "cow_entitya", "cow_recorda", "cow_entityb", "cow_recordb", "createdby", "createdon")
            };
            query.AddOrder("createdon", OrderType.Descending);
            // Asking for 201 rows lets one extra row reveal that more exist. With 250 rows in the
            // table, 201 come back, More is true, and 200 are returned with Total 200.
            query.TopCount = 201;

            Entity[] pulled = pluginContext.OrganizationService.RetrieveMultiple(query).Entities.ToArray();

            bool more = pulled.Length > 200;
            // Total counts the rows returned, never the size of the table.
            Entity[] rows = more ? pulled.Take(200).ToArray() : pulled;

            ListResponse response = new ListResponse
            {
                Total = rows.Length,
                More = more,
                Rows = rows.Select(row => new ListRow
                {
                    Id = row.Id.ToString(),
                    Pair = row.GetAttributeValue<string>("cow_name"),
                    EntityA = row.GetAttributeValue<string>("cow_entitya"),
                    RecordA = row.GetAttributeValue<string>("cow_recorda"),
                    EntityB = row.GetAttributeValue<string>("cow_entityb"),
                    RecordB = row.GetAttributeValue<string>("cow_recordb"),
                    By = row.GetAttributeValue<EntityReference>("createdby") != null ? row.GetAttributeValue<EntityReference>("createdby").Name : null,
                    On = row.GetAttributeValue<DateTime?>("createdon") == null ? null : row.GetAttributeValue<DateTime?>("createdon").Value.ToString("o")
                }).ToArray()
            };

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        private static string KeyOrThrow(Request request)
        {
            if (request == null)
            {
                throw new InvalidPluginExecutionException("No pair was given.");
            }

            // For returns null for a pair it can't use; the message below names the cases that
            // cause it.
            string key = NotDuplicateKey.For(request.EntityA, request.RecordA, request.EntityB, request.RecordB);

            if (key == null)
            {
                throw new InvalidPluginExecutionException("That is not a pair of records: both a table and a record id are needed for each side, and a record cannot be marked as not a duplicate of itself.");
            }

            return key;
        }

        /// <summary>
        /// Returns the first row whose key matches exactly, or null when there is none. Only the
        /// key column is fetched, because callers use just the row and its Id.
        /// </summary>
        private static Entity Existing(IOrganizationService service, string key)
        {
            QueryExpression query = new QueryExpression("cow_notduplicate");
            query.NoLock = true;
            query.TopCount = 1;
            query.ColumnSet = new ColumnSet("cow_pairkey");
            query.Criteria.AddCondition("cow_pairkey", ConditionOperator.Equal, key);

            return service.RetrieveMultiple(query).Entities.FirstOrDefault();
        }

        private static string Describe(Request request)
        {
            // A side with no usable name falls back to its record id.
            string a = string.IsNullOrWhiteSpace(request.NameA) ? request.RecordA : request.NameA.Trim();
            string b = string.IsNullOrWhiteSpace(request.NameB) ? request.RecordB : request.NameB.Trim();
            string pair = a + "  ≠  " + b;

            // The label is capped at 300 characters: a longer one keeps 297 characters and adds
            // "...".
            return pair.Length > 300 ? pair.Substring(0, 297) + "..." : pair;
        }

        [DataContract]
        public class Request
        {
            [DataMember(Name = "entityA")]
            public string EntityA { get; set; }

            [DataMember(Name = "recordA")]
            public string RecordA { get; set; }

            [DataMember(Name = "nameA")]
            public string NameA { get; set; }

            [DataMember(Name = "entityB")]
            public string EntityB { get; set; }

            [DataMember(Name = "recordB")]
            public string RecordB { get; set; }

            [DataMember(Name = "nameB")]
            public string NameB { get; set; }

            // The duplicate rule the two records were paired by.
            [DataMember(Name = "ruleId")]
            public string RuleId { get; set; }

            [DataMember(Name = "ruleName")]
            public string RuleName { get; set; }
        }

        [DataContract]
        public class Response
        {
            [DataMember(Name = "pairKey")]
            public string PairKey { get; set; }

            // True when this call changed something, false when it confirmed a state already in place.
            [DataMember(Name = "changed")]
            public bool Changed { get; set; }

            [DataMember(Name = "message")]
            public string Message { get; set; }
        }

        [DataContract]
        public class ListRow
        {
            [DataMember(Name = "id")]
            public string Id { get; set; }

            [DataMember(Name = "pair")]
            public string Pair { get; set; }

            [DataMember(Name = "entityA")]
            public string EntityA { get; set; }

            [DataMember(Name = "recordA")]
            public string RecordA { get; set; }

            [DataMember(Name = "entityB")]
            public string EntityB { get; set; }

            [DataMember(Name = "recordB")]
            public string RecordB { get; set; }

            [DataMember(Name = "by")]
            public string By { get; set; }

            [DataMember(Name = "on")]
            public string On { get; set; }
        }

        [DataContract]
        public class ListResponse
        {
            [DataMember(Name = "rows")]
            public ListRow[] Rows { get; set; }

            [DataMember(Name = "total")]
            public int Total { get; set; }

            [DataMember(Name = "more")]
            public bool More { get; set; }
        }
    }
}
