/*
 * Fails a record that has fewer than MinimumValue activities regarding it. Calculate queries the
 * configured activity table, or all activities, and adds the base class's direction and state
 * conditions. It then counts the rows one RetrieveMultiple call returns.
 */
using System;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public class NumberOfActivitiesRule : BaseDataQualityFieldRule
    {
        private readonly IOrganizationService orgService;

        public NumberOfActivitiesRule(IOrganizationService orgService)
        {
            this.orgService = orgService ?? throw new ArgumentNullException(nameof(orgService));
        }

        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            var query = new QueryExpression(config.ActivityTypeSchemaName ?? ActivityPointer.EntityLogicalName);
            // Rows are only counted, so just the id column is read.
            query.ColumnSet = new ColumnSet(ActivityPointer.Fields.ActivityId);
            query.Criteria.AddCondition(ActivityPointer.Fields.RegardingObjectId, ConditionOperator.Equal, recordId);

            if (HasDirectionFilter(config))
            {
                // These conditions join the regarding condition in the same criteria, which
                // combine with AND by default.
                query.Criteria.AddCondition(ActivityPointer.Fields.DirectionCode, ConditionOperator.Equal, GetDirectionCodeFilter(config));
            }

            if (HasActivityStateFilter(config))
            {
                if (config.ActivityState.Value == (int)DataQualityRuleConfig.ActivityStates.OnlyActive)
                {
                    query.Criteria.AddCondition(ActivityPointer.Fields.StateCode, ConditionOperator.Equal, (int)ActivityPointerState.Open);
                }
                else
                {
                    query.Criteria.AddCondition(ActivityPointer.Fields.StateCode, ConditionOperator.NotEqual, (int)ActivityPointerState.Open);
                }
            }

            EntityCollection ec = this.orgService.RetrieveMultiple(query);
            // For example, with MinimumValue 3 and two matching activities the rule fails. An
            // unset minimum reads as 0, and then the rule always passes.
            if (ec.Entities.Count < config.MinimumValue.GetValueOrDefault())
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
        }
    }
}
