/*
 * Rules that each judge a single field value against a DataQualityRuleConfig and return Compliant
 * or the result mapped from the configured severity. Nearly all of them treat a null or empty
 * value as compliant. MustBeEmptyRule turns that around, and MaxLengthRule counts an empty value
 * as length zero. LookupTargetActiveRule relies on a RecordStateCache handed in by its creator,
 * and DateWindowRule on a clock value fixed at construction. TextFormatRule keeps a static table
 * of named patterns that callers can check with IsKnownFormat. Every result in this file carries
 * the second flag as false.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    // ------------------------------------------------------------------
    // Rules in this file look at one field of the record.
    // ------------------------------------------------------------------

    // The record this record looks up must be Active.
    public class LookupTargetActiveRule : BaseDataQualityFieldRule
    {
        /// <summary>
        /// Answers whether the looked-up record is active; it can return null when the state isn't
        /// known.
        /// </summary>
        private readonly RecordStateCache stateCache;

        public LookupTargetActiveRule(RecordStateCache stateCache)
        {
            this.stateCache = stateCache;
        }

        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            if (value == null || value.IsEmpty)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            // Only lookup values are checked; a value of any other type passes.
            EntityReference target = value.Raw as EntityReference;

            if (target == null)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            // A null answer from the cache means unknown and passes; only an explicit false is a
            // violation.
            bool? active = stateCache.IsActive(target.LogicalName, target.Id);

            if (active == null)
            {
                // The state of the other record is unknown.
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            if (active.Value == false)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
        }
    }

    // The field must be a number between the configured minimum and maximum.
    public class NumberRangeRule : BaseDataQualityFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            if (value == null || value.IsEmpty)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            decimal? number = ToDecimal(value);

            if (number == null)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            RuleParameters parameters = config.ParametersParsed;

            // A missing Min or Max leaves that side open, and both bounds are inclusive. With Min
            // 1 and Max 10, the value 10 passes and 10.5 fails.
            bool tooLow = parameters.Min != null && number.Value < parameters.Min.Value;
            bool tooHigh = parameters.Max != null && number.Value > parameters.Max.Value;

            if (tooLow || tooHigh)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
        }

        /// <summary>
        /// Tries the typed raw values first, then falls back to parsing Text. Returns null when
        /// nothing yields a number, and the caller then treats the value as compliant.
        /// </summary>
        private static decimal? ToDecimal(RuleValue value)
        {
            if (value.Raw is Money money)
            {
                return money.Value;
            }

            if (value.Raw is int)
            {
                return (int)value.Raw;
            }

            if (value.Raw is long)
            {
                return (long)value.Raw;
            }

            if (value.Raw is decimal)
            {
                return (decimal)value.Raw;
            }

            if (value.Raw is double)
            {
                // A double outside decimal's range, or NaN, makes this cast throw
                // OverflowException.
                return (decimal)(double)value.Raw;
            }

            // Parsing uses NumberStyles.Any with the invariant culture, so thousands separators
            // and exponents are accepted; "1,234.5" becomes 1234.5.
            if (decimal.TryParse(value.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal parsed))
            {
                return parsed;
            }

            return null;
        }
    }

    // The field must be in the past, future or a length of time away from today.
    public class DateWindowRule : BaseDataQualityFieldRule
    {
        /// <summary>
        /// The same instant serves as now for every value this instance checks.
        /// </summary>
        private readonly DateTime utcNow;

        // The clock is passed in by the caller.
        public DateWindowRule(DateTime utcNow)
        {
            this.utcNow = utcNow;
        }

        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            if (value == null || value.IsEmpty)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            if (!(value.Raw is DateTime))
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            // Converting to UTC lets the value be compared with utcNow; a DateTime of unspecified
            // kind is treated as local time by ToUniversalTime.
            DateTime theDate = ((DateTime)value.Raw).ToUniversalTime();
            RuleParameters parameters = config.ParametersParsed;
            // Without Days the window is zero. "withindays" then passes only at exactly now, and
            // "olderthandays" for any moment in the past.
            int days = parameters.Days ?? 0;
            bool passes;

            switch ((parameters.DateRule ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "past":
                    passes = theDate <= utcNow;
                    break;
                case "future":
                    passes = theDate >= utcNow;
                    break;
                case "withindays":
                    // The absolute value makes both directions count. With Days 30, a date 10 days
                    // ahead or 29 days back passes, and one 31 days back fails.
                    passes = Math.Abs((theDate - utcNow).TotalDays) <= days;
                    break;
                case "olderthandays":
                    // The check is strict. With Days 30, a date exactly 30 days ago fails and one
                    // 31 days ago passes.
                    passes = (utcNow - theDate).TotalDays > days;
                    break;
                default:
                    // An unrecognised DateRule checks nothing and passes.
                    return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            if (!passes)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
        }
    }

    // The text in the field must not be longer than the configured number of characters.
    public class MaxLengthRule : BaseDataQualityFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            // The text is trimmed before it is counted, so with MaxLength 5 the value "  abc  "
            // measures 3 and passes. A null value counts as empty and passes too.
            string text = (value?.Text ?? string.Empty).Trim();
            int? maximum = config.ParametersParsed.MaxLength;

            if (maximum == null || text.Length <= maximum.Value)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
        }
    }

    // The text in the field must not contain any of the piped pieces.
    public class MustNotContainRule : BaseDataQualityFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            if (value == null || value.IsEmpty)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            RuleParameters parameters = config.ParametersParsed;

            // With no terms configured there is nothing to forbid.
            if (parameters.HasMustNotContain == false)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            string text = value.Text ?? string.Empty;

            // Blank terms are skipped and each term is trimmed before the search. The
            // StringComparison comes from the parameters, so with a case-insensitive comparison
            // the term "test" is found in "My TEST account".
            bool contains = parameters.MustNotContain.Where(term => !string.IsNullOrWhiteSpace(term))
                .Any(term => text.IndexOf(term.Trim(), parameters.Comparison) >= 0);

            if (!contains)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
        }
    }

    // The text must not start or end with a space, or contain two spaces next to each other.
    public class NoSurroundingWhitespaceRule : BaseDataQualityFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            if (value == null || value.IsEmpty)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            string text = value.Text ?? string.Empty;

            // Trim strips any leading or trailing whitespace, tabs and newlines included, but the
            // inner check looks only for two space characters in a row. So " a" and "a  b" fail,
            // while "a\t\tb" passes.
            if (text != text.Trim() || text.Contains("  "))
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
        }
    }

    // The field must look like one of a small set of known formats.
    public class TextFormatRule : BaseDataQualityFieldRule
    {
        /// <summary>
        /// Caps each pattern match at two seconds.
        /// </summary>
        private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

        // The known formats and their patterns.
        private static readonly System.Collections.Generic.Dictionary<string, string> Patterns = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "email", "^[^@\\s]+@[^@\\s]+\\.[^@\\s]{2,}$" },
            { "phone", "^\\+?[0-9()\\-.\\s]{6,20}$" },
            { "url", "^(https?://)?[^\\s./]+(\\.[^\\s./]+)+(/\\S*)?$" },
            { "postcode", "^[A-Za-z0-9][A-Za-z0-9\\-\\s]{1,10}$" }
        };

        // True when the format is one of the known formats.
        public static bool IsKnownFormat(string format)
        {
            return !string.IsNullOrWhiteSpace(format) && Patterns.ContainsKey(format.Trim());
        }

        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            if (value == null || value.IsEmpty)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            // The format name is trimmed before the lookup, as in IsKnownFormat.
            string format = (config.ParametersParsed.Format ?? string.Empty).Trim();

            if (!Patterns.TryGetValue(format, out string pattern))
            {
                // An unknown format verifies nothing.
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            bool matches;

            try
            {
                matches = Regex.IsMatch((value.Text ?? string.Empty).Trim(), pattern, RegexOptions.IgnoreCase, MatchTimeout);
            }
            catch (RegexMatchTimeoutException)
            {
                // A match that runs out of time counts as not matching, so the value is reported
                // as a violation.
                matches = false;
            }

            if (!matches)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
        }
    }

    // The field must be left empty.
    public class MustBeEmptyRule : BaseDataQualityFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value = null)
        {
            // Any non-empty value breaks this rule; null or empty is the passing case.
            if (value != null && !value.IsEmpty)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
        }
    }
}
