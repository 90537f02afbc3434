/*
 * Runs every data quality rule against one record named in the operation's JSON request. The
 * result is returned as JSON in the operation's response, and each rule's result is written back
 * to that record. The licence is checked first, and an unusable licence short-circuits with empty
 * results and LicenseInvalid set. The calculator runs under the system service, while rule access
 * is checked with the calling user's service. The response is set on the operation before the
 * record update, so an update failure still propagates as an exception.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class SingleRecordDataQualityCheckAndUpdateOperation
    {
        public void GetResultsAndUpdateRecord(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            if(LicenseInvalid(pluginContext.OrganizationServiceAsSystem))
            {
                operation.cow_Response = JsonConvert.SerializeObject(new SingleRecordDataQualityCheckAndUpdateOperationResponse() { Results = new DataQualityRuleConfigWithResult[0], LicenseInvalid = true });
                return;
            }

            var request = JsonConvert.DeserializeObject<SingleRecordDataQualityCheckAndUpdateRequest>(operation.cow_Request);
            var calculator = new DataQualityRuleResultCalculator(pluginContext.OrganizationServiceAsSystem);
            // A null result from the calculator is treated as no results.
            var results = calculator.CalculateAll(request.Entity, request.RecordId) ?? new DataQualityRuleConfigWithResult[0];
            // Results with no config or marked NotApplicable are dropped here, so they are neither
            // returned nor written to the record.
            results = results.Where(x => x.DataQualityRuleConfig != null && x.Result != cow_dataqualityruleresult.NotApplicable).ToArray();
            // Must run before serialization so that CanOpenRule is included in the response.
            SetReadAccessOnRules(pluginContext, results);
            operation.cow_Response = JsonConvert.SerializeObject(new SingleRecordDataQualityCheckAndUpdateOperationResponse() { Results = OrderRulesBySeverity(results), LicenseInvalid = false });
            UpdateEntity(pluginContext.OrganizationServiceAsSystem, request, results);
        }

        private bool LicenseInvalid(IOrganizationService orgServiceAsSystem)
        {
            var licenseResult = LicenseValidation.CheckLicenseResultOnly(orgServiceAsSystem);
            return !licenseResult.IsUsable;
        }

        private void UpdateEntity(IOrganizationService orgService, SingleRecordDataQualityCheckAndUpdateRequest request, DataQualityRuleConfigWithResult[] results)
        {
            // Skips the update when there is nothing to write, including when every result is
            // flagged DoNotUpdate.
            if (results.Length == 0 || results.All(r => r.DoNotUpdate))
            {
                return;
            }

            // All results come from one entity, so the first config's PrimaryIdAttribute
            // identifies the record.
            var config = results.FirstOrDefault()?.DataQualityRuleConfig;
            if (config == null)
            {
                return;
            }

            Entity entity = new Entity(request.Entity);
            // Only the primary id attribute is set to identify the record, and Entity.Id is left
            // empty.
            entity[config.PrimaryIdAttribute] = request.RecordId;
            foreach (var r in results.Where(r => r.DataQualityRuleConfig != null && !r.DoNotUpdate))
            {
                // Each rule writes its result as an option value into its own result field. If two
                // rules share a field, the later one in the array wins.
                entity[r.DataQualityRuleConfig.RuleResultField] = new OptionSetValue((int)r.Result);
            }

            var updateRequest = new UpdateRequest { Target = entity };
            Common.MakeQuiet(updateRequest);
            orgService.Execute(updateRequest);
        }

        private void SetReadAccessOnRules(PluginContext pluginContext, DataQualityRuleConfigWithResult[] results)
        {
            if (results == null || results.Length == 0)
            {
                return;
            }

            // Access is checked once, for the first rule only, using the calling user's service,
            // and that answer is copied to every result.
            bool canOpenAllRules = HasAccessRight(pluginContext.OrganizationService, results[0].DataQualityRuleConfig.RuleId);

            foreach (var r in results)
            {
                r.CanOpenRule = canOpenAllRules;
            }
        }

        /// <summary>
        /// Any exception from the retrieve, such as a denied read or a missing record, is reported
        /// as no access.
        /// </summary>
        private bool HasAccessRight(IOrganizationService orgService, Guid ruleId)
        {
            try
            {
                orgService.Retrieve(cow_DataQualityRule.EntityLogicalName, ruleId, new ColumnSet("cow_dataqualityruleid"));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Failed results come first, then Warning, then all others, each group sorted by rule
        /// name. For example, rule B Warning, rule A with another result and rule C Failed come out
        /// as C, B, A.
        /// </summary>
        private DataQualityRuleConfigWithResult[] OrderRulesBySeverity(DataQualityRuleConfigWithResult[] results)
        {
            var orderedRules = new List<DataQualityRuleConfigWithResult>();
            orderedRules.AddRange(results.Where(r => r.Result == cow_dataqualityruleresult.Failed).OrderBy(r => r.DataQualityRuleConfig.Name).ToArray());
            orderedRules.AddRange(results.Where(r => r.Result == cow_dataqualityruleresult.Warning).OrderBy(r => r.DataQualityRuleConfig.Name).ToArray());
            orderedRules.AddRange(results.Where(r => r.Result != cow_dataqualityruleresult.Failed && r.Result != cow_dataqualityruleresult.Warning).OrderBy(r => r.DataQualityRuleConfig.Name).ToArray());
            return orderedRules.ToArray();
        }
    }
}
