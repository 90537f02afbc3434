/*
 * Runs bulk data quality jobs over one entity's records: counting, clearing scores, writing one
 * rule's results, filling missing scores, and evaluating every rule plus the score in one pass.
 * Each PluginContext entry method deserializes cow_Request and resolves the entity, id column or
 * rule from the saved rule configuration. It then calls the matching overload with the system
 * service and serializes that overload's result into cow_Response. The update overloads handle one
 * page of Take records per call. Updates are sent one by one or queued into a list that
 * ExecuteBatch sends in chunks.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.DataQualityRule;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Entity = Microsoft.Xrm.Sdk.Entity;
using QueryBase = Microsoft.Xrm.Sdk.Query.QueryBase;
using OrganizationRequest = Microsoft.Xrm.Sdk.OrganizationRequest;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// The class declares no fields of its own, so nothing carries over between calls except what a
    /// caller passes in, such as the owners cache.
    /// </summary>
    public class BulkDataQualityRuleFill : BaseOperation
    {
        /// <summary>
        /// ConfiguredScoreTable runs before jobParameters is dereferenced, and a null request gives
        /// it a null entity, so a missing request body fails there with the no-rules message. Only
        /// the per-rule mode, with none of the three count flags set, checks the rule result
        /// column, because the other modes never read it.
        /// </summary>
        public void GetTotalCount(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var jobParameters = JsonConvert.DeserializeObject<GetTotalCountRequest>(operation.cow_Request);
            // The entity and id column come from the configured rules; a requested id
            // column is checked against them.
            ConfiguredScoreTable(pluginContext.OrganizationServiceAsSystem, jobParameters?.Entity,
                jobParameters?.IdField, out var configuredEntity, out var configuredPrimaryId);
            jobParameters.Entity = configuredEntity;
            jobParameters.IdField = configuredPrimaryId;
            if (!jobParameters.CountNonEmptyScore && !jobParameters.CountAll && !jobParameters.CountMissingResults)
            {
                // The rule result column must belong to one of the entity's configured rules
                var ruleResultField = jobParameters.RuleResultField;
                // The match ignores case and skips rules with a blank result column. The
                // configured spelling then replaces the requested one, so "new_X" matching a
                // configured "new_x" becomes "new_x". A null or blank RuleResultField never
                // matches and ends in the exception below.
                var configuredField = DataQualityRuleConfigurationHelper.Get(pluginContext.OrganizationServiceAsSystem, configuredEntity)
                    .Select(r => r.RuleResultField)
                    .FirstOrDefault(f => !string.IsNullOrWhiteSpace(f) &&
                        string.Equals(f, ruleResultField, StringComparison.OrdinalIgnoreCase));
                if (configuredField == null)
                {
                    throw new InvalidPluginExecutionException(
                        $"'{ruleResultField}' is not a rule result column of {configuredEntity}.");
                }
                jobParameters.RuleResultField = configuredField;
            }
            var result = GetTotalCount(pluginContext.OrganizationServiceAsSystem, jobParameters);
            operation.cow_Response = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Counts every matching record rather than one page: the total is the Count of the
        /// collection that Common.GetAllWithPaging returns for the query. Entity and IdField are
        /// assumed to be resolved already, as the PluginContext overload does.
        /// </summary>
        public GetTotalCountResponse GetTotalCount(IOrganizationService orgService, GetTotalCountRequest request)
        {
            var entity = request.Entity;
            var idField = request.IdField;

            // Count by paging over the id column without locks
            var criteriaQuery = new QueryExpression(entity)
            {
                ColumnSet = new ColumnSet(idField),
                NoLock = true,
            };
            // Filter strategy (mutually exclusive): records with a score, records missing
            // any rule result, or records without a result for the given rule field.
            if (request.CountNonEmptyScore)
            {
                // CountNonEmptyScore takes precedence over the other flags, and CountAll is only
                // looked at when it is false, adding no condition. For example, CountAll true with
                // CountMissingResults true counts every record, because the else-if skips both
                // remaining branches.
                criteriaQuery.Criteria.AddCondition(ScoreFieldHelper.GetScoreFieldName(), ConditionOperator.NotNull);
            }
            else if (!request.CountAll)
            {
                if (request.CountMissingResults)
                {
                    // This is the same OR filter that PerformEntityCalculation uses for
                    // OnlyMissing, built from the entity's rules read again with the given
                    // service.
                    criteriaQuery.Criteria.AddFilter(
                        BuildMissingResultsFilter(DataQualityRuleConfigurationHelper.Get(orgService, request.Entity)));
                }
                else
                {
                    // Per-rule mode counts records that hold no stored value in RuleResultField.
                    criteriaQuery.Criteria.AddCondition(request.RuleResultField, ConditionOperator.Null);
                }
            }
            ConditionExpression inactiveFilter = null;
            // Without ActiveOnlyPerScoreConfig, inactive records are always counted. With it, they
            // are counted only when the entity's score configuration opts in.
            if (request.ActiveOnlyPerScoreConfig && !IncludeInactiveRecords(orgService, request.Entity))
            {
                inactiveFilter = new ConditionExpression("statecode", ConditionOperator.Equal, 0); // Active only
                criteriaQuery.Criteria.AddCondition(inactiveFilter);
            }
            int total;
            // The exception filter catches only when the statecode condition was added, and then
            // retries once without it. A table that rejects the condition is still counted,
            // inactive rows included. If no condition was added, or the retry also fails, the
            // exception propagates.
            try
            {
                total = Common.GetAllWithPaging(criteriaQuery, orgService).Count;
            }
            catch when (inactiveFilter != null)
            {
                criteriaQuery.Criteria.Conditions.Remove(inactiveFilter);
                total = Common.GetAllWithPaging(criteriaQuery, orgService).Count;
            }
            return new GetTotalCountResponse() { Count = total };
        }

        /// <summary>
        /// Resolves the entity/id pair a bulk operation runs against from the entity's
        /// configured data quality rules. A requested id column must name the configured
        /// one; the returned configuration is what the operation addresses.
        /// </summary>
        public static void ConfiguredScoreTable(IOrganizationService systemService,
            string requestedEntity, string requestedPrimaryId,
            out string entity, out string primaryId)
        {
            // A blank entity name yields an empty array instead of a lookup, so it reaches the
            // same "no active data quality rules" error. The first rule whose entity matches,
            // ignoring case, and that has an id column wins. Rules with a blank id column are
            // passed over.
            var configured = (string.IsNullOrWhiteSpace(requestedEntity)
                    ? new DataQualityRuleConfig[0]
                    : DataQualityRuleConfigurationHelper.Get(systemService, requestedEntity))
                .FirstOrDefault(r => string.Equals(r.Entity, requestedEntity, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(r.PrimaryIdAttribute));
            if (configured == null)
            {
                throw new InvalidPluginExecutionException($"'{requestedEntity}' has no active data quality rules.");
            }
            // A blank requested id column is accepted and replaced by the configured one. A
            // non-blank one must equal it, ignoring case.
            if (!string.IsNullOrWhiteSpace(requestedPrimaryId) &&
                !string.Equals(requestedPrimaryId, configured.PrimaryIdAttribute, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidPluginExecutionException(
                    $"'{requestedPrimaryId}' is not the id column of {configured.Entity}.");
            }
            // The out values carry the configuration's own spelling, which is why every caller
            // overwrites its request fields with them.
            entity = configured.Entity;
            primaryId = configured.PrimaryIdAttribute;
        }

        // The rule configuration carried by the request is replaced by the saved rule read
        // in-service. A requested rule that cannot be read is rejected.
        public static DataQualityRuleConfig ConfiguredRule(IOrganizationService systemService,
            Guid userId, DataQualityRuleConfig requested)
        {
            // Only the RuleId of the requested configuration is used, and every other field it
            // carries is discarded in favour of the saved rule. A null request or an empty RuleId
            // skips the lookup and falls into the rejection below.
            var configured = requested == null || requested.RuleId == Guid.Empty ? null : DataQualityRuleConfigurationHelper.Get(systemService, requested.RuleId);
            // The saved rule must name an entity, an id column and a result column, because
            // PerformUpdate builds its query and its writes from these three.
            if (configured == null || string.IsNullOrWhiteSpace(configured.Entity) ||
                string.IsNullOrWhiteSpace(configured.PrimaryIdAttribute) ||
                string.IsNullOrWhiteSpace(configured.RuleResultField))
            {
                throw new InvalidPluginExecutionException(
                    "Checking records: the request does not name an active, saved data quality rule.");
            }
            // Write access to the rule is enough on its own. Without it,
            // DqaRoles.RequireAdminOrBulkOperator is called before the saved rule is returned.
            if (!CanEditRule(systemService, userId, configured.RuleId))
            {
                // Users who cannot edit the rule need the admin or bulk operator role
                DqaRoles.RequireAdminOrBulkOperator(systemService, userId,
                    "Checking records with a data quality rule you cannot edit");
            }
            return configured;
        }

        /// <summary>True if the user holds Write on that rule. Fails closed: any error
        /// retrieving access rights returns false.</summary>
        public static bool CanEditRule(IOrganizationService systemService, Guid userId, Guid ruleId)
        {
            // An empty user id returns false without calling the service.
            if (userId == Guid.Empty) return false;
            try
            {
                var access = (RetrievePrincipalAccessResponse)systemService.Execute(
                    new RetrievePrincipalAccessRequest
                    {
                        Principal = new EntityReference("systemuser", userId),
                        Target = new EntityReference("cow_dataqualityrule", ruleId)
                    });
                // The mask test needs the WriteAccess bit. Rights such as Read alone give false.
                return (access.AccessRights & AccessRights.WriteAccess) == AccessRights.WriteAccess;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The role check runs before the configuration check, and the resolved entity and id
        /// column overwrite the request's values before the overload runs.
        /// </summary>
        public void ClearDataQualityScore(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var jobParameters = JsonConvert.DeserializeObject<ClearDataQualityScoreRequest>(operation.cow_Request);
            DqaRoles.RequireAdminOrBulkOperator(pluginContext.OrganizationServiceAsSystem,
                pluginContext.InitiatingUserId, "Clearing data quality scores");
            ConfiguredScoreTable(pluginContext.OrganizationServiceAsSystem, jobParameters?.Entity,
                jobParameters?.PrimaryIdAttribute, out var configuredEntity, out var configuredPrimaryId);
            jobParameters.Entity = configuredEntity;
            jobParameters.PrimaryIdAttribute = configuredPrimaryId;
            var updatedCount = ClearDataQualityScore(pluginContext.OrganizationServiceAsSystem, jobParameters);
            operation.cow_Response = JsonConvert.SerializeObject(new UpdateDataQualityRuleResponse() { UpdatedCount = updatedCount });
        }

        /// <summary>
        /// Clears one page: the first Take records that still have a score. Cleared records leave
        /// the NotNull filter, so repeating the call at page 1 reaches the next ones. Example:
        /// 2,500 scored records with Take 1,000 return 1,000, 1,000, 500, then 0 once none remain.
        /// </summary>
        public int ClearDataQualityScore(IOrganizationService orgService, ClearDataQualityScoreRequest request, bool useBatch = false)
        {
            var query = new QueryExpression(request.Entity)
            {
                PageInfo = new PagingInfo() { PageNumber = 1, Count = request.Take, ReturnTotalRecordCount = false },
                ColumnSet = new ColumnSet(request.PrimaryIdAttribute),
            };
            var scorefield = ScoreFieldHelper.GetScoreFieldName();
            query.Criteria.AddCondition(scorefield, ConditionOperator.NotNull);
            var entcollection = orgService.RetrieveMultiple(query)?.Entities;
            // A null response or entity collection counts as nothing to clear, and returns 0.
            if (entcollection is null) return 0;


            // Execute multiple orgrequests at once to reduce the amount of requests
            if (useBatch)
            {
                // ContinueOnError false stops the batch at its first failing update.
                // ReturnResponses false means no per-request results come back.
                ExecuteMultipleRequest batchUpdateRequest = new ExecuteMultipleRequest()
                {
                    Requests = new OrganizationRequestCollection(),
                    Settings = new ExecuteMultipleSettings() { ContinueOnError = false, ReturnResponses = false }
                };
                foreach (var entity in entcollection)
                {
                    // Each update carries only the id and the nulled score, so no other column of
                    // the record is written.
                    var record = new Entity(request.Entity);
                    record[request.PrimaryIdAttribute] = entity[request.PrimaryIdAttribute];
                    record[scorefield] = null; // Setting score to null forces a calculation
                    var updateRequest = new Microsoft.Xrm.Sdk.Messages.UpdateRequest() { Target = record };
                    Common.MakeQuiet(updateRequest);
                    batchUpdateRequest.Requests.Add(updateRequest);
                }
                // An empty page sends no request.
                if (batchUpdateRequest.Requests.Count > 0) orgService.Execute(batchUpdateRequest);
            }
            else
            {
                foreach (var entity in entcollection)
                {
                    var record = new Entity(request.Entity);
                    record[request.PrimaryIdAttribute] = entity[request.PrimaryIdAttribute];
                    record[scorefield] = null; // Setting score to null forces a calculation
                    var updateRequest = new Microsoft.Xrm.Sdk.Messages.UpdateRequest() { Target = record };
                    Common.MakeQuiet(updateRequest);
                    // Without batching, each update is its own service call. A failure throws out
                    // of the loop and leaves the earlier records of the page already cleared.
                    orgService.Execute(updateRequest);
                }
            }
            // Returns the number of records retrieved, which equals the number updated when no
            // call throws.
            return entcollection.Count;
        }

        /// <summary>
        /// No role check is made here directly. ConfiguredRule applies the write-access-or-role
        /// rule while it swaps in the saved rule.
        /// </summary>
        public void PerformUpdate(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // A throwaway owners cache for this job
            var ownersCache = new Dictionary<string, EntityReference>();
            var jobParameters = JsonConvert.DeserializeObject<UpdateDataQualityRuleResultRequest>(operation.cow_Request);
            // The rule configuration the calculation runs with is re-read here
            jobParameters.RuleConfig = ConfiguredRule(pluginContext.OrganizationServiceAsSystem,
                pluginContext.InitiatingUserId, jobParameters?.RuleConfig);
            var response = PerformUpdate(pluginContext.OrganizationServiceAsSystem, jobParameters, ownersCache);
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Evaluates one rule over one page, writes its result, and then updates each written
        /// record's score. With Recalculate, it walks all records in ascending id order after
        /// AfterId and returns LastId. Without it, it takes records whose result for this rule is
        /// null, so written records leave the filter and the next call reads page 1 again.
        /// </summary>
        public UpdateDataQualityRuleResponse PerformUpdate(IOrganizationService orgService, UpdateDataQualityRuleResultRequest request, Dictionary<string, EntityReference> ownersCache, bool useBatch = false)
        {
            var ruleConfig = request.RuleConfig;
            // modifiedon is read because Calculate receives it. A record without it falls back to
            // the current UTC time in the loop below.
            var query = new QueryExpression(ruleConfig.Entity)
            {
                PageInfo = new PagingInfo() { PageNumber = 1, Count = request.Take, ReturnTotalRecordCount = false },
                ColumnSet = new ColumnSet(ruleConfig.PrimaryIdAttribute, "modifiedon"),
            };
            // Fields to calculate
            if (ruleConfig.IsFieldValueBasedRule)
            {
                query.ColumnSet.AddColumn(ruleConfig.Field);
            }
            // Extra fields required for validation/formula/mandatory
            foreach (var field in ruleConfig.ExtraFields)
            {
                // Each column is added only when the set does not already hold that exact name.
                if (!query.ColumnSet.Columns.Contains(field)) query.ColumnSet.AddColumn(field);
            }
            // Source field of the conditional activation filter
            if (ruleConfig.HasOnlyForFieldFilter && !string.IsNullOrWhiteSpace(ruleConfig.OnlyForFieldSchemaName)
                && !query.ColumnSet.Columns.Contains(ruleConfig.OnlyForFieldSchemaName))
                query.ColumnSet.AddColumn(ruleConfig.OnlyForFieldSchemaName);
            // Ownership scopes need the record owner
            if (ruleConfig.OnlyForBusinessUnitId != null || ruleConfig.OnlyForTeamId != null)
            {
                if (!query.ColumnSet.Columns.Contains("ownerid")) query.ColumnSet.AddColumn("ownerid");
            }
            // Batch processing
            if (request.Recalculate)
            {
                if (request.AfterId != null)
                {
                    // Keyset paging: this condition plus the ascending order resume strictly after
                    // the previous page's last id. Example: Take 500 with AfterId X returns the
                    // next 500 ids greater than X, and the 500th becomes LastId.
                    query.Criteria.AddCondition(ruleConfig.PrimaryIdAttribute, ConditionOperator.GreaterThan, request.AfterId.Value);
                }
                query.AddOrder(ruleConfig.PrimaryIdAttribute, OrderType.Ascending);
            }
            else
            {
                query.Criteria.AddCondition(ruleConfig.RuleResultField, ConditionOperator.Null);
            }

            // Loop over each record and update result field for the current rule and record
            var allRules = DataQualityRuleConfigurationHelper.Get(orgService, ruleConfig.Entity);
            // The other rules' result columns are added so the row passed to UpdateScore carries
            // every rule's result, not just this one.
            AddRuleResultFields(query, ruleConfig, orgService, allRules);
            var entities = orgService.RetrieveMultiple(query)?.Entities;
            // A null response returns null, not a response object, so the PluginContext overload
            // then serializes null into cow_Response.
            if (entities is null) return null;


            // Calculator shared by all records of this page
            var calculator = new DataQualityRuleResultCalculator(orgService);
            // To group all remaining calculation updates in a batch cache
            List<OrganizationRequest> batchUpdates = useBatch ? new List<OrganizationRequest>() : null;


            // Warm the lookup state cache with the lookup targets of this rule
            PrefetchLookupTargets(calculator, new[] { ruleConfig }, entities);
            // Records whose result is written in this call
            var writtenCount = 0;


            foreach (var item in entities)
            {
                // The timestamp comes from the page itself, so no extra retrieve is made per
                // record.
                var modified = item.GetAttributeValue<DateTime?>("modifiedon") ?? DateTime.UtcNow;

                // Only field-value based rules read a value. Field was added to the column set
                // above for exactly these rules.
                var value = ruleConfig.IsFieldValueBasedRule
                    ? calculator.ValueReader.Read(item, null, item.Id, ruleConfig.Entity, ruleConfig.Field, false)
                    : null;

                DataQualityRuleCalculationResult ruleResult;
                // A failing calculation skips the record: nothing is written and it is not
                // counted. In the null-result mode, that record stays in the filter for later
                // calls.
                try
                {
                    // item carries the row image, so the calculation reads the values it holds
                    ruleResult = calculator.Calculate(ruleConfig, item.Id, modified, value, null, ownersCache, item);
                }
                catch (Exception)
                {
                    // Continue with the next record
                    continue;
                }
                // A null result or DoNotUpdate skips both the result write and the score update for this record.
                if (ruleResult is null || ruleResult.DoNotUpdate) continue;
                // writtenCount includes records whose result is only queued in the batch and not
                // yet sent.
                writtenCount++;

                // And update record
                var record = new Entity(ruleConfig.Entity);
                record[ruleConfig.PrimaryIdAttribute] = item[ruleConfig.PrimaryIdAttribute];
                // The result's integer value is stored as the option set value.
                var newValue = new OptionSetValue((int)ruleResult.Result);
                record[ruleConfig.RuleResultField] = newValue;
                // The in-memory row is updated too, so the score computed from it below sees the
                // new result and not the old one.
                item[ruleConfig.RuleResultField] = newValue;
                var updateRequest = new Microsoft.Xrm.Sdk.Messages.UpdateRequest() { Target = record };
                Common.MakeQuiet(updateRequest);
                // With batching, the result update is queued and UpdateScore receives the same
                // list. Without it, the update is sent now and UpdateScore receives null.
                if (useBatch)
                {
                    batchUpdates.Add(updateRequest);
                }
                else
                {
                    orgService.Execute(updateRequest);
                }

                // Update Score, reusing the entity already fetched above
                DataQualityScoreUpdater.UpdateScore(orgService, null, ruleConfig.Entity,
                    item.Id, allRules, item, ownersCache, batchUpdates);
            }


            // Execute multiple orgrequests at once to reduce the amount of requests
            ExecuteBatch(orgService, batchUpdates);

            // Prepare response to start next job
            var response = new UpdateDataQualityRuleResponse()
            {
                // Without Recalculate, skipped records stay in the filter, so only written ones count
                UpdatedCount = request.Recalculate ? entities.Count : writtenCount,
                LastId = request.Recalculate && entities.Count > 0 ? entities[entities.Count - 1].Id : (Guid?)null
            };
            // In recalculate mode, LastId is the highest id of the page, to be passed back as
            // AfterId. An empty page returns count 0 and a null LastId.
            return response;
        }

        /// <summary>
        /// Sends queued requests in list order, in chunks. Example: 2,350 requests become calls of
        /// 1,000, 1,000 and 350. A null or empty list, as passed when useBatch is false, sends
        /// nothing.
        /// </summary>
        private static void ExecuteBatch(IOrganizationService orgService, List<OrganizationRequest> batch)
        {
            if (batch == null || batch.Count == 0) return;
            // ExecuteMultiple accepts at most 1,000 requests per call
            const int maxRequests = 1000;
            for (int offset = 0; offset < batch.Count; offset += maxRequests)
            {
                ExecuteMultipleRequest batchUpdateRequest = new ExecuteMultipleRequest()
                {
                    Requests = new OrganizationRequestCollection(),
                    Settings = new ExecuteMultipleSettings() { ContinueOnError = false, ReturnResponses = false }
                };
                foreach (var request in batch.Skip(offset).Take(maxRequests))
                {
                    batchUpdateRequest.Requests.Add(request);
                }
                // Chunks are sent one after another, and with ContinueOnError false each chunk
                // stops at its first failing request.
                orgService.Execute(batchUpdateRequest);
            }
        }

        /// <summary>
        /// Follows the same role-check-then-resolve shape as ClearDataQualityScore. The response
        /// reuses UpdateDataQualityRuleResponse and sets only UpdatedCount.
        /// </summary>
        public void PerformScoreUpdate(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var jobParameters = JsonConvert.DeserializeObject<UpdateDataQualityScoreRequest>(operation.cow_Request);
            DqaRoles.RequireAdminOrBulkOperator(pluginContext.OrganizationServiceAsSystem,
                pluginContext.InitiatingUserId, "Recalculating data quality scores");
            ConfiguredScoreTable(pluginContext.OrganizationServiceAsSystem, jobParameters?.Entity,
                jobParameters?.PrimaryIdAttribute, out var configuredEntity, out var configuredPrimaryId);
            jobParameters.Entity = configuredEntity;
            jobParameters.PrimaryIdAttribute = configuredPrimaryId;
            var updatedCount = PerformScoreUpdate(pluginContext.OrganizationServiceAsSystem, jobParameters);
            operation.cow_Response = JsonConvert.SerializeObject(new UpdateDataQualityRuleResponse() { UpdatedCount = updatedCount });
        }

        /// <summary>
        /// Fills in scores for one page of records whose score is null. The return value is the
        /// number of records retrieved, not the number of scores that changed.
        /// </summary>
        public int PerformScoreUpdate(IOrganizationService orgService, UpdateDataQualityScoreRequest request, bool useBatch = false)
        {
            // A fresh owners cache is built for each call, whereas the PerformUpdate overload
            // takes its cache from the caller.
            var ownersCache = new Dictionary<string, EntityReference>();
            var query = new QueryExpression(request.Entity)
            {
                PageInfo = new PagingInfo() { PageNumber = 1, Count = request.Take, ReturnTotalRecordCount = false },
                ColumnSet = new ColumnSet(request.PrimaryIdAttribute),
            };
            var scorefield = ScoreFieldHelper.GetScoreFieldName();
            query.Criteria.AddCondition(scorefield, ConditionOperator.Null); // Only calculate when null

            // Retrieve the ruleset once, then read each rule's result field per record
            var allRules = DataQualityRuleConfigurationHelper.Get(orgService, request.Entity);
            // Every rule's result column is read, so UpdateScore gets the full set on the row
            // image.
            foreach (var item in allRules)
            {
                if (!query.ColumnSet.Columns.Contains(item.RuleResultField)) query.ColumnSet.AddColumn(item.RuleResultField);
            }


            var entities = orgService.RetrieveMultiple(query)?.Entities;
            if (entities is null) return 0;

            // Execute multiple orgrequests at once to reduce the amount of requests
            var batchUpdates = useBatch ? new List<OrganizationRequest>() : null;
            foreach (var item in entities)
            {
                // The retrieved page is both the record image and the owner fallback.
                DataQualityScoreUpdater.UpdateScore(orgService, null, request.Entity,
                    item.Id, allRules, item, ownersCache, batchUpdates);
            }

            // Any queued score updates are sent after the loop, in chunks.
            ExecuteBatch(orgService, batchUpdates);
            return entities.Count;
        }

        public void PerformEntityCalculation(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var jobParameters = JsonConvert.DeserializeObject<EntityCalculationRequest>(operation.cow_Request);
            DqaRoles.RequireAdminOrBulkOperator(pluginContext.OrganizationServiceAsSystem,
                pluginContext.InitiatingUserId, "Calculating data quality");
            // The entity and id column come from the configured rules; a requested id
            // column is checked against them.
            ConfiguredScoreTable(pluginContext.OrganizationServiceAsSystem, jobParameters?.Entity,
                jobParameters?.PrimaryIdAttribute, out var configuredEntity, out var configuredPrimaryId);
            jobParameters.Entity = configuredEntity;
            jobParameters.PrimaryIdAttribute = configuredPrimaryId;
            // A new owners cache is created for this call only.
            var response = PerformEntityCalculation(pluginContext.OrganizationServiceAsSystem, jobParameters, new Dictionary<string, EntityReference>());
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Evaluates every rule of the entity on one page and writes, per record, a single update
        /// holding only the changed rule results and score. Pages are ordered by id and resume
        /// after AfterId. An empty page marks the whole entity as finished.
        /// </summary>
        public EntityCalculationResponse PerformEntityCalculation(IOrganizationService orgService,
            EntityCalculationRequest request, Dictionary<string, EntityReference> ownersCache,
            bool useBatch = false)
        {
            var response = new EntityCalculationResponse() { ProcessedCount = 0 };
            var allRules = DataQualityRuleConfigurationHelper.Get(orgService, request.Entity);
            // An entity with no rules returns ProcessedCount 0 and a null LastId without querying
            // records or clearing any flag.
            if (allRules.Length == 0) return response;
            var scoreField = ScoreFieldHelper.GetScoreFieldName();


            // The stored score is read so that an unchanged score is not written again.
            var query = new QueryExpression(request.Entity)
            {
                PageInfo = new PagingInfo() { PageNumber = 1, Count = request.Take, ReturnTotalRecordCount = false },
                ColumnSet = new ColumnSet(request.PrimaryIdAttribute, "modifiedon", scoreField),
            };
            query.AddOrder(request.PrimaryIdAttribute, OrderType.Ascending);
            var needsOwnerRetrieval = false;
            foreach (var rule in allRules)
            {
                // Result field always; the rule's field only for field-value based rules
                if (!query.ColumnSet.Columns.Contains(rule.RuleResultField)) query.ColumnSet.AddColumn(rule.RuleResultField);
                if (rule.IsFieldValueBasedRule && !query.ColumnSet.Columns.Contains(rule.Field))
                    query.ColumnSet.AddColumn(rule.Field);
                foreach (var field in rule.ExtraFields)
                {
                    if (!query.ColumnSet.Columns.Contains(field)) query.ColumnSet.AddColumn(field);
                }
                // Source field of the conditional activation filter
                if (rule.HasOnlyForFieldFilter && !query.ColumnSet.Columns.Contains(rule.OnlyForFieldSchemaName))
                    query.ColumnSet.AddColumn(rule.OnlyForFieldSchemaName);
                // One scoped rule is enough to fetch ownerid for every record of the page.
                if (rule.OnlyForBusinessUnitId != null || rule.OnlyForTeamId != null)
                    needsOwnerRetrieval = true;
            }
            if (needsOwnerRetrieval && !query.ColumnSet.Columns.Contains("ownerid"))
                query.ColumnSet.AddColumn("ownerid");
            if (request.AfterId != null)
            {
                query.Criteria.AddCondition(request.PrimaryIdAttribute, ConditionOperator.GreaterThan, request.AfterId.Value);
            }
            if (request.OnlyMissing)
            {
                // The OR filter keeps records with any missing result or a missing score. The
                // per-rule check in the loop then skips rules that already hold a result on those
                // records.
                query.Criteria.AddFilter(BuildMissingResultsFilter(allRules));
            }
            // Inactive filter with fallback: retry without it when the table rejects the condition
            ConditionExpression inactiveFilter = null;
            // Unlike GetTotalCount, the active-only condition here is not optional per request: it
            // applies whenever the score configuration does not include inactive records.
            if (!IncludeInactiveRecords(orgService, request.Entity))
            {
                inactiveFilter = new ConditionExpression("statecode", ConditionOperator.Equal, 0);
                query.Criteria.AddCondition(inactiveFilter);
            }
            EntityCollection records;
            // This uses the same fallback as GetTotalCount: one retry without statecode, and only
            // when that condition was added.
            try
            {
                records = orgService.RetrieveMultiple(query);
            }
            catch when (inactiveFilter != null)
            {
                query.Criteria.Conditions.Remove(inactiveFilter);
                records = orgService.RetrieveMultiple(query);
            }
            var entities = records?.Entities;
            // An empty page also occurs when OnlyMissing leaves nothing after AfterId, and the
            // flag is cleared in that case too.
            if (entities is null || entities.Count == 0)
            {
                // The whole entity is finished: clear the rules' existing-data-update flag
                ClearExistingDataUpdateRequired(orgService, request.Entity);
                return response;
            }

            var calculator = new DataQualityRuleResultCalculator(orgService);
            List<OrganizationRequest> batchUpdates = useBatch ? new List<OrganizationRequest>() : null;

            // Warm the lookup state cache with this page's lookup targets before the per-record loop
            PrefetchLookupTargets(calculator, allRules, entities);

            foreach (var item in entities)
            {
                var modified = item.GetAttributeValue<DateTime?>("modifiedon") ?? DateTime.UtcNow;
                var entityUpdated = new Entity(request.Entity);
                entityUpdated[request.PrimaryIdAttribute] = item.Id;
                // Ownership scopes use the record owner from the page
                var owner = item.GetAttributeValue<EntityReference>("ownerid");
                foreach (var rule in allRules)
                {
                    // This is the value stored before this pass, used both for the OnlyMissing
                    // skip and for change detection.
                    var currentValue = item.GetAttributeValue<OptionSetValue>(rule.RuleResultField);
                    // Honor OnlyMissing: skip rules that already have a result
                    if (request.OnlyMissing && currentValue != null) continue;
                    DataQualityRuleCalculationResult ruleResult;
                    // A failing rule is skipped for this record only. Its stored result stays and
                    // the remaining rules still run.
                    try
                    {
                        var value = rule.IsFieldValueBasedRule
                            ? calculator.ValueReader.Read(item, null, item.Id, request.Entity, rule.Field, false) : null;
                        ruleResult = calculator.Calculate(rule, item.Id, modified, value, owner, ownersCache, item);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (ruleResult is null) continue;
                    var newValue = new OptionSetValue((int)ruleResult.Result);
                    // The row is updated before the DoNotUpdate check, so the score below counts
                    // the new result even when it is not written back.
                    item[rule.RuleResultField] = newValue;
                    if (ruleResult.DoNotUpdate) continue;

                    // Write back only rule results that changed
                    if (currentValue == null || currentValue.Value != newValue.Value)
                        entityUpdated[rule.RuleResultField] = newValue;
                }

                // Recompute the score from the freshly classified row
                var scoreComputed = DataQualityScoreUpdater.ComputeScore(allRules, item);
                // A null computed score leaves the stored score untouched. Otherwise it is written
                // only when it differs from the value read with the page, and a stored null counts
                // as different.
                if (scoreComputed != null && scoreComputed != item.GetAttributeValue<int?>(scoreField))
                {
                    entityUpdated[scoreField] = scoreComputed;
                }
                // The id column is always present, so more than one attribute means at least one
                // result or the score changed. Records with nothing changed get no request.
                if (entityUpdated.Attributes.Count > 1)
                {
                    var updateRequest = new Microsoft.Xrm.Sdk.Messages.UpdateRequest() { Target = entityUpdated };
                    Common.MakeQuiet(updateRequest);
                    if (batchUpdates != null) batchUpdates.Add(updateRequest); else orgService.Execute(updateRequest);
                }
            }
            // ProcessedCount is the page size, including records where nothing changed. LastId is
            // the page's highest id, to be sent as the next AfterId.
            ExecuteBatch(orgService, batchUpdates);

            // Prepare return values for job ending or next job start
            return new EntityCalculationResponse()
            {
                ProcessedCount = entities.Count,
                LastId = entities[entities.Count - 1].Id
            };
        }

        // Clears the existing-data-update flag of the entity's active rules after a
        // completed recalculation job. Best effort.
        private static void ClearExistingDataUpdateRequired(IOrganizationService orgService, string entity)
        {
            // Any failure, whether in the query or in one update, is swallowed. Flags updated
            // before it stay cleared and the rest keep their value.
            try
            {
                var q = new QueryExpression("cow_dataqualityrule")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_dataqualityruleid"),
                };
                q.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, entity);
                q.Criteria.AddCondition("cow_existingdataupdaterequired", ConditionOperator.Equal, true);
                // Only active rules of this entity that still carry the flag are selected.
                q.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
                var rows = orgService.RetrieveMultiple(q).Entities;
                foreach (var rule in rows)
                {
                    var r = new Entity("cow_dataqualityrule", rule.Id);
                    // Each rule gets its own update, carrying only the flag.
                    r["cow_existingdataupdaterequired"] = false;
                    var upd = new Microsoft.Xrm.Sdk.Messages.UpdateRequest() { Target = r };
                    Common.MakeQuiet(upd);
                    orgService.Execute(upd);
                }
            }
            catch
            {
                // Best effort
            }
        }

        private static bool IncludeInactiveRecords(IOrganizationService orgService, string entity)
        {
            // Best effort by design: an unreadable score config defaults every entity to
            // active-only records. Not fatal for the job.
            try
            {
                // TopCount 1 means that if several configuration rows name the entity, whichever
                // row the service returns first decides.
                var q = new QueryExpression("cow_dataqualityscoreconfig")
                {
                    TopCount = 1,
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_includeinactive"),
                };
                q.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, entity);
                var row = orgService.RetrieveMultiple(q).Entities;
                // No configuration row, or a null flag, gives false, which means active-only.
                return row.Count > 0 && (row[0].GetAttributeValue<bool?>("cow_includeinactive") ?? false);
            }
            catch
            {
                return false;
            }
        }

        // Warms the calculator's state cache with the targets of every lookup referenced on
        // this page by the given lookup rules, one prefetch per target entity.
        private static void PrefetchLookupTargets(DataQualityRuleResultCalculator calculator,
            DataQualityRuleConfig[] allRules, DataCollection<Entity> entities)
        {
            // Only LookupTargetActive rules are considered. Without any, the method returns before
            // touching the page.
            var lookupRules = allRules.Where(r => r.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.LookupTargetActive).ToArray();
            if (lookupRules.Length == 0) return;
            // distinct target -> ids referenced on this page across its lookup rules
            var targetToIds = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in entities)
            {
                foreach (var rule in lookupRules)
                {
                    // Only a field the record actually carries
                    if (string.IsNullOrWhiteSpace(rule.Field) || item.Contains(rule.Field) == false) continue;
                    var reference = item.GetAttributeValue<EntityReference>(rule.Field);
                    if (reference is null || reference.Id == Guid.Empty) continue;
                    // Ids are grouped per target table, ignoring case in the table name, and
                    // duplicates collapse in the set. Example: rows referencing account A, account
                    // A and contact C give account {A} and contact {C}, so two prefetches.
                    if (!targetToIds.TryGetValue(reference.LogicalName, out var ids))
                        targetToIds[reference.LogicalName] = ids = new HashSet<Guid>();
                    ids.Add(reference.Id);
                }
            }
            // One Prefetch call is made per target table, carrying all its ids from this page.
            foreach (var target in targetToIds)
                calculator.StateCache.Prefetch(target.Key, target.Value);
        }

        // Disjunction of the score and the rule-result columns being null; score-only
        // rules are left out.
        private static FilterExpression BuildMissingResultsFilter(DataQualityRuleConfig[] allRules)
        {
            // With Or, a record matches when any listed column is null. Example: rule R1 of type
            // Flow and rule R2 give "score null or R2 result null". With only Flow rules, just the
            // score condition remains.
            var missing = new FilterExpression(LogicalOperator.Or);
            missing.AddCondition(ScoreFieldHelper.GetScoreFieldName(), ConditionOperator.Null);
            foreach (var rule in allRules)
            {
                if (rule.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.Flow) continue;
                missing.AddCondition(rule.RuleResultField, ConditionOperator.Null);
            }
            return missing;
        }

        /// <summary>
        /// The current rule's own column is skipped by exact, case-sensitive string comparison, and
        /// names already in the set are not added again.
        /// </summary>
        private void AddRuleResultFields(QueryExpression query, DataQualityRuleConfig config, IOrganizationService orgService, DataQualityRuleConfig[] allRules)
        {
            foreach (var item in allRules)
            {
                if (item.RuleResultField != config.RuleResultField)
                {
                    if (!query.ColumnSet.Columns.Contains(item.RuleResultField)) query.ColumnSet.AddColumn(item.RuleResultField);
                }
            }
        }

        /// <summary>
        /// Request body for GetTotalCount. The DataMember names are the JSON keys, which Json.NET
        /// honours on a DataContract type.
        /// </summary>
        [DataContract]
        public class GetTotalCountRequest
        {
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            /// <summary>
            /// Optional. A blank value takes the configured id column; any other value must match
            /// it.
            /// </summary>
            [DataMember(Name = "idField")]
            public string IdField { get; set; }

            /// <summary>
            /// Used only when none of the three count flags is set, and then it must name a
            /// configured result column.
            /// </summary>
            [DataMember(Name = "ruleResultField")]
            public string RuleResultField { get; set; }

            [DataMember(Name = "countNonEmptyScore")]
            public bool CountNonEmptyScore { get; set; }

            [DataMember(Name = "countAll")]
            public bool CountAll { get; set; }

            // Count records where the score or any rule has no stored result
            // (RuleResultField is ignored for the count when this is set)
            [DataMember(Name = "countMissingResults")]
            public bool CountMissingResults { get; set; }

            // Exclude inactive records unless the score configuration includes them
            [DataMember(Name = "activeOnlyPerScoreConfig")]
            public bool ActiveOnlyPerScoreConfig { get; set; }
        }

        /// <summary>
        /// Take is the page size, and a null AfterId starts from the lowest id.
        /// </summary>
        [DataContract]
        public class EntityCalculationRequest
        {
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            [DataMember(Name = "primaryIdAttribute")]
            public string PrimaryIdAttribute { get; set; }

            [DataMember(Name = "take")]
            public int Take { get; set; }

            /// <summary>
            /// OnlyMissing narrows both the records retrieved and the rules evaluated on each of
            /// them.
            /// </summary>
            [DataMember(Name = "onlyMissing")]
            public bool OnlyMissing { get; set; }

            [DataMember(Name = "afterId")]
            public Guid? AfterId { get; set; }
        }

        /// <summary>
        /// ProcessedCount counts the records retrieved on the page, not the records updated.
        /// </summary>
        [DataContract]
        public class EntityCalculationResponse
        {
            [DataMember(Name = "processed_count")]
            public int ProcessedCount { get; set; }

            // Null when no records were processed
            [DataMember(Name = "last_id")]
            public Guid? LastId { get; set; }
        }

        /// <summary>
        /// Unlike EntityCalculationRequest, OnlyMissing here defaults to true.
        /// </summary>
        [DataContract]
        public class EntityCalculationJobParameters
        {
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            // Absent means true
            [DataMember(Name = "onlyMissing")]
            public bool OnlyMissing { get; set; } = true;

            // The serializer skips constructors, so the default is set before deserializing
            [System.Runtime.Serialization.OnDeserializing]
            private void SetSerializationDefaults(System.Runtime.Serialization.StreamingContext context)
            {
                this.OnlyMissing = true;
            }
        }

        [DataContract]
        public class GetTotalCountResponse
        {
            [DataMember(Name = "count")]
            public int Count { get; set; }
        }

        /// <summary>
        /// RuleConfig is replaced in PerformUpdate by the saved rule, so only its RuleId matters.
        /// AfterId is read only when Recalculate is set.
        /// </summary>
        [DataContract]
        public class UpdateDataQualityRuleResultRequest
        {
            [DataMember(Name = "ruleConfig")]
            public DataQualityRuleConfig RuleConfig { get; set; }

            [DataMember(Name = "take")]
            public int Take { get; set; }

            [DataMember(Name = "recalculate")]
            public bool Recalculate { get; set; }

            [DataMember(Name = "afterId")]
            public Guid? AfterId { get; set; }
        }

        /// <summary>
        /// Shared by the clear, score and rule-result jobs, and only PerformUpdate sets LastId.
        /// </summary>
        [DataContract]
        public class UpdateDataQualityRuleResponse
        {
            [DataMember(Name = "updated_count")]
            public int UpdatedCount { get; set; }

            [DataMember(Name = "lastId")]
            public Guid? LastId { get; set; }
        }

        /// <summary>
        /// Entity and PrimaryIdAttribute are overwritten with the configured values before use.
        /// Take is the page size for one call.
        /// </summary>
        [DataContract]
        public class ClearDataQualityScoreRequest
        {
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            [DataMember(Name = "primaryIdAttribute")]
            public string PrimaryIdAttribute { get; set; }

            [DataMember(Name = "take")]
            public int Take { get; set; }
        }

        /// <summary>
        /// Resolved the same way as ClearDataQualityScoreRequest. Take bounds the records given a
        /// score per call.
        /// </summary>
        [DataContract]
        public class UpdateDataQualityScoreRequest
        {
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            [DataMember(Name = "primaryIdAttribute")]
            public string PrimaryIdAttribute { get; set; }

            [DataMember(Name = "take")]
            public int Take { get; set; }
        }
    }
}
