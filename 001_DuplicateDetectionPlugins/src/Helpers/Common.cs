using DuplicateDetection.Data.Models;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;

namespace DuplicateDetection.Plugins.Helpers
{
    public static class Common
    {
        // Modern quiet-write support, detected at runtime. Starts optimistic and permanently
        // latches off on the first rejection (see ExecuteQuiet).
        public static bool ModernQuietWriteAvailable = true;

        // Bulk-write support. UpdateMultiple is an optimization over single updates, never a
        // requirement: support is detected per entity at runtime (try bulk once; if it isn't
        // available, record it and use ExecuteMultiple with UpdateRequests for the rest of the
        // work). updateMultipleUnsupportedByEntity is only ever set to true.
        private const int BulkUpdateBatchSize = 200;
        // Requests per ExecuteMultiple call in the fallback path.
        private const int BulkUpdateExecuteMultipleCap = 1000;
        /// <summary>
        /// Entity names are matched case-insensitively, so "Account" and "account" share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> updateMultipleUnsupportedByEntity
            = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// ContinueFromPage and ContinueFromPagingCookie are only set when IsDone is false; on
        /// completion they stay 0 and null.
        /// </summary>
        public class GetAllWithPagingWithTimeoutResponse
        {
            public bool IsDone { get; set; }
            public List<Entity> Results { get; set; }
            public int ContinueFromPage { get; set; }
            public string ContinueFromPagingCookie { get; set; }
        }

        /// <summary>
        /// Translates a FetchXML query string into a QueryExpression.
        /// Tries the generic "FetchXmlToQueryExpression" request first and falls back to the
        /// typed FetchXmlToQueryExpressionRequest when the generic request cannot be served.
        /// </summary>
        public static QueryExpression FetchXmlToQuery(IOrganizationService orgService, string fetchXml)
        {
            try
            {
                OrganizationRequest request = new OrganizationRequest("FetchXmlToQueryExpression");
                request["FetchXml"] = fetchXml;

                OrganizationResponse response = orgService.Execute(request);
                if (response != null && response.Results.Contains("Query"))
                {
                    // If the result is not a QueryExpression this returns null instead of trying
                    // the typed request. The fallback is reached only when the response is null or
                    // has no "Query" entry, or on a non-fault exception.
                    return response.Results["Query"] as QueryExpression;
                }
            }
            catch (FaultException<OrganizationServiceFault>)
            {
                // A genuine fault on the actual FetchXML (malformed, unknown attribute, ...) —
                // surface it; the typed message would fail identically.
                throw;
            }
            catch (Exception)
            {
                // The generic name isn't servable. Fall through to the typed message; if that
                // faults too, its error is the one that propagates.
            }

            return FetchXmlToQueryTyped(orgService, fetchXml);
        }

        // Separate method so a Dataverse assembly too advanced for the target registration
        // (TypeLoadException) can only blow up when this fallback is actually reached.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static QueryExpression FetchXmlToQueryTyped(IOrganizationService orgService, string fetchXml)
        {
            FetchXmlToQueryExpressionRequest request = new FetchXmlToQueryExpressionRequest { FetchXml = fetchXml };
            FetchXmlToQueryExpressionResponse response = (FetchXmlToQueryExpressionResponse)orgService.Execute(request);

            if (response == null)
            {
                return null;
            }
            return response.Query;
        }

        public static List<Entity> GetAllWithPaging(QueryExpression query, IOrganizationService orgService, OptionalLogger optionalLogger = null)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            if (orgService == null)
            {
                throw new ArgumentNullException(nameof(orgService));
            }

            if (optionalLogger != null)
            {
                optionalLogger.Log("Executing query on " + query.EntityName);
            }

            List<Entity> allEntities = new List<Entity>();
            int pageNumber = 1;
            // Replaces any paging the caller set on the query and leaves the final page state on
            // the caller's object. Pages are requested 5000 records at a time.
            query.PageInfo = new PagingInfo();
            query.PageInfo.PageNumber = pageNumber;
            query.PageInfo.Count = 5000;

            while (true)
            {
                EntityCollection response = orgService.RetrieveMultiple(query);
                allEntities.AddRange(response.Entities);

                if (!response.MoreRecords)
                {
                    break;
                }

                pageNumber++;
                query.PageInfo.PageNumber = pageNumber;
                // The cookie from the page just read must go with the next page number, or the
                // server pages without it.
                query.PageInfo.PagingCookie = response.PagingCookie;
            }

            if (optionalLogger != null)
            {
                optionalLogger.Log($"Query executed successfully. Retrieved {allEntities.Count} records.");
            }

            return allEntities;
        }

