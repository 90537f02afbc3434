using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk.Messages;
using System.Threading;

namespace DuplicateDetection.Plugins.Operations
{
    public class FindDupesForRecordAndRuleOperation : BaseOperation
    {
        Dictionary<Guid, string> userNameCache = new Dictionary<Guid, string>();
        Dictionary<Guid, string> teamNameCache = new Dictionary<Guid, string>();

        private const int MaxTotalRetrySleepMs = 15000;
        private int retrySleptMs = 0;

        ///<summary> Whether the bulk-result rows are written in batches (CreateMultiple, falling back to
        ///    ExecuteMultiple where that message is unavailable) rather than one Create per row. </summary>
        public bool UseExecuteMultipleWrites { get; set; } = true;

        public const string BreakdownColumn = "cow_matchbreakdown";

        // cached: one lookup per run rather than one per duplicate row.
        private NotDuplicateSuppression suppression;

        // CreateMultiple ceiling; more detected duplicates than this become multiple writes.
        private const int BulkCreateBatchSize = 200;

        // ExecuteMultiple (CreateMultiple's own fallback path) allows at most 1000 requests per call.
        private const int MaxExecuteMultipleBatchSize = 1000;

        // CreateMultiple may be unsupported on the deployment; remember the miss for the run.
        private bool createMultipleUnsupported;

        public static List<DuplicateDetectionField> BulkFields(SerializedRule rule)
        {
            if (rule.Fields == null) return null;
            return rule.Fields.ToList();
        }

