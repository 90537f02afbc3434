using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk.Metadata;

namespace DuplicateDetection.Plugins
{
    public static partial class DataQualityRuleValidator
    {
        /// <summary>
        /// The column types a rule type can judge, or null when it takes any supported type. A rule type whose rule passes
        /// every value of another type (its calculator only reads text, a date, a lookup or a multi-select choice) is limited
        /// to the types it can fail on.
        /// </summary>
        private static AttributeTypeCode[] ApplicableTypes(DataQualityRuleConfig.RuleTypes ruleType)
        {
            if (IsTextOnlyRule(ruleType))
            {
                return new[] { AttributeTypeCode.String, AttributeTypeCode.Memo };
            }

            switch (ruleType)
            {
                case DataQualityRuleConfig.RuleTypes.DateWindow:
                    return new[] { AttributeTypeCode.DateTime };
                case DataQualityRuleConfig.RuleTypes.LookupTargetActive:
                    return new[] { AttributeTypeCode.Lookup, AttributeTypeCode.Customer, AttributeTypeCode.Owner };
                case DataQualityRuleConfig.RuleTypes.SelectionCount:
                    // A multi-select choice column reports the Virtual type.
                    return new[] { AttributeTypeCode.Virtual };
                default:
                    return null;
            }
        }
    }
}
