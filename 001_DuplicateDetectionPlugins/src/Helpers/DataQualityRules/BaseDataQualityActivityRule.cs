/*
 * Recomputes a field rule for the records an activity is regarding, so that moving an activity
 * from one parent to another refreshes the result on both. A subclass picks the field rule in
 * CalculateForRegarding and hands it to Calculate. Calculate reads the regarding reference from
 * the pre-image and the target and runs the field rule once for each one whose table is the
 * configured entity. It returns one update per recalculated parent, carrying the config's primary
 * id attribute and result field.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public abstract class BaseDataQualityActivityRule : BaseDataQualityRule
    {
        public abstract DataQualityRuleRequiredUpdate[] CalculateForRegarding(DataQualityRuleConfig config, Entity preImage, Entity target);

        protected DataQualityRuleRequiredUpdate[] Calculate(BaseDataQualityFieldRule baseRule, DataQualityRuleConfig config, Entity preImage, Entity target)
        {
            var result = new List<DataQualityRuleRequiredUpdate>();

            // Both images are dereferenced without null checks, so callers must pass a pre-image
            // and a target. A target that lacks the regarding attribute yields null here, and then
            // only the pre-image parent is recalculated.
            var preImageRegarding = preImage.GetAttributeValue<EntityReference>(ActivityPointer.Fields.RegardingObjectId);
            var targetRegarding = target.GetAttributeValue<EntityReference>(ActivityPointer.Fields.RegardingObjectId);

            //Pre-Image
            if (preImageRegarding != null && preImageRegarding.LogicalName == config.Entity )
            {
                // The field rule gets only the record id, so modified-on and field value stay at
                // their defaults; activity rules query their data themselves.
                var ruleResult = baseRule.Calculate(config, preImageRegarding.Id);
                var update = new DataQualityRuleRequiredUpdate()
                {

                    TargetRef = preImageRegarding,
                    PrimaryIdAttribute = config.PrimaryIdAttribute,
                    RuleResultField = config.RuleResultField,
                    Result = ruleResult.Result
                };
                result.Add(update);
            }
            // A target pointing at the same record as the pre-image is skipped, so one parent is
            // never computed twice. For example, moving regarding from record A to record B gives
            // two updates, while an update that keeps A gives one.
            if (targetRegarding != null && targetRegarding.LogicalName == config.Entity &&
                !targetRegarding.Equals(preImageRegarding))
            {
                var ruleResult = baseRule.Calculate(config, targetRegarding.Id);
                var update = new DataQualityRuleRequiredUpdate()
                {

                    TargetRef = targetRegarding,
                    PrimaryIdAttribute = config.PrimaryIdAttribute,
                    RuleResultField = config.RuleResultField,
                    Result = ruleResult.Result
                };
                result.Add(update);
            }

            // When both parents qualify, the pre-image parent's update comes first.
            return result.ToArray();
        }
    }
}
