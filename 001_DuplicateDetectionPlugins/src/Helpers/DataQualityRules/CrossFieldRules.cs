/*
 * Three rules that check how a field on a record relates to one or more other fields on the same
 * record. Each rule reads its own value and fetches the others from otherValues through Other. A
 * missing or unreadable value on either side yields Compliant, and a broken relationship yields
 * the result mapped from config.SeverityEnum. The result's second flag is set only when the
 * configuration can't be applied: an unrecognised date order, or an empty field list.
 */
using System;
using System.Collections.Generic;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    // ------------------------------------------------------------------
    // These rules enforce a relationship between two fields on the same
    // record.
    // ------------------------------------------------------------------

    // Field A must be the same as (or different from) field B.
    public class FieldComparisonRule : BaseDataQualityCrossFieldRule
    {
        /// <summary>
        /// True means the two fields must be equal; false means they must differ.
        /// </summary>
        private readonly bool mustMatch;

        public FieldComparisonRule(bool mustMatch)
        {
            this.mustMatch = mustMatch;
        }

        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value, IDictionary<string, RuleValue> otherValues)
        {
            RuleParameters parameters = config.ParametersParsed;
            RuleValue other = Other(otherValues, parameters.CompareField);

            if (value == null || value.IsEmpty || other.IsEmpty)
            {
                // If either side is empty the matching checks say nothing.
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            int order;

            // When TryCompare can't order the two values, for example because their types don't
            // line up, the rule has nothing to judge and passes.
            if (!TryCompare(value, other, parameters.CaseSensitive, out order))
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            bool equal = order == 0;
            // With mustMatch true, "abc" against "abc" gives order 0, equal is true, and broken is
            // false. With mustMatch false, the same pair is broken.
            bool broken = mustMatch ? !equal : equal;

            if (broken)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
        }
    }

    // Date A must be before, on, after or on/after date B.
    public class DateOrderRule : BaseDataQualityCrossFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value, IDictionary<string, RuleValue> otherValues)
        {
            RuleParameters parameters = config.ParametersParsed;
            RuleValue other = Other(otherValues, parameters.CompareField);

            // AsDate returns null for anything it can't read as a date, so a non-date on either
            // side falls into the compliant branch below.
            DateTime? leftDate = value == null ? null : AsDate(value.Raw);
            DateTime? rightDate = AsDate(other.Raw);

            if (leftDate == null || rightDate == null)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            int compareTo = leftDate.Value.CompareTo(rightDate.Value);
            // The order name is trimmed and lower-cased, so " BeforeOrSame " selects
            // "beforeorsame".
            string order = (parameters.DateOrder ?? string.Empty).Trim().ToLowerInvariant();
            bool passes;

            switch (order)
            {
                case "before":
                    passes = compareTo < 0;
                    break;
                case "beforeorsame":
                    passes = compareTo <= 0;
                    break;
                case "after":
                    passes = compareTo > 0;
                    break;
                case "afterorsame":
                    passes = compareTo >= 0;
                    break;
                default:
                    // An unrecognised order name is not counted against the record, but the flag
                    // marks the configuration as unusable.
                    return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, true);
            }

            if (!passes)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
        }
    }

    // At least one of a list of fields must be filled in (e.g. email OR phone).
    public class AtLeastOneOfRule : BaseDataQualityCrossFieldRule
    {
        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn, RuleValue value, IDictionary<string, RuleValue> otherValues)
        {
            // The rule's own field counts as one of the alternatives, so a filled value passes
            // without looking at the others.
            if (value != null && !value.IsEmpty)
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
            }

            string[] fields = config.ParametersParsed.AnyOfFields;

            if (fields == null || fields.Length == 0)
            {
                // Nothing configured to check against.
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, true);
            }

            foreach (string fieldName in fields)
            {
                // The first listed field that holds a value ends the search as compliant.
                if (!Other(otherValues, fieldName).IsEmpty)
                {
                    return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.Compliant, false);
                }
            }

            // Reached only when the own field and every listed field are empty.
            return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
        }
    }
}
