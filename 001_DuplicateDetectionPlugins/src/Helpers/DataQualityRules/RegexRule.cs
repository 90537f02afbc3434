/*
 * Fails a field whose text has no match for the configured pattern. The match is unanchored, so a
 * pattern needs ^ and $ to test the whole value.
 */
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using System;
using System.Text.RegularExpressions;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public class RegexRule : BaseDataQualityFieldRule
    {
        /// <summary>
        /// Bounds each match at two seconds, so a pattern that backtracks heavily cannot stall the
        /// rule. The value is shared by all instances.
        /// </summary>
        private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            // A null value, or a null Text, is tested as the empty string.
            string text = value != null ? value.Text : string.Empty;
            text = text ?? string.Empty;

            Match match;
            try
            {
                // A null pattern becomes the empty pattern, which matches any text, so the rule
                // passes. An invalid pattern throws ArgumentException, which is not caught here.
                match = Regex.Match(text, config.Regex ?? "", RegexOptions.None, MatchTimeout);
            }
            catch (RegexMatchTimeoutException)
            {
                // A timed-out match counts as a failure at the configured severity.
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            if (!match.Success)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
        }
    }
}
