/*
 * Fails a field whose trimmed text is shorter than MinimumValue, reading a null value or null text
 * as empty.
 */
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using System;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public class MinLengthRule : BaseDataQualityFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            string text = value?.Text ?? string.Empty;
            // Trimming makes whitespace-only text length 0. An unset minimum reads as 0, and then
            // every value passes.
            if (text.Trim().Length < config.MinimumValue.GetValueOrDefault())
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
        }
    }
}
