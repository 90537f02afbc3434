using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections;
using System.Linq;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    /// <summary>
    /// Shared by Allowed Values and Must Not Contain. For a multiselect value, each
    /// selected element on its own decides - all of them within the allowed set, or none of
    /// them within the disallowed set.
    /// 
    /// A null or empty value is Pass - these rules judge which value is held, not whether
    /// one is held.
    /// </summary>
    public class ValueSetRule : BaseDataQualityFieldRule
    {
        private readonly bool mustBeInSet;

        /// <param name="mustBeInSet">True for Allowed Values, false for Must Not Contain.</param>
        public ValueSetRule(bool mustBeInSet)
        {
            this.mustBeInSet = mustBeInSet;
        }

        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            if (value == null || value.IsEmpty)
            {
                return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
            }

            // Parameters are read only once the value is known to be non-empty.
            RuleParameters parameters = config.ParametersParsed;

            // An empty list passes rather than reading as "nothing is allowed, so everything fails".
            string[] values = (this.mustBeInSet ? parameters.AllowedValues : parameters.DisallowedValues);
            if (values == null || values.Length == 0)
            {
                return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
            }

            bool pass;
            // Null for a single value, which is then matched as a whole.
            IEnumerable selections = this.SelectionsOf(value);
            if (selections != null)
            {
                bool anyMatch = false;
                bool allMatch = true;
                foreach (object selection in selections)
                {
                    RuleValue element = new RuleValue(selection, this.ElementText(selection, value), false);
                    // Each selection gets its own text, so Matches compares one selection at a
                    // time.
                    bool matched = values.Any(candidate => Matches(candidate, element, parameters));
                    anyMatch |= matched;
                    allMatch &= matched;
                }

                // With zero selections, both forms pass: allMatch stays true and anyMatch stays
                // false.
                pass = this.mustBeInSet ? allMatch : !anyMatch;
            }
            else
            {
                bool matched = values.Any(candidate => Matches(candidate, value, parameters));
                pass = this.mustBeInSet ? matched : !matched;
            }

            if (!pass)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
        }

        /// <summary>
        /// Null unless the value is a real multiselect selection - a string is enumerable, but
        /// holds one value, not a collection of them.
        /// </summary>
        private IEnumerable SelectionsOf(RuleValue value)
        {
            // A string is excluded because it would enumerate as characters.
            if (value.Raw == null || value.Raw is string)
            {
                return null;
            }

            return value.Raw as IEnumerable;
        }

        /// <summary>
        /// An element's text: an option set gives its int, which is what the configured
        /// numbers refer to.
        /// </summary>
        private string ElementText(object element, RuleValue parent)
        {
            if (element is OptionSetValue option)
            {
                return option.Value.ToString();
            }

            // A null element gives empty text.
            return element?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Whether the configured value equals the candidate's. An option set is compared by
        /// its number, a boolean by true/false or 1/0, and anything else by its text.
        /// </summary>
        private static bool Matches(string candidate, RuleValue value, RuleParameters parameters)
        {
            if (candidate == null)
            {
                return false;
            }

            if (value.Raw is OptionSetValue option)
            {
                // A configured entry that is not a whole number never matches an option set.
                return int.TryParse(candidate.Trim(), out int configured) && configured == option.Value;
            }

            if (value.Raw is bool raw)
            {
                if (bool.TryParse(candidate.Trim(), out bool flag))
                {
                    return flag == raw;
                }

                // "1" matches true, and any other whole number matches false. So "0" and "2" both
                // match false.
                return int.TryParse(candidate.Trim(), out int option2) && (option2 == 1) == raw;
            }

            // Both sides are trimmed. Case handling follows parameters.Comparison.
            return string.Equals(candidate.Trim(), (value.Text ?? "").Trim(), parameters.Comparison);
        }
    }
}
