/*
 * Fails a record not modified within NotOlderThanXDays, counted in whole days from the injected
 * UTC clock. It needs no service, because the caller passes modified-on.
 */
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using System;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public class LastModifiedRule : BaseDataQualityFieldRule
    {
        private readonly DateTime utcNow;

        public LastModifiedRule(DateTime utcNow)
        {
            this.utcNow = utcNow;
        }

        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            if (!recordModifiedOn.HasValue)
            {
                // Callers must supply modified-on. Unlike a missing value in other rules, its
                // absence throws instead of failing.
                throw new ArgumentNullException(nameof(recordModifiedOn));
            }

            // Flooring means 1.9 days counts as 1, so a limit of 1 passes until 2 full days have
            // passed. An unset limit reads as 0.
            var days = Math.Floor((this.utcNow - recordModifiedOn.Value).TotalDays);
            if (days > config.NotOlderThanXDays.GetValueOrDefault())
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
        }
    }
}
