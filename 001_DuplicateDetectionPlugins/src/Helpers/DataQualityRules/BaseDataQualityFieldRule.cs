/*
 * Base for rules that judge one record through Calculate, given its id and optionally its
 * modified-on and field value. The helpers shape activity queries for the Last Activity and Number
 * Of Activities rules. HasDirectionFilter and HasActivityStateFilter decide whether a condition is
 * added, and GetDirectionCodeFilter supplies the direction value to compare.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public abstract class BaseDataQualityFieldRule : BaseDataQualityRule
    {
        public abstract DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn = null, RuleValue value = null);

        protected bool HasDirectionFilter(DataQualityRuleConfig config)
        {
            // DirectionType_Code applies to both Activity rules and Communication rules
            if (config.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.NumberOfActivities || config.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.LastActivity)
            {
                // Direction is filtered only for phone calls and emails. Other types, and a null
                // type that means all activities, match every direction.
                if (config.ActivityTypeSchemaName == PhoneCall.EntityLogicalName || config.ActivityTypeSchemaName == Email.EntityLogicalName)
                {
                    // A null direction goes through GetValueOrDefault, so it turns the filter on
                    // only if that default equals Incoming or Outgoing.
                    return config.ActivityDirection.GetValueOrDefault() == (int)DataQualityRuleConfig.ActivityDirections.Incoming || config.ActivityDirection.GetValueOrDefault() == (int)DataQualityRuleConfig.ActivityDirections.Outgoing;
                }
            }

            return false;
        }

        protected bool HasActivityStateFilter(DataQualityRuleConfig config)
        {
            // ActivityState applies to both Activity rules and Communication rules
            if (config.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.NumberOfActivities || config.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.LastActivity)
            {
                // A null state or Any adds no state condition.
                return config.ActivityState.HasValue && config.ActivityState.Value != (int)DataQualityRuleConfig.ActivityStates.Any;
            }
            return false;
        }

        protected bool GetDirectionCodeFilter(DataQualityRuleConfig config)
        {
            // DirectionCode is compared with this boolean, which is true for every direction
            // except Incoming. Call it only after HasDirectionFilter, which guarantees the
            // direction is Incoming or Outgoing.
            return config.ActivityDirection.GetValueOrDefault() != (int)DataQualityRuleConfig.ActivityDirections.Incoming;
        }
    }
}
