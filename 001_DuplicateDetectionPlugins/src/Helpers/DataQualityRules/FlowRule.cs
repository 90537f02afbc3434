using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;
using System;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public class FlowRule : BaseDataQualityFieldRule
    {
        private readonly IOrganizationService orgService;

        public FlowRule(IOrganizationService orgService)
        {
            this.orgService = orgService ?? throw new ArgumentNullException(nameof(orgService));
        }

        /// <summary>
        /// Reads back the result a Data Flow wrote to the rule's result column on the record,
        /// instead of recomputing anything.
        /// </summary>
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            // One Retrieve per call, reading only the result column. Retrieve throws when the
            // record does not exist.
            var record = this.orgService.Retrieve(config.Entity, recordId,
                new Microsoft.Xrm.Sdk.Query.ColumnSet(config.RuleResultField));
            var result = record.GetAttributeValue<OptionSetValue>(config.RuleResultField);

            // A missing result column counts as a pass.
            if (result == null)
            {
                result = new OptionSetValue((int)Data.cow_dataqualityruleresult.Compliant);
            }

            // The stored option value is cast straight to the result enum, without checking it
            // against the known results.
            return new DataQualityRuleCalculationResult((Data.cow_dataqualityruleresult)result.Value, true);
        }
    }
}
