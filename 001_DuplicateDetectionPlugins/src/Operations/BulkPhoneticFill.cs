using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Backs the fill paths of the tool: counting the rows that still need a
    /// match key, and filling one batch of them per call (the tool drives
    /// them with resumable calls).
    /// </summary>
    public class BulkPhoneticFill : BaseOperation
    {
        /// <summary>
        /// The largest number of requests the ExecuteMultiple message accepts
        /// per call.
        /// </summary>
        private const int MaxExecuteMultipleBatchSize = 1000;

        /// <summary>
        /// Counts the rows in the target table that still match the field but
        /// have no value in the output column. The tool calls this once per
        /// fill run to size its progress bar.
        /// </summary>
        public void GetTotalCount(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var request = Helpers.JsonConvert.DeserializeObject<GetTotalCountRequest>(operation.cow_Request);
            var response = GetTotalCount(pluginContext.OrganizationServiceAsSystem, request);
            operation.cow_Response = Helpers.JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Rows matching the field with an empty output column -- or, when
        /// RefillAll is set, every row that has a source value, including the
        /// ones already filled. Aggregate-first: the server returns one number
        /// instead of every matching row. If the aggregate query throws, the
        /// row-counting path runs instead.
        /// </summary>
        public GetTotalCountResponse GetTotalCount(IOrganizationService orgService, GetTotalCountRequest request)
        {
            var aggregate = TryCountByAggregate(orgService, request);
            return new GetTotalCountResponse
            {
                Count = aggregate ?? CountByReadingEveryRow(orgService, request)
            };
        }

        private static int? TryCountByAggregate(IOrganizationService orgService, GetTotalCountRequest request)
        {
            var fetchXml =
                "<fetch aggregate='true' no-lock='true'>" +
                "  <entity name='" + SecurityElement.Escape(request.Entity) + "'>" +
                "    <attribute name='" + SecurityElement.Escape(request.IdField) + "' alias='outstanding' aggregate='countcolumn' distinct='true' />" +
                OutstandingFilterXml(request.Field, request.PhoneticField, request.AlternateField, request.RefillAll) +
                "  </entity>" +
                "</fetch>";
            try
            {
                var result = orgService.RetrieveMultiple(new FetchExpression(fetchXml));
                if (result.Entities.Count == 0)
                {
                    return 0;
                }
                var value = result.Entities[0].GetAttributeValue<AliasedValue>("outstanding");
                return value == null ? (int?)null : Convert.ToInt32(value.Value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static int CountByReadingEveryRow(IOrganizationService orgService, GetTotalCountRequest request)
        {
            var query = new QueryExpression(request.Entity);
            query.ColumnSet = new ColumnSet(request.IdField);
            query.NoLock = true;
            AddOutstandingCriteria(query, request.Field, request.PhoneticField, request.AlternateField, request.RefillAll);

            var rows = Common.GetAllWithPaging(query, orgService);
            return rows.Count;
        }

        /// <summary>
        /// The aggregate path's row filter, written as FetchXml:
        ///
        /// <code>
        /// &lt;filter type='and'&gt;
        ///   &lt;condition attribute='{source}' operator='not-null' /&gt;
        ///   &lt;condition attribute='{phonetic}' operator='null' /&gt;       -- omitted when RefillAll; OR-ed with the alternate when there is one
        /// &lt;/filter&gt;
        /// </code>
        /// </summary>
        private static string OutstandingFilterXml(string field, string phoneticField, string alternateField, bool refillAll = false)
        {
            field = SecurityElement.Escape(field);
            phoneticField = SecurityElement.Escape(phoneticField);
            alternateField = SecurityElement.Escape(alternateField);
            if (refillAll)
            {
                return
                    "<filter type='and'>" +
                    "  <condition attribute='" + field + "' operator='not-null' />" +
                    "</filter>";
            }
            if (string.IsNullOrWhiteSpace(alternateField))
            {
                return
                    "<filter type='and'>" +
                    "  <condition attribute='" + field + "' operator='not-null' />" +
                    "  <condition attribute='" + phoneticField + "' operator='null' />" +
                    "</filter>";
            }
            return
                "<filter type='and'>" +
                "  <condition attribute='" + field + "' operator='not-null' />" +
                "  <filter type='or'>" +
                "    <condition attribute='" + phoneticField + "' operator='null' />" +
                "    <condition attribute='" + alternateField + "' operator='null' />" +
                "  </filter>" +
                "</filter>";
        }

        private static void AddOutstandingCriteria(QueryExpression query, string field, string phoneticField, string alternateField, bool refillAll = false)
        {
            query.Criteria.AddCondition(field, ConditionOperator.NotNull);
            if (refillAll)
            {
                return;
            }
            // Outstanding means the primary is missing, or (when the match key
            // has an alternate) its alternate is still empty. The filter is
            // OR-ed rather than AND-ed, because AND would skip a record whose
            // primary was filled but whose alternate never was.
            if (string.IsNullOrWhiteSpace(alternateField))
            {
                query.Criteria.AddCondition(phoneticField, ConditionOperator.Null);
            }
            else
            {
                var outstanding = new FilterExpression(LogicalOperator.Or);
                outstanding.AddCondition(phoneticField, ConditionOperator.Null);
                outstanding.AddCondition(alternateField, ConditionOperator.Null);
                query.Criteria.AddFilter(outstanding);
            }
        }

        /// <summary>
        /// Updates one batch of records and lets the client call again for the
        /// next one.
        ///
        /// - The batch is found with a seek on the primary id after the id of
        ///   the last record the previous batch read; LastId in the response
        ///   tells the client where to resume.
        ///
        /// - Writes travel in ExecuteMultiple as one call per 1,000, with
        ///   continue-on-error so one locked row cannot sink its neighbours.
        /// </summary>
        public void PerformUpdate(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var request = Helpers.JsonConvert.DeserializeObject<UpdatePhoneticFieldRequest>(operation.cow_Request);
            DqaRoles.RequireAdminOrBulkOperator(pluginContext.OrganizationServiceAsSystem,
                pluginContext.InitiatingUserId, "Filling match keys");
            // Every dimension of a key is read from the configured match key,
            // so a caller cannot request a different encoding than the column
            // was built under.
            request = FromConfiguredMatchKey(pluginContext.OrganizationServiceAsSystem, request);
            var response = PerformUpdate(pluginContext.OrganizationServiceAsSystem, request);
            operation.cow_Response = Helpers.JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Resolves a requested (table, phonetic column) to the configuration
        /// row that defined it, and takes every encoding dimension from that
        /// row. Refuses a pair that is not a configured match key.
        /// </summary>
        public static UpdatePhoneticFieldRequest FromConfiguredMatchKey(IOrganizationService systemService, UpdatePhoneticFieldRequest request)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Entity) || string.IsNullOrWhiteSpace(request.PhoneticField))
            {
                throw new InvalidPluginExecutionException(
                    "Filling match keys: the request must name the table and the match key column.");
            }
            var query = new QueryExpression(cow_PhoneticMatchField.EntityLogicalName);
            query.ColumnSet = new ColumnSet(cow_PhoneticMatchField.Fields.cow_EntitySchemaName,
                cow_PhoneticMatchField.Fields.cow_FieldSchemaName,
                cow_PhoneticMatchField.Fields.cow_PhoneticFieldSchemaName,
                cow_PhoneticMatchField.Fields.cow_AlternateFieldSchemaName,
                cow_PhoneticMatchField.Fields.cow_PrimaryIdAttribute,
                cow_PhoneticMatchField.Fields.cow_Language,
                cow_PhoneticMatchField.Fields.cow_KeyType,
                cow_PhoneticMatchField.Fields.cow_KeyRegion,
                cow_PhoneticMatchField.Fields.cow_KeyOptions);
            query.NoLock = true;
            query.TopCount = 1;
            query.Criteria.AddCondition(cow_PhoneticMatchField.Fields.cow_EntitySchemaName, ConditionOperator.Equal, request.Entity);
            query.Criteria.AddCondition(cow_PhoneticMatchField.Fields.cow_PhoneticFieldSchemaName, ConditionOperator.Equal, request.PhoneticField);
            var row = systemService.RetrieveMultiple(query).Entities.FirstOrDefault()?.ToEntity<cow_PhoneticMatchField>();
            if (row == null || string.IsNullOrWhiteSpace(row.cow_FieldSchemaName)
                || string.IsNullOrWhiteSpace(row.cow_PrimaryIdAttribute)
                || !string.Equals(row.cow_EntitySchemaName, request.Entity, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(row.cow_PhoneticFieldSchemaName, request.PhoneticField, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidPluginExecutionException(
                    "Filling match keys: " + request.Entity + "." + request.PhoneticField + " is not a configured match key.");
            }
            return new UpdatePhoneticFieldRequest
            {
                Entity = row.cow_EntitySchemaName,
                Field = row.cow_FieldSchemaName,
                PhoneticField = row.cow_PhoneticFieldSchemaName,
                AlternateField = row.cow_AlternateFieldSchemaName,
                IdField = row.cow_PrimaryIdAttribute,
                MetaphoneLanguage = row.cow_Language?.Value ?? request.MetaphoneLanguage,
                KeyType = row.cow_KeyType ?? 0,
                Region = row.cow_KeyRegion,
                Options = row.cow_KeyOptions,
                RefillAll = request.RefillAll,
                AfterId = request.AfterId,
                Take = request.Take
            };
        }

        /// <summary>
        /// When false, writes are sent one at a time instead of in
        /// ExecuteMultiple batches.
        /// </summary>
        public bool UseExecuteMultipleWrites { get; set; } = true;

        /// <summary>
        /// Updates records that are outstanding: the primary key is missing,
        /// or, when the match key has an alternate, the alternate is still
        /// empty. RefillAll walks every row with a source value, filled or
        /// not. Either way rows come in primary id order after AfterId (the
        /// client threads it from the previous response).
        ///
        /// The keys come from the match key encoder, with the synonym overlay
        /// where the key type uses it. An unsupported key type writes nothing.
        /// </summary>
        public UpdatePhoneticFieldResponse PerformUpdate(IOrganizationService orgService, UpdatePhoneticFieldRequest request)
        {
            var query = new QueryExpression(request.Entity);
            query.PageInfo = new PagingInfo { PageNumber = 1, Count = request.Take, ReturnTotalRecordCount = false };
            var extraFields = MatchKeyEncoder.ExtraFields(request.Options);
            // Region-based key types fold the region column into the composite;
            // read it from the source row, like a compound composite does.
            var region = MatchKeyEncoder.UsesRegionColumn(request.KeyType)
                ? MatchKeyEncoder.RegionField(request.Options) : null;
            query.ColumnSet = new ColumnSet(new[] { request.IdField, request.Field }
                .Concat(extraFields)
                .Concat(region == null ? new string[0] : new[] { region }).Distinct().ToArray());
            AddOutstandingCriteria(query, request.Field, request.PhoneticField, request.AlternateField, request.RefillAll);
            // Seek order by primary id, with the cursor the previous
            // batch last touched: stateless between calls, so the client
            // never has to sort or skip anything. Outstanding rows that get
            // no key, or whose write fails, are passed by the cursor too.
            query.AddOrder(request.IdField, OrderType.Ascending);
            if (request.AfterId.HasValue)
            {
                query.Criteria.AddCondition(request.IdField, ConditionOperator.GreaterThan, request.AfterId.Value);
            }
            var entities = orgService.RetrieveMultiple(query)?.Entities;
            if (entities == null)
            {
                return null;
            }
            // An unsupported key type writes no keys at all.
            if (!MatchKeyEncoder.IsSupported(request.KeyType, request.MetaphoneLanguage))
            {
                return null;
            }
            var lastId = entities.Count > 0 ? (Guid?)entities[entities.Count - 1][request.IdField] : null;
            var updatedCount = 0;
            var updates = new List<UpdateRequest>();
            var overlay = SynonymOverlay.Matters(request.KeyType) ? SynonymOverlay.Load(orgService) : null;
            foreach (var entity in entities)
            {
                var key = (string)entity[request.Field];
                if (extraFields.Length > 0)
                {
                    // Concatenate the extra fields onto the same search string
                    // for the key, keeping the encoder's separator.
                    key = MatchKeyEncoder.Compose(key, extraFields.Select(f =>
                        entity.Contains(f) ? entity[f] as string : null));
                }
                var pair = MatchKeyEncoder.Encode(request.KeyType,
                    MatchKeyEncoder.RegionFor(request.KeyType, request.Region, request.Options, entity),
                    request.Options, request.MetaphoneLanguage, key, overlay);
                var phonetic = pair?.Primary;
                if (!string.IsNullOrEmpty(phonetic))
                {
                    var updatedEntity = new Entity(request.Entity);
                    updatedEntity.Id = (Guid)entity[request.IdField];
                    updatedEntity[request.IdField] = entity[request.IdField];
                    updatedEntity[request.PhoneticField] = phonetic;
                    if (!string.IsNullOrWhiteSpace(request.AlternateField))
                    {
                        updatedEntity[request.AlternateField] = AlternatePhoneticColumn.ValueToStore(pair.Primary, pair.Alternate);
                    }
                    var updateRequest = new UpdateRequest { Target = updatedEntity };
                    Common.MakeQuiet(updateRequest);
                    updates.Add(updateRequest);
                }
            }
            updatedCount = Write(orgService, updates);

            return new UpdatePhoneticFieldResponse
            {
                UpdatedCount = updatedCount,
                Scanned = entities.Count,
                LastId = lastId
            };
        }

        /// <summary>
        /// Writes the batch. ExecuteMultiple with continue-on-error: one row
        /// that is locked or was deleted between the read and the write must
        /// not fail the others. Faulted items are counted as not-done.
        /// </summary>
        private int Write(IOrganizationService orgService, List<UpdateRequest> updates)
        {
            if (updates.Count == 0)
            {
                return 0;
            }
            if (UseExecuteMultipleWrites)
            {
                try
                {
                    return WriteAsBatch(orgService, updates);
                }
                catch (Exception)
                {
                    // The batch failed as a whole; fall back to writing the
                    // rows one at a time.
                }
            }
            return WriteOneAtATime(orgService, updates);
        }

        private static int WriteAsBatch(IOrganizationService orgService, List<UpdateRequest> updates)
        {
            var updatedCount = 0;
            for (var offset = 0; offset < updates.Count; offset += MaxExecuteMultipleBatchSize)
            {
                var size = Math.Min(MaxExecuteMultipleBatchSize, updates.Count - offset);
                var multiple = new ExecuteMultipleRequest
                {
                    Settings = new ExecuteMultipleSettings { ContinueOnError = true, ReturnResponses = false },
                    Requests = new OrganizationRequestCollection()
                };
                for (var i = offset; i < offset + size; i++)
                {
                    multiple.Requests.Add(updates[i]);
                }
                var response = (ExecuteMultipleResponse)orgService.Execute(multiple);
                var faulted = response.Responses == null ? 0
                    : response.Responses.Count(r => r.Fault != null);
                if (faulted == size && Common.ModernQuietWriteAvailable && response.Responses != null)
                {
                    // Every item of the batch failed: if a fault says the
                    // quiet flags were refused, the batch failed because of
                    // that refusal, not because of the rows. Strip and retry
                    // once.
                    var refused = response.Responses.Any(r =>
                        r.Fault != null && Common.IsQuietWriteRefusal(r.Fault.Message));
                    if (refused)
                    {
                        Common.ModernQuietWriteAvailable = false;
                        foreach (var update in updates)
                        {
                            Common.StripModernQuiet(update);
                        }
                        response = (ExecuteMultipleResponse)orgService.Execute(multiple);
                        faulted = response.Responses == null ? 0 : response.Responses.Count(r => r.Fault != null);
                    }
                }
                updatedCount += size - faulted;
            }
            return updatedCount;
        }

        private static int WriteOneAtATime(IOrganizationService orgService, List<UpdateRequest> updates)
        {
            var updatedCount = 0;
            foreach (var update in updates)
            {
                Common.ExecuteQuiet(orgService, update);
                updatedCount++;
            }
            return updatedCount;
        }

        #region Data Contracts

        [DataContract]
        public class GetTotalCountRequest
        {
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            [DataMember(Name = "idField")]
            public string IdField { get; set; }

            [DataMember(Name = "field")]
            public string Field { get; set; }

            [DataMember(Name = "phoneticField")]
            public string PhoneticField { get; set; }

            /// <summary>
            /// The match key's alternate column. When absent, only a missing
            /// primary counts as outstanding.
            /// </summary>
            [DataMember(Name = "alternateField")]
            public string AlternateField { get; set; }

            /// <summary>
            /// True for the re-fill-everything button: every row with a source
            /// value counts, filled or not, so the tool's progress total and
            /// the batches it later walks agree about what there is to do.
            /// </summary>
            [DataMember(Name = "refillAll")]
            public bool RefillAll { get; set; }
        }

        [DataContract]
        public class GetTotalCountResponse
        {
            [DataMember(Name = "count")]
            public int Count { get; set; }
        }

        [DataContract]
        public class UpdatePhoneticFieldRequest
        {
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            [DataMember(Name = "idField")]
            public string IdField { get; set; }

            /// <summary>The source field (search string) to encode.</summary>
            [DataMember(Name = "field")]
            public string Field { get; set; }

            /// <summary>The output column.</summary>
            [DataMember(Name = "phoneticField")]
            public string PhoneticField { get; set; }

            /// <summary>The match key's alternate output column.</summary>
            [DataMember(Name = "alternateField")]
            public string AlternateField { get; set; }

            /// <summary>Metaphone language (cow_Language option value).</summary>
            [DataMember(Name = "metaphoneLanguage")]
            public int MetaphoneLanguage { get; set; }

            /// <summary>
            /// The match key type (cow_KeyType option value).
            /// </summary>
            [DataMember(Name = "keyType")]
            public int KeyType { get; set; }

            /// <summary>
            /// The region setting for region-based key types (the match key's
            /// cow_KeyRegion).
            /// </summary>
            [DataMember(Name = "region")]
            public string Region { get; set; }

            /// <summary>
            /// The match key's cow_KeyOptions JSON.
            /// </summary>
            [DataMember(Name = "options")]
            public string Options { get; set; }

            /// <summary>
            /// Fill every row with a source value, not just the outstanding
            /// ones -- the on-demand Re-fill Everything recovery path.
            /// </summary>
            [DataMember(Name = "refillAll")]
            public bool RefillAll { get; set; }

            /// <summary>
            /// Resume point: only rows whose primary id is greater than this.
            /// Absent means start at the beginning.
            /// </summary>
            [DataMember(Name = "afterId")]
            public Guid? AfterId { get; set; }

            /// <summary>How many rows this batch may touch.</summary>
            [DataMember(Name = "take")]
            public int Take { get; set; }
        }

        [DataContract]
        public class UpdatePhoneticFieldResponse
        {
            [DataMember(Name = "updated_count")]
            public int UpdatedCount { get; set; }

            /// <summary>
            /// Rows read in this batch.
            /// </summary>
            [DataMember(Name = "scanned")]
            public int Scanned { get; set; }

            /// <summary>
            /// The id the next batch resumes after.
            /// </summary>
            [DataMember(Name = "lastId")]
            public Guid? LastId { get; set; }
        }

        #endregion
    }
}