        public static GetAllWithPagingWithTimeoutResponse GetAllWithPagingWithTimeout(QueryExpression query, IOrganizationService orgService, int maxExecTimeSeconds, int? continueFromPageNumber, string continueFromPagingCookie, OptionalLogger optionalLogger = null)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            if (orgService == null)
            {
                throw new ArgumentNullException(nameof(orgService));
            }

            if (optionalLogger != null)
            {
                optionalLogger.Log("Executing query on " + query.EntityName);
            }

            DateTime startTime = DateTime.UtcNow;
            List<Entity> allEntities = new List<Entity>();
            int pageNumber = 1;
            query.PageInfo = new PagingInfo();
            query.PageInfo.PageNumber = pageNumber;
            query.PageInfo.Count = 5000;

            // Resuming needs both a page number and a non-blank cookie. With either one missing,
            // the query silently restarts from page 1 without a cookie.
            if (continueFromPageNumber.HasValue && !string.IsNullOrWhiteSpace(continueFromPagingCookie))
            {
                pageNumber = continueFromPageNumber.Value;
                query.PageInfo.PageNumber = continueFromPageNumber.Value;
                query.PageInfo.PagingCookie = continueFromPagingCookie;
            }

            while (true)
            {
                EntityCollection response = orgService.RetrieveMultiple(query);
                allEntities.AddRange(response.Entities);

                if (!response.MoreRecords)
                {
                    break;
                }

                pageNumber++;

                // Checked only after a page has been fetched and more records remain, so every
                // call retrieves at least one page even when maxExecTimeSeconds is 0 or negative,
                // and a call that finishes on its last page reports IsDone even if it ran over the
                // limit.
                if ((DateTime.UtcNow - startTime).TotalSeconds > maxExecTimeSeconds)
                {
                    if (optionalLogger != null)
                    {
                        optionalLogger.Log($"Query executed partially due to timeout. Retrieved {allEntities.Count} records.");
                    }

                    // ContinueFromPage is already the next page to request. For example, after
                    // reading pages 1 to 3 it holds 4, along with the cookie from page 3. Results
                    // hold only the records read by this call, so the caller must accumulate
                    // results across calls.
                    return new GetAllWithPagingWithTimeoutResponse
                    {
                        IsDone = false,
                        Results = allEntities,
                        ContinueFromPage = pageNumber,
                        ContinueFromPagingCookie = response.PagingCookie
                    };
                }

                query.PageInfo.PageNumber = pageNumber;
                query.PageInfo.PagingCookie = response.PagingCookie;
            }

            if (optionalLogger != null)
            {
                optionalLogger.Log($"Query executed successfully. Retrieved {allEntities.Count} records.");
            }

