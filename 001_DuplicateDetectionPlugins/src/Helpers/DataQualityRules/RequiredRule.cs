/*
 * Fails at the configured severity when the field has no value, that is, a null RuleValue or one
 * marked IsEmpty; otherwise it reports Compliant.
 */
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using System;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public class RequiredRule : BaseDataQualityFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            if ((value == null) || (value.IsEmpty))
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
        }
    }
}
