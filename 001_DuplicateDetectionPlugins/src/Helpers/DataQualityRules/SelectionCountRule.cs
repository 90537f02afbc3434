using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using System;
using System.Collections;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    /// <summary>
    /// Counts how many values a field holds: for a multiselect option set, the number
    /// of selections. For any other field it is 1, or 0 when the field is empty - "select
    /// between 2 and 3 marital statuses" is a rule over the selection, not over whether the
    /// field holds something.
    /// </summary>
    public class SelectionCountRule : BaseDataQualityFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            RuleParameters parameters = config.ParametersParsed;
            // With neither bound set, the rule passes without counting.
            if (!parameters.Min.HasValue && !parameters.Max.HasValue)
            {
                return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
            }

            int count = Count(value);

            // Both bounds are inclusive. Example: Min 2 and Max 3 pass 2 and 3, but fail 1 and 4.
            bool below = parameters.Min.HasValue && count < parameters.Min.Value;
            bool above = parameters.Max.HasValue && count > parameters.Max.Value;

            if (!below && !above)
            {
                return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
            }

            return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
        }

        private static int Count(RuleValue value)
        {
            // A missing value counts as 0, so any Min of 1 or more fails a blank field.
            if (value == null || value.Raw == null)
            {
                return 0;
            }

            // A string is enumerable over its characters, so it is excluded here and counted as
            // one value.
            if (value.Raw is IEnumerable enumerable && !(value.Raw is string))
            {
                int count = 0;
                foreach (object item in enumerable)
                {
                    count++;
                }

                return count;
            }

            return value.IsEmpty ? 0 : 1;
        }
    }
}