            return new GetAllWithPagingWithTimeoutResponse
            {
                IsDone = true,
                Results = allEntities
            };
        }

        public static Guid CreateWithOptionalBypass(IOrganizationService orgService, BypassExecutionSettings bypassSettings, Entity entity, OptionalLogger optionalLogger = null)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (optionalLogger != null)
            {
                optionalLogger.Log($"Creating record of type \"{entity.LogicalName}\"");
            }

            // The settings are serialized only when the logger is actively logging, which avoids
            // the cost otherwise.
            if (optionalLogger?.IsLogging == true && bypassSettings != null)
            {
                optionalLogger.Log("Bypass settings: " + JsonConvert.SerializeObject(bypassSettings));
            }

            // The optional logger is not passed on, so the generic execute step logs nothing for
            // this call.
            var createResponse = (CreateResponse)ExecuteWithOptionalBypass(orgService, bypassSettings, new CreateRequest { Target = entity });

            if (optionalLogger != null)
            {
                optionalLogger.Log($"Record created successfully. Id: {createResponse.id}");
            }

            return createResponse.id;
        }

        public static void UpdateWithOptionalBypass(IOrganizationService orgService, BypassExecutionSettings bypassSettings, Entity entity, OptionalLogger optionalLogger = null)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (optionalLogger != null)
            {
                optionalLogger.Log($"Updating record of type \"{entity.LogicalName}\" with Id: {entity.Id}");
            }

            if (optionalLogger?.IsLogging == true && bypassSettings != null)
            {
                optionalLogger.Log("Bypass settings: " + JsonConvert.SerializeObject(bypassSettings));
            }

            ExecuteWithOptionalBypass(orgService, bypassSettings, new UpdateRequest { Target = entity });

            if (optionalLogger != null)
            {
                optionalLogger.Log("Record updated successfully.");
            }
        }

        /// <summary>
        /// Marks <paramref name="request"/> as "quiet": always sets the legacy
        /// "BypassCustomPluginExecution" flag and, while modern quiet-write support is assumed
        /// available, also skips custom sync and async logic and suppresses flow triggers.
        /// Once that support is known to be unavailable, the modern parameters are removed.
        /// </summary>
        public static void MakeQuiet(OrganizationRequest request)
        {
            if (request == null)
            {
                return;
            }

            // Legacy sync plug-in suppression.
            request.Parameters["BypassCustomPluginExecution"] = true;

            if (ModernQuietWriteAvailable)
            {
                // Skip custom sync and async logic and don't trigger flows.
                request.Parameters["BypassBusinessLogicExecution"] = "CustomSync,CustomAsync";
                request.Parameters["SuppressCallbackRegistrationExpanderJob"] = true;
            }
            else
            {
                // A previous request in this run was refused (legacy target): make sure these
                // unknown parameters don't ride along and fault this one too.
                StripModernQuiet(request);
            }
        }

        /// <summary>
        /// Removes the modern quiet-write parameters so the request can never fail for carrying
        /// them (used once quiet-write support is known to be unavailable).
        /// </summary>
        public static void StripModernQuiet(OrganizationRequest request)
        {
            if (request == null)
            {
                return;
            }

            // Removing a key that isn't present leaves the collection unchanged, so this is
            // harmless on a request that never carried the parameters.
            request.Parameters.Remove("BypassBusinessLogicExecution");
            request.Parameters.Remove("SuppressCallbackRegistrationExpanderJob");
        }

        /// <summary>
        /// True when a platform fault almost certainly means "this write carried a parameter the
        /// server doesn't know" (a legacy on-premise target) rather than a genuine data error.
        /// Heuristic: looks for the quiet-write parameter names or the bypass privilege name.
        /// </summary>
        public static bool IsQuietWriteRefusal(string message)
        {
            // Null or empty text never counts as a refusal, so the fault is rethrown.
            if (string.IsNullOrEmpty(message))
            {
                return false;
            }
            // All three checks are case-insensitive substring matches, so a data error whose text
            // happens to contain one of these names is treated as a refusal.
            return message.IndexOf("BypassBusinessLogicExecution", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("SuppressCallbackRegistrationExpanderJob", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("prvBypassCustomBusinessLogic", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Executes <paramref name="request"/> quietly when the target supports it, and - if that
        /// is discovered not to be the case - strips the unknown parameters, retries once and
        /// latches the permanent legacy path.
        /// </summary>
        public static OrganizationResponse ExecuteQuiet(IOrganizationService orgService, OrganizationRequest request)
        {
            MakeQuiet(request);

            try
            {
                return orgService.Execute(request);
            }
            catch (FaultException<OrganizationServiceFault> ex)
                when (ModernQuietWriteAvailable && IsQuietWriteRefusal(ex.Message))
            {
                // The server rejected the unknown quiet-write parameters. Flip the latch, retry
                // once with them removed, and let any genuine error surface normally.
                ModernQuietWriteAvailable = false;
                StripModernQuiet(request);
                return orgService.Execute(request);
            }
        }

        public static OrganizationResponse ExecuteWithOptionalBypass(IOrganizationService orgService, BypassExecutionSettings bypassSettings, OrganizationRequest request, OptionalLogger optionalLogger = null)
        {
            if (optionalLogger != null)
            {
                optionalLogger.Log($"Executing request of type \"{request.GetType()}\"");
            }

            if (optionalLogger?.IsLogging == true && bypassSettings != null)
            {
                optionalLogger.Log("Bypass settings: " + JsonConvert.SerializeObject(bypassSettings));
            }

            ApplyBypass(request, bypassSettings);

            OrganizationResponse response = orgService.Execute(request);

            if (optionalLogger != null)
            {
                optionalLogger.Log("Request executed successfully.");
            }

            return response;
        }

        /// <summary>
        /// Applies the bypass settings onto a request's parameters, branching on whether the
        /// target org is legacy on-premise (single boolean flag) or modern (comma-separated
        /// flags passed as a string). See BypassExecutionSettings.
        /// </summary>
        public static void ApplyBypass(OrganizationRequest request, BypassExecutionSettings bypassSettings)
        {
            // With no settings the request keeps whatever parameters it already had, so the write
            // runs with normal custom logic unless the caller set them.
            if (request == null || bypassSettings == null)
            {
                return;
            }

            // On this path BypassAsync and BypassFlows are ignored, because only BypassSync maps
            // to the boolean flag.
            if (bypassSettings.LegacyOnPremise)
            {
                // Legacy on-premise orgs only get the single boolean catch-all.
                if (bypassSettings.BypassSync)
                {
                    request.Parameters["BypassCustomPluginExecution"] = true;
                }
                return;
            }

            // With both flags set the value is "CustomSync,CustomAsync"; with only BypassAsync it
            // is "CustomAsync". Nothing is removed, so parameters already on the request stay
            // unless overwritten.
            if (bypassSettings.BypassSync || bypassSettings.BypassAsync)
            {
                List<string> values = new List<string>();
                if (bypassSettings.BypassSync)
                {
                    values.Add("CustomSync");
                }
                if (bypassSettings.BypassAsync)
                {
                    values.Add("CustomAsync");
                }
                request.Parameters["BypassBusinessLogicExecution"] = string.Join(",", values);
            }

            // Independent of the sync and async flags, so flows can be suppressed while custom
            // logic still runs.
            if (bypassSettings.BypassFlows)
            {
                request.Parameters["SuppressCallbackRegistrationExpanderJob"] = true;
            }
        }

        /// <summary>
        /// Updates a list of entities in batches. Each batch is first sent as UpdateMultiple;
        /// if that fails, the batch is sent through ExecuteMultiple with UpdateRequests instead.
        /// When UpdateMultiple turns out to be unsupported for an entity, that is remembered and
        /// later batches of that entity go straight to ExecuteMultiple.
        /// </summary>
        public static void BulkUpdateWithOptionalBypass(IOrganizationService orgService, BypassExecutionSettings bypassSettings, string entityName, List<Entity> entities, OptionalLogger optionalLogger = null)
        {
            if (entities == null || entities.Count == 0)
            {
                return;
            }

            // For example, 450 entities go out as batches of 200, 200 and 50. Batches already
            // written stay written if a later one throws.
            for (int start = 0; start < entities.Count; start += BulkUpdateBatchSize)
            {
                int chunkCount = Math.Min(BulkUpdateBatchSize, entities.Count - start);
                List<Entity> chunk = entities.GetRange(start, chunkCount);

                // Only presence of the key matters; the stored value is never read. ContainsKey
                // sits outside the try, so a null entityName throws here instead of falling back.
                if (!updateMultipleUnsupportedByEntity.ContainsKey(entityName))
                {
                    try
                    {
                        OrganizationRequest bulkRequest = new OrganizationRequest("UpdateMultiple");
                        bulkRequest["Targets"] = new EntityCollection(chunk) { EntityName = entityName };
                        ApplyBypass(bulkRequest, bypassSettings);
                        orgService.Execute(bulkRequest);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        if (IsBulkMessageUnsupported(ex))
                        {
                            updateMultipleUnsupportedByEntity[entityName] = true;
                        }
                        // fall through and retry this batch through ExecuteMultiple below
                    }
                }

                // Batches here never exceed 200, so with a cap of 1000 the inner loop makes one
                // ExecuteMultiple call per batch.
                ExecuteMultipleUpdate(orgService, bypassSettings, chunk);
            }
        }

        private static void ExecuteMultipleUpdate(IOrganizationService orgService, BypassExecutionSettings bypassSettings, List<Entity> batch)
        {
            for (int start = 0; start < batch.Count; start += BulkUpdateExecuteMultipleCap)
            {
                ExecuteMultipleRequest request = new ExecuteMultipleRequest
                {
                    // Stop at the first fault; only faults are returned.
                    Settings = new ExecuteMultipleSettings { ContinueOnError = false, ReturnResponses = false },
                    Requests = new OrganizationRequestCollection()
                };

                int count = Math.Min(BulkUpdateExecuteMultipleCap, batch.Count - start);
                foreach (Entity entity in batch.GetRange(start, count))
                {
                    UpdateRequest update = new UpdateRequest { Target = entity };
                    ApplyBypass(update, bypassSettings);
                    request.Requests.Add(update);
                }

                // ExecuteMultiple is not a transaction. Updates before the first fault stay
                // applied, and those after it are not attempted.
                ExecuteMultipleResponse response = (ExecuteMultipleResponse)orgService.Execute(request);

                // Surface the first fault as an exception.
                if (response.IsFaulted)
                {
                    // Kept when IsFaulted is set but no returned item carries a fault.
                    string firstFault = "Unknown error";
                    foreach (ExecuteMultipleResponseItem item in response.Responses)
                    {
                        if (item.Fault != null)
                        {
                            firstFault = item.Fault.Message;
                            break;
                        }
                    }
                    throw new InvalidPluginExecutionException("Bulk update (ExecuteMultiple) failed: " + firstFault);
                }
            }
        }

        private static bool IsBulkMessageUnsupported(Exception ex)
        {
            // Both conditions are needed. The text must name a bulk message (CreateMultiple counts
            // too) and contain one of the phrases below; a fault naming UpdateMultiple for any
            // other reason is not recorded.
            string msg = ex.Message ?? "";
            bool bulkMessage = msg.IndexOf("UpdateMultiple", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("CreateMultiple", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!bulkMessage)
            {
                return false;
            }
            // Heuristic only, based on the fault message text.
            return msg.IndexOf("not supported", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("could not find", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("not registered", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("not recognized", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("cannot be found", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0;
        }

    }
}
