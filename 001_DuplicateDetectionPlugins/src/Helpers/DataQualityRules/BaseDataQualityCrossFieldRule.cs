using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    /// <summary>
    /// Shared shapes for the rules that look at a second field: the cross-field comparisons
    /// and the conditional rules, which run against the record's other fields.
    /// </summary>
    public abstract class BaseDataQualityCrossFieldRule : BaseDataQualityFieldRule
    {
        /// <summary>
        /// Satisfies the field-rule contract by running the rule with no other field values.
        /// </summary>
        public sealed override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn = null, RuleValue value = null)
        {
            // The map is empty, so every other field reads as Absent.
            return this.Calculate(config, recordId, recordModifiedOn, value, new Dictionary<string, RuleValue>(StringComparer.OrdinalIgnoreCase));
        }

        public abstract DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value, IDictionary<string, RuleValue> otherValues);

        /// <summary>
        /// The other field's value: Absent when the field was not read or carries no value,
        /// which the callers treat exactly as an empty value.
        /// </summary>
        protected static RuleValue Other(IDictionary<string, RuleValue> otherValues, string field)
        {
            // A null stored under the key is treated the same as a missing key.
            return otherValues != null && !string.IsNullOrWhiteSpace(field) && otherValues.TryGetValue(field, out RuleValue value)
                ? (value ?? RuleValue.Absent()) : RuleValue.Absent();
        }

        /// <summary>
        /// Orders two values of the same kind - numbers and dates by their own order, anything
        /// else by text - ignoring case unless the rule is case-sensitive. Returns false when
        /// either value is null.
        /// </summary>
        protected static bool TryCompare(RuleValue left, RuleValue right, bool caseSensitive, out int comparison)
        {
            comparison = 0;
            if (left == null || right == null)
            {
                return false;
            }

            // Two lookups are equal when they point at the same record.
            if (left.Raw is EntityReference a && right.Raw is EntityReference b)
            {
                // Lookups give 0 or 1 by id alone, without comparing logical names. So only
                // equality is meaningful, not order.
                comparison = a.Id == b.Id ? 0 : 1;
                return true;
            }

            // Dates are tried before numbers. Both sides must be the same kind, otherwise the
            // comparison falls through to text.
            DateTime? leftDate = AsDate(left.Raw);
            DateTime? rightDate = AsDate(right.Raw);
            if (leftDate.HasValue && rightDate.HasValue)
            {
                comparison = leftDate.Value.CompareTo(rightDate.Value);
                return true;
            }

            decimal? leftNumber = AsNumber(left.Raw);
            decimal? rightNumber = AsNumber(right.Raw);
            if (leftNumber.HasValue && rightNumber.HasValue)
            {
                comparison = leftNumber.Value.CompareTo(rightNumber.Value);
                return true;
            }

            // Mixed or other kinds compare as trimmed text, ordinally. Example: "10" sorts before
            // "9".
            comparison = string.Compare((left.Text ?? string.Empty).Trim(), (right.Text ?? string.Empty).Trim(),
                caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            return true;
        }

        /// <summary>
        /// Only a DateTime counts as a date. Date text does not.
        /// </summary>
        protected static DateTime? AsDate(object raw)
        {
            return raw is DateTime date ? date : (DateTime?)null;
        }

        protected static decimal? AsNumber(object raw)
        {
            switch (raw)
            {
                case null:
                    return null;
                case Money money:
                    return money.Value;
                case int value:
                    return value;
                case long value2:
                    return value2;
                case decimal value3:
                    return value3;
                case double value4:
                    // The cast throws OverflowException for NaN or a double beyond decimal's
                    // range.
                    return (decimal)value4;
                // An option set compares by its number, so it orders against plain integers and
                // other numbers.
                case OptionSetValue option:
                    return option.Value;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Turns comparison text into a typed value of the other side's kind - dates and numbers
        /// in invariant culture - and as plain text otherwise. False when the text does not
        /// read as that kind.
        /// </summary>
        protected static bool TryParseLike(RuleValue sample, string text, out RuleValue parsed)
        {
            parsed = null;
            if (text == null)
            {
                return false;
            }

            text = text.Trim();
            // Date is checked before number, matching the order TryCompare uses.
            if (sample != null && AsDate(sample.Raw).HasValue)
            {
                if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                {
                    return false;
                }

                parsed = new RuleValue(date, text, false);
                return true;
            }

            if (sample != null && AsNumber(sample.Raw).HasValue)
            {
                // NumberStyles.Any with invariant culture accepts thousands separators. Example:
                // "1,5" reads as 15, not 1.5.
                if (!decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal number))
                {
                    return false;
                }

                parsed = new RuleValue(number, text, false);
                return true;
            }

            // With no typed sample, the text is taken as it is, so this branch never fails.
            parsed = RuleValue.FromText(text);
            return true;
        }
    }
}