        public void FindDupesForRecordAndRule(PluginContext pluginContext, cow_duplicatedetectionoperation operation, IOrganizationServiceFactory serviceFactory, Guid initiatingUserId)
        {
            serviceFactory = new CachingServiceFactory(serviceFactory);
            // entityname^;^entityids^;^ruleId^;^bulkoperationid
            var requests = Regex.Split(operation.cow_Request ?? "", SplitCharacter);
            if (requests == null || requests.Length != 4) throw new InvalidPluginExecutionException("Invalid parameters: " + operation.cow_Request);

            var entityName = requests[0];
            var entityIds = new List<Guid>();
            foreach (var entityId in Regex.Split(requests[1], SplitCharacter2))
            {
                Guid id;
                if (!Guid.TryParse(entityId, out id)) throw new InvalidPluginExecutionException("Invalid parameters (entity id): " + operation.cow_Request);
                entityIds.Add(id);
            }
            Guid ruleId;
            if (!Guid.TryParse(requests[2], out ruleId)) throw new InvalidPluginExecutionException("Invalid parameters (rule id): " + operation.cow_Request);
            Guid bulkOperatationId;
            if (!Guid.TryParse(requests[3], out bulkOperatationId)) throw new InvalidPluginExecutionException("Invalid parameters (bulk operation id): " + operation.cow_Request);

            var dupeDetection = new DuplicateDetection(null);
            var dataContext = new DataContextNoLock(pluginContext.OrganizationServiceAsSystem);

            var rule = ConfigurationTransformer.SerializeRule(pluginContext.OrganizationServiceAsSystem, ruleId);
            var bulkFields = BulkFields(rule);

            // Phonetic stage state, built once per run.
            var phoneticMatchFields = EntityPhoneticExpander.GetConfiguration(pluginContext.OrganizationServiceAsSystem, entityName);
            var synonymOverlay = Helpers.MatchKeys.SynonymOverlay.Load(pluginContext.OrganizationServiceAsSystem);
            dupeDetection.Synonyms = synonymOverlay;

            var sourceColumns = new ColumnSet(rule.SourcePrimaryField, "statecode", "createdon", "createdby", "modifiedon");
            foreach (var phoneticField in phoneticMatchFields)
            {
                if (!string.IsNullOrWhiteSpace(phoneticField.FieldSchemaName))
                {
                    sourceColumns.AddColumn(phoneticField.FieldSchemaName);
                }

                var regionField = Helpers.MatchKeys.MatchKeyEncoder.UsesRegionColumn(phoneticField.KeyType)
                    ? Helpers.MatchKeys.MatchKeyEncoder.RegionField(phoneticField.Options)
                    : null;
                if (regionField != null && !sourceColumns.Columns.Contains(regionField))
                {
                    sourceColumns.AddColumn(regionField);
                }
            }
            if (!rule.OrganizationOwned) sourceColumns.AddColumn("ownerid");
            if (bulkFields != null)
            {
                foreach (var field in bulkFields)
                {
                    if (field.SourceField != rule.SourcePrimaryField)
                    {
                        sourceColumns.AddColumn(field.SourceField);
                    }
                }
            }

            // The bulk operation row, with its record filter and filtering view, is read as System.
            var recordIdsFilter = null as Guid[];
            var filteringViewFetchXml = null as string;
            var bulkOps = dataContext.cow_duplicatedetectionbulkoperationSet
                .Where(bo => bo.cow_duplicatedetectionbulkoperationId == bulkOperatationId)
                .Select(bo => new { bo.cow_RecordIdsFilter, bo.cow_FilteringViewId })
                .FirstOrDefault();
            if (bulkOps != null)
            {
                if (!string.IsNullOrWhiteSpace(bulkOps.cow_RecordIdsFilter))
                {
                    try
                    {
                        recordIdsFilter = bulkOps.cow_RecordIdsFilter.Split(';').Select(s => new Guid(s)).ToArray();
                    }
                    catch { } // malformed filter is treated as "no prefilter"
                }
                if (!string.IsNullOrWhiteSpace(bulkOps.cow_FilteringViewId))
                {
                    var viewId = Guid.Parse(bulkOps.cow_FilteringViewId);
                    filteringViewFetchXml = dupeDetection.GetViewGlobalOrPersonalFetchXml(pluginContext.OrganizationServiceAsSystem, viewId);
                    if (filteringViewFetchXml != null && FetchXmlUserScope.IsUserScoped(filteringViewFetchXml))
                    {
                        var scopeUserId = FetchXmlUserScope.ScopeUserForRun(pluginContext.OrganizationServiceAsSystem, bulkOperatationId, initiatingUserId);
                        if (scopeUserId != Guid.Empty)
                        {
                            filteringViewFetchXml = FetchXmlUserScope.ResolveToUser(filteringViewFetchXml, scopeUserId);
                        }
                    }
                }
            }

            retrySleptMs = 0; // bound these sleeps per invocation; the plugin instance is shared across operations
            var response = new StringBuilder();
            var first = true;
            // With batched writes, the Create calls are deferred and flushed in chunks once
            // the loop ends; otherwise each row is created as it is found.
            var resultRows = UseExecuteMultipleWrites ? new List<Entity>() : null;
            var duplicateRows = UseExecuteMultipleWrites ? new List<Entity>() : null;
            foreach (var entityId in entityIds)
            {
                var sourceEntity = RetrieveSourceEntity(pluginContext.OrganizationServiceAsSystem, entityName, rule.SourcePrimaryIdAttribute, entityId, sourceColumns);
                sourceEntity = EntityPhoneticExpander.Expand(sourceEntity, phoneticMatchFields, synonymOverlay);

                if (sourceEntity == null)
                {
                    // source deleted between selection and processing: skip it.
                    continue;
                }

                var dupeData = dupeDetection.ProcessRule(
                    sourceEntity,
                    sourceEntity,
                    "update",
                    serviceFactory,
                    initiatingUserId,
                    pluginContext.OrganizationServiceAsSystem,
                    dataContext,
                    rule,
                    bulkFields,
                    500,
                    false,
                    true,
                    recordIdsFilter,
                    filteringViewFetchXml);

                if (!first) response.Append(BaseOperation.SplitCharacter);
                first = false;

                var name = (sourceEntity.Attributes.ContainsKey(rule.SourcePrimaryField) ? sourceEntity[rule.SourcePrimaryField] as string : null) ?? "(null)";
                var sanitisedName = BaseOperation.SanitiseForDelimitedResponse(name);
                var isActive = !sourceEntity.Attributes.ContainsKey("statecode") || sourceEntity["statecode"] == null || ((OptionSetValue)sourceEntity["statecode"]).Value == 0;
                response.Append(entityId.ToString("N"));
                response.Append(BaseOperation.SplitCharacter2);
                response.Append(sanitisedName);
                response.Append(BaseOperation.SplitCharacter2);

                var matches = 0;
                var resultId = Guid.Empty;
                var suppressedCandidates = SuppressedCandidates(pluginContext, sourceEntity, rule, dupeData);
                if (dupeData != null && dupeData.RuleMet != null && dupeData.DupeCount > suppressedCandidates.Count)
                {
                    matches = dupeData.DupeCount - suppressedCandidates.Count;
                    var responseXml = XElement.Parse(dupeData.ResultXml);
                    var matchedGroupByCandidate = dupeData.MatchedGroupByCandidate;
                    var groupDescriptions = new Dictionary<int, string>();
                    var results = responseXml
                        .Elements("result")
                        .Select(result => new
                        {
                            Id = result.Element(rule.PrimaryIdAttribute) != null ? result.Element(rule.PrimaryIdAttribute).Value : "",
                            Name = result.Element(rule.TargetPrimaryField) != null ? result.Element(rule.TargetPrimaryField).Value : "",
                            StateCode = result.Element("statecode") != null ? result.Element("statecode").Value : "-1",
                            CreatedOn = DateTime.Parse(result.Element("createdon").Value),
                            CreatedBy = result.Element("createdby").Attribute("name").Value,
                            ModifiedOn = DateTime.Parse(result.Element("modifiedon").Value),
                            OwnerId = rule.OrganizationOwned ? "N/A" : result.Element("ownerid").Attribute("name").Value
                        })
                        .ToList();
                    var scoreByCandidate = dupeData.ScoreByCandidate;
                    var baseScore = dupeData.BaseScore;
                    var breakdownByCandidate = dupeData.BreakdownByCandidate;
                    var baseBreakdown = MatchBreakdownBuilder.Serialize(dupeData.BaseBreakdown);
                    // The breakdown is written only where the column exists.
                    var writeBreakdown = (baseBreakdown != null || (breakdownByCandidate != null && breakdownByCandidate.Count > 0))
                        && ColumnProbe.Exists(pluginContext.OrganizationServiceAsSystem, "cow_duplicatedetectionbulkduplicate", BreakdownColumn);
                    var maxMatchScore = 0;
                    foreach (var dupe in results)
                    {
                        if (suppressedCandidates.Contains(dupe.Id ?? "")) continue;
                        if (ScoreFor(dupe.Id, scoreByCandidate, baseScore) > maxMatchScore)
                        {
                            maxMatchScore = ScoreFor(dupe.Id, scoreByCandidate, baseScore);
                        }
                    }

                    resultId = Guid.NewGuid();
                    var resultRow = new cow_duplicatedetectionbulkresult
                    {
                        Id = resultId,
                        cow_DuplicateDetectionBulkOperationId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, bulkOperatationId),
                        cow_TypeName = sourceEntity.LogicalName,
                        cow_name = name,
                        cow_id = sourceEntity.Id.ToString("B"),
                        cow_Status = new OptionSetValue(isActive ? (int)cow_status.Active : (int)cow_status.Inactive),
                        cow_CreatedOn = ((DateTime?)sourceEntity["createdon"]).Value,
                        cow_CreatedBy = string.IsNullOrEmpty(((EntityReference)sourceEntity["createdby"]).Name) ? GetUserName(pluginContext, (EntityReference)sourceEntity["createdby"]) : ((EntityReference)sourceEntity["createdby"]).Name,
                        cow_ModifiedOn = ((DateTime?)sourceEntity["modifiedon"]).Value,
                        cow_Owner = rule.OrganizationOwned ? "N/A" : (string.IsNullOrEmpty(((EntityReference)sourceEntity["ownerid"]).Name) ? GetUserName(pluginContext, (EntityReference)sourceEntity["ownerid"]) : ((EntityReference)sourceEntity["ownerid"]).Name),
                        cow_MaxMatchScore = maxMatchScore,
                        cow_Truncated = dupeData.Truncated
                    };
                    if (resultRows != null) resultRows.Add(resultRow); else pluginContext.OrganizationService.Create(resultRow);
                    if (results != null)
                    {
                        foreach (var dupe in results)
                        {
                            if (suppressedCandidates.Contains(dupe.Id ?? "")) continue;
                            var duplicateRow = new cow_duplicatedetectionbulkduplicate
                            {
                                cow_DuplicateDetectionResultId = new EntityReference(cow_duplicatedetectionbulkresult.EntityLogicalName, resultId),
                                cow_TypeName = rule.TargetEntity,
                                cow_name = dupe.Name,
                                cow_ID = dupe.Id,
                                cow_Status = new OptionSetValue(dupe.StateCode == "0" || dupe.StateCode == "-1" ? (int)cow_status.Active : (int)cow_status.Inactive),
                                cow_CreatedOn = dupe.CreatedOn,
                                cow_CreatedBy = dupe.CreatedBy,
                                cow_ModifiedOn = dupe.ModifiedOn,
                                cow_Owner = dupe.OwnerId,
                                cow_MatchScore = ScoreFor(dupe.Id, scoreByCandidate, baseScore)
                            };
                            Guid dupeId;
                            int dupeGroup;
                            if (writeBreakdown)
                            {
                                var dupeBreakdown = BreakdownFor(dupe.Id, breakdownByCandidate, baseBreakdown);
                                if (dupeBreakdown != null)
                                {
                                    duplicateRow[BreakdownColumn] = dupeBreakdown;
                                }
                            }
                            if (matchedGroupByCandidate != null
                                && Guid.TryParse(dupe.Id, out dupeId)
                                && matchedGroupByCandidate.TryGetValue(dupeId, out dupeGroup))
                            {
                                duplicateRow.cow_MatchedGroup = dupeGroup;
                                if (!groupDescriptions.ContainsKey(dupeGroup))
                                {
                                    groupDescriptions[dupeGroup] = DuplicateDetection.DescribeMatchGroup(bulkFields, dupeGroup);
                                }
                                duplicateRow.cow_MatchedOn = groupDescriptions[dupeGroup];
                            }
                            if (duplicateRows != null) duplicateRows.Add(duplicateRow); else pluginContext.OrganizationService.Create(duplicateRow);
                        }
                    }
                }
                response.Append(matches); //number of matches
                response.Append(BaseOperation.SplitCharacter2);
                response.Append(resultId.ToString("N")); //Id of result that was created
                response.Append(BaseOperation.SplitCharacter2);
                response.Append(isActive ? cow_status.Active.ToString() : cow_status.Inactive.ToString());
            }
            // Flush the whole operation's write-backs once, outside the source loop.
            if (resultRows != null)
            {
                BulkCreate(pluginContext.OrganizationService, cow_duplicatedetectionbulkresult.EntityLogicalName, resultRows);
                BulkCreate(pluginContext.OrganizationService, cow_duplicatedetectionbulkduplicate.EntityLogicalName, duplicateRows);
            }
            operation.cow_Response = response.ToString();
        }

        ///<summary> Per-candidate breakdown: candidates without their own breakdown carry the base breakdown. </summary>
        public static string BreakdownFor(string candidateId, Dictionary<Guid, MatchBreakdown> breakdowns, string ruleBreakdown)
        {
            Guid id;
            MatchBreakdown per;
            if (breakdowns != null && Guid.TryParse(candidateId, out id) && breakdowns.TryGetValue(id, out per))
            {
                return MatchBreakdownBuilder.Serialize(per);
            }
            return ruleBreakdown;
        }

        // The score a given candidate earned, or ruleScore when no per-candidate score is known.
        private static int ScoreFor(string candidateId, Dictionary<Guid, int> scores, int ruleScore)
        {
            Guid id;
            int score;
            return scores != null && Guid.TryParse(candidateId, out id) && scores.TryGetValue(id, out score) ? score : ruleScore;
        }

        #region Dismissed-duplicate suppression
        ///<summary> A bulk candidate whose NotDuplicate key has been dismissed is omitted before
        ///    the bulk-result rows are written. </summary>
        private HashSet<string> SuppressedCandidates(PluginContext pluginContext, Entity entity, DuplicateDetectionRule rule, DuplicateDetection.DuplicateDetectionResult dupeDetectionResult)
        {
            var suppressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (dupeDetectionResult == null || dupeDetectionResult.RuleMet == null || string.IsNullOrEmpty(dupeDetectionResult.ResultXml))
            {
                return suppressed;
            }
            if (suppression == null)
            {
                suppression = new NotDuplicateSuppression(pluginContext.OrganizationServiceAsSystem);
            }
            var keyByCandidate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var result in XElement.Parse(dupeDetectionResult.ResultXml).Elements("result"))
            {
                var idElement = result.Element(rule.PrimaryIdAttribute);
                if (idElement == null) continue;
                var key = NotDuplicateKey.For(entity.LogicalName, entity.Id.ToString(), rule.TargetEntity, idElement.Value);
                if (key != null && !keyByCandidate.ContainsKey(idElement.Value))
                {
                    keyByCandidate[idElement.Value] = key;
                }
            }
            if (keyByCandidate.Count == 0)
            {
                return suppressed;
            }
            var hits = suppression.Suppressed(keyByCandidate.Values);
            foreach (var kv in keyByCandidate)
            {
                if (hits.Contains(kv.Value)) suppressed.Add(kv.Key);
            }
            return suppressed;
        }
        #endregion

        ///<summary> Creates records, chunked: one CreateMultiple per <see cref="BulkCreateBatchSize"/> records,
        ///    falling back to ExecuteMultiple when CreateMultiple is not supported on the deployment. </summary>
        private void BulkCreate(IOrganizationService service, string entityName, List<Entity> records)
        {
            if (records == null || records.Count == 0) return;

            for (var index = 0; index < records.Count; index += BulkCreateBatchSize)
            {
                var count = Math.Min(BulkCreateBatchSize, records.Count - index);
                var batch = records.GetRange(index, count);
                if (!createMultipleUnsupported)
                {
                    try
                    {
                        var request = new OrganizationRequest("CreateMultiple");
                        request["Targets"] = new EntityCollection(batch) { EntityName = entityName };
                        service.Execute(request);
                        continue;
                    }
                    catch (Exception ex) when (IsMessageUnsupported(ex))
                    {
                        createMultipleUnsupported = true; // fall through to ExecuteMultiple below
                    }
                }
                FlushCreatesViaExecuteMultiple(service, batch);
            }
        }

        ///<summary> ExecuteMultiple caps at <see cref="MaxExecuteMultipleBatchSize"/> requests per call. </summary>
        private void FlushCreatesViaExecuteMultiple(IOrganizationService service, List<Entity> records)
        {
            for (var index = 0; index < records.Count; index += MaxExecuteMultipleBatchSize)
            {
                var request = new ExecuteMultipleRequest
                {
                    Settings = new ExecuteMultipleSettings { ContinueOnError = false, ReturnResponses = false },
                    Requests = new OrganizationRequestCollection()
                };
                var count = Math.Min(MaxExecuteMultipleBatchSize, records.Count - index);
                foreach (var record in records.GetRange(index, count))
                {
                    request.Requests.Add(new CreateRequest { Target = record });
                }
                var response = (ExecuteMultipleResponse)service.Execute(request);
                if (response.IsFaulted)
                {
                    var faultResponse = response.Responses.FirstOrDefault(r => r.Fault != null);
                    var message = faultResponse != null && faultResponse.Fault != null ? faultResponse.Fault.Message : "Unknown error";
                    throw new InvalidPluginExecutionException("Bulk create (ExecuteMultiple) failed: " + message);
                }
            }
        }

        private static bool IsMessageUnsupported(Exception ex)
        {
            var message = ex.Message ?? "";
            if (message.IndexOf("CreateMultiple", StringComparison.OrdinalIgnoreCase) < 0) return false;
            return message.IndexOf("not supported", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("could not find", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("not registered", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("not recognized", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("cannot be found", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Delayed backoff for re-reading the source record on transient failures
        // (throttling, server busy, timeouts, SQL errors). A per-invocation sleep
        // budget bounds the total wait.
        private static readonly int[] RetryBackoffMs = new[] { 300, 800 };

        private Entity RetrieveSourceEntity(IOrganizationService service, string entityName, string idAttribute, Guid entityId, ColumnSet columns)
        {
            var attempt = columns;
            var stripped = false; // statecode absent: table without statecode
            var transientRetries = 0;
            while (true)
            {
                try
                {
                    var query = new QueryExpression(entityName) { NoLock = true, ColumnSet = attempt };
                    query.Criteria.AddCondition(idAttribute, ConditionOperator.Equal, entityId);
                    var entities = service.RetrieveMultiple(query);
                    return entities.Entities.Count > 0 ? entities.Entities[0] : null;
                }
                catch (Exception ex)
                {
                    if (!stripped && ex.Message != null && ex.Message.Contains("statecode"))
                    {
                        stripped = true;
                        attempt = ColumnsWithoutStateCode(columns);
                        continue;
                    }
                    if (IsTransient(ex) && transientRetries < RetryBackoffMs.Length && retrySleptMs < MaxTotalRetrySleepMs)
                    {
                        var sleep = Math.Min(RetryBackoffMs[transientRetries], MaxTotalRetrySleepMs - retrySleptMs);
                        Thread.Sleep(sleep);
                        retrySleptMs += sleep;
                        transientRetries++;
                        continue;
                    }
                    throw new InvalidPluginExecutionException(string.Format("Source retrieve failed for {0} {1:B}: {2}", entityName, entityId, ex.Message), ex);
                }
            }
        }

        private static ColumnSet ColumnsWithoutStateCode(ColumnSet columns)
        {
            var stripped = new ColumnSet();
            foreach (var column in columns.Columns)
            {
                if (!string.Equals(column, "statecode", StringComparison.OrdinalIgnoreCase)) stripped.AddColumn(column);
            }
            return stripped;
        }

        private static bool IsTransient(Exception ex)
        {
            if (ex is TimeoutException) return true;
            var fault = ex as System.ServiceModel.FaultException<OrganizationServiceFault>;
            if (fault != null && fault.Detail != null)
            {
                switch (fault.Detail.ErrorCode)
                {
                    case -2147015902: // platform throttling
                    case -2147015903:
                    case -2147015898: // server busy
                        return true;
                }
            }
            var message = ex.Message ?? "";
            return message.IndexOf("throttl", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("too many requests", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("rate limit", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Generic SQL error", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        
        #region Owner names
        private string GetUserName(PluginContext pluginContext, EntityReference ownerReference)
        {
            if (ownerReference.LogicalName == SystemUser.EntityLogicalName)
            {
                if (!userNameCache.ContainsKey(ownerReference.Id))
                {
                    var name = (from u in new DataContextNoLock(pluginContext.OrganizationServiceAsSystem).SystemUserSet
                                 where u.SystemUserId == ownerReference.Id
                                 select u.FullName).FirstOrDefault() ?? "???";
                    userNameCache.Add(ownerReference.Id, name);
                }
                return userNameCache[ownerReference.Id];
            }

            if (!teamNameCache.ContainsKey(ownerReference.Id))
            {
                var name = (from u in new DataContextNoLock(pluginContext.OrganizationServiceAsSystem).TeamSet
                            where u.TeamId == ownerReference.Id
                            select u.Name).FirstOrDefault() ?? "???";
                teamNameCache.Add(ownerReference.Id, name);
            }
            return teamNameCache[ownerReference.Id];
        }
        #endregion

        ///<summary> Run cache of organization services: the service bound for a given user id is
        ///    created once and reused for the rest of the run. </summary>
        private class CachingServiceFactory : IOrganizationServiceFactory
        {
            private readonly IOrganizationServiceFactory inner;
            private readonly Dictionary<Guid, IOrganizationService> cache = new Dictionary<Guid, IOrganizationService>();

            public CachingServiceFactory(IOrganizationServiceFactory inner)
            {
                this.inner = inner;
            }

            public IOrganizationService CreateOrganizationService(Guid? userId)
            {
                var key = userId ?? Guid.Empty;
                IOrganizationService service;
                if (!cache.TryGetValue(key, out service))
                {
                    service = inner.CreateOrganizationService(userId);
                    cache[key] = service;
                }
                return service;
            }
        }
    }
}
