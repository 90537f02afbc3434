/*
 * Refuses a data quality rule at save time when its settings could never be evaluated, by throwing
 * InvalidPluginExecutionException with a message meant for the user. Validate runs its checks in a
 * fixed order: first the rule's own field against live column metadata, then the JSON parameters,
 * then the settings each rule type needs, then the optional 'only for field' condition. The first
 * problem found is the one reported. Every metadata lookup goes through TryGetAttribute,
 * IsSupported decides which column types a rule may read at all, and ValidateCompareField holds
 * the checks shared by the rules that pair two fields.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.DataQualityRules;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace DuplicateDetection.Plugins
{
    // Checked when a data quality rule is saved, so a rule that cannot work is refused at the
    // moment it is created rather than going quietly wrong in the middle of a scan.
    public static partial class DataQualityRuleValidator
    {
        /// <summary>
        /// Returns silently when there is nothing to check against: no rule, a blank table name or
        /// no rule type. Otherwise it returns normally or throws at the first failing check, and it
        /// never changes the rule.
        /// </summary>
        public static void Validate(IOrganizationService orgServiceAsSystem, cow_DataQualityRule rule)
        {
            if (rule == null) return;

            var entity = rule.cow_EntitySchemaName;
            var field = rule.cow_FieldSchemaName;

            if (string.IsNullOrWhiteSpace(entity)) return;

            var ruleType = rule.cow_RuleType?.Value;
            if (ruleType == null) return;
            var rt = (DataQualityRuleConfig.RuleTypes)ruleType.Value;

            // Only the rule types covered by ReadsField must name a field. For every other type
            // the field may be blank and is not looked up here.
            if (ReadsField(rt))
            {
                if (string.IsNullOrWhiteSpace(field))
                    throw new InvalidPluginExecutionException("This rule type checks a field, so a field must be selected.");

                // A lookup failure of any kind comes back as null, so a misspelt name and a failed
                // metadata call both produce the 'does not exist' message.
                var fieldMeta = TryGetAttribute(orgServiceAsSystem, entity, field);
                if (fieldMeta == null)
                    throw new InvalidPluginExecutionException($"Field '{field}' does not exist on '{entity}'.");

                if (!IsSupported(fieldMeta))
                    throw new InvalidPluginExecutionException(
                        $"Field '{field}' is a {fieldMeta.AttributeType} field, which data quality rules cannot evaluate. Choose a different field.");

                // A rule that only works on certain column types is refused on any other type
                // here rather than returning a rule that can never pass.
                var fieldTypes = ApplicableTypes(rt);
                // A null list from ApplicableTypes leaves the field's type unrestricted. Otherwise
                // a column whose type is unknown, or is not in the list, is refused, and the
                // message names the accepted types.
                if (fieldTypes != null &&
                    (fieldMeta.AttributeType == null ||
                     Array.IndexOf(fieldTypes, fieldMeta.AttributeType.Value) < 0))
                    throw new InvalidPluginExecutionException(
                        $"'{RuleTypeName(rt)}' cannot be used on '{field}', which is a {fieldMeta.AttributeType} field. " +
                        $"It works on: {string.Join(", ", fieldTypes.Select(t => t.ToString()))}. " +
                        $"Use 'Required' if you only need to check that the field has a value.");
            }

            // Parameters are parsed for every rule type, including types that read none of them,
            // so malformed JSON blocks the save of any rule. Because parsing comes after the field
            // checks, a field problem is reported first.
            var p = ParseParameters(rule.cow_Parameters);

            // A rule type with no case here needs nothing beyond the field checks above.
            switch (rt)
            {
                case DataQualityRuleConfig.RuleTypes.REGEX:
                    if (string.IsNullOrWhiteSpace(rule.cow_Regex))
                        throw new InvalidPluginExecutionException("A regular expression rule needs a pattern.");
                    // Matching the empty string forces the pattern to be parsed. A syntax error
                    // surfaces as ArgumentException, and the two-second timeout bounds the trial
                    // match itself.
                    try { Regex.Match(string.Empty, rule.cow_Regex, RegexOptions.None, TimeSpan.FromSeconds(2)); }
                    catch (ArgumentException ex)
                    {
                        throw new InvalidPluginExecutionException("The regular expression is not valid: " + ex.Message);
                    }
                    break;

                case DataQualityRuleConfig.RuleTypes.MinLength:
                case DataQualityRuleConfig.RuleTypes.NumberOfActivities:
                    // Zero passes. A missing value and a negative value get different messages
                    // from RequireNonNegative.
                    RequireNonNegative(rule.cow_MinimumValue, "a minimum value");
                    break;

                case DataQualityRuleConfig.RuleTypes.LastModified:
                case DataQualityRuleConfig.RuleTypes.LastActivity:
                    RequireNonNegative(rule.cow_NotOlderThanXDays, "a number of days");
                    break;

                case DataQualityRuleConfig.RuleTypes.AllowedValues:
                    RequireValues(p.AllowedValues, "at least one allowed value");
                    break;

                case DataQualityRuleConfig.RuleTypes.DisallowedValues:
                    RequireValues(p.DisallowedValues, "at least one disallowed value");
                    break;

                case DataQualityRuleConfig.RuleTypes.MustNotContain:
                    RequireValues(p.MustNotContain, "at least one term that must not appear");
                    break;

                case DataQualityRuleConfig.RuleTypes.NumberRange:
                    // Either bound alone is enough. When both are given, equal bounds pass, so min
                    // 5 with max 5 is accepted while min 10 with max 5 is refused.
                    if (p.Min == null && p.Max == null)
                        throw new InvalidPluginExecutionException("A range rule needs a minimum, a maximum, or both.");
                    if (p.Min != null && p.Max != null && p.Min > p.Max)
                        throw new InvalidPluginExecutionException("The minimum cannot be greater than the maximum.");
                    break;

                case DataQualityRuleConfig.RuleTypes.MaxLength:
                    // Only a positive length, e.g. 1, breaks out. Null, zero or a negative length
                    // falls through to the exception.
                    if (p.MaxLength != null && p.MaxLength > 0) break;
                    throw new InvalidPluginExecutionException("A maximum length rule needs a length greater than zero.");

                case DataQualityRuleConfig.RuleTypes.FieldsMatch:
                case DataQualityRuleConfig.RuleTypes.FieldsDiffer:
                case DataQualityRuleConfig.RuleTypes.DateOrder:
                    // The three two-field rule types share their checks, so those checks sit in
                    // ValidateCompareField.
                    ValidateCompareField(orgServiceAsSystem, entity, field, rt, p);
                    break;

                case DataQualityRuleConfig.RuleTypes.AtLeastOneOf:
                    // Each listed name is trimmed before it is compared or looked up, and the
                    // first bad entry stops the save.
                    if (!p.HasAnyOfFields)
                        throw new InvalidPluginExecutionException(
                            "An 'at least one of' rule needs the other fields of the group.");
                    foreach (var other in p.AnyOfFields)
                    {
                        if (string.IsNullOrWhiteSpace(other))
                            throw new InvalidPluginExecutionException("The group contains a blank field name.");
                        // The trimmed entry is compared case-insensitively with the rule's own
                        // field, so ' Name ' against 'name' is refused as a self-reference.
                        if (string.Equals(other.Trim(), field, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidPluginExecutionException(
                                $"'{other}' is the rule's own field - list only the OTHER fields of the group.");
                        var otherMeta = TryGetAttribute(orgServiceAsSystem, entity, other.Trim());
                        if (otherMeta == null)
                            throw new InvalidPluginExecutionException($"Field '{other}' does not exist on '{entity}'.");
                        if (!IsSupported(otherMeta))
                            throw new InvalidPluginExecutionException(
                                $"Field '{other}' is a {otherMeta.AttributeType} field, which data quality rules cannot evaluate.");
                    }
                    break;

                case DataQualityRuleConfig.RuleTypes.SelectionCount:
                    // Same bound rules as NumberRange: min 3 with max 1 is refused, and a min
                    // alone or a max alone is accepted.
                    if (p.Min == null && p.Max == null)
                        throw new InvalidPluginExecutionException(
                            "A selection count rule needs a minimum, a maximum, or both.");
                    if (p.Min != null && p.Max != null && p.Min > p.Max)
                        throw new InvalidPluginExecutionException("The minimum cannot be greater than the maximum.");
                    break;

                case DataQualityRuleConfig.RuleTypes.TextFormat:
                    // Which format names count as known is decided by
                    // TextFormatRule.IsKnownFormat. The message names the choices offered to the
                    // user.
                    if (!TextFormatRule.IsKnownFormat(p.Format))
                        throw new InvalidPluginExecutionException(
                            "Choose a format: email, phone, url or postcode.");
                    break;

                case DataQualityRuleConfig.RuleTypes.DateWindow:
                    // The check is trimmed and lowercased, so ' WithinDays ' is accepted as
                    // 'withindays'. A missing value becomes an empty string and is refused.
                    var dateRule = (p.DateRule ?? "").Trim().ToLowerInvariant();
                    if (dateRule != "past" && dateRule != "future" && dateRule != "withindays" && dateRule != "olderthandays")
                        throw new InvalidPluginExecutionException(
                            "Choose a date check: past, future, withinDays or olderThanDays.");
                    // Only the two day-based checks need Days, and zero is allowed. The past and
                    // future checks do not read Days here.
                    if ((dateRule == "withindays" || dateRule == "olderthandays") &&
                        (p.Days == null || p.Days < 0))
                        throw new InvalidPluginExecutionException(
                            "This date check needs a number of days that is zero or more.");
                    break;
            }

            // The 'only for field' condition is the one settings group that works the same
            // whatever the rule type is, so it is checked once rather than inside each case:
            // a condition needs a comparison and something to compare with when the comparison
            // is one that takes a value, a field that exists, and a known comparison.
            if (!string.IsNullOrWhiteSpace(rule.cow_OnlyForFieldSchemaName))
            {
                // The comparison is checked first because every later step reads its value.
                if (rule.cow_OnlyForFieldRule == null)
                    throw new InvalidPluginExecutionException(
                        "Choose how the 'only for field' value should be compared.");
                var comparison = rule.cow_OnlyForFieldRule.Value;
                // IsEmpty and IsNotEmpty test the field on its own, so they are the only
                // comparisons allowed without a value. For every other comparison only a null
                // value is refused here.
                if (comparison != (int)DataQualityRuleConfig.OnlyForFieldRules.IsEmpty &&
                    comparison != (int)DataQualityRuleConfig.OnlyForFieldRules.IsNotEmpty &&
                    rule.cow_OnlyForFieldValue == null)
                    throw new InvalidPluginExecutionException(
                        "The 'only for field' comparison needs a value.");
                // The field must exist on the rule's table. Unlike the rule's own field, its
                // column type is not passed through IsSupported.
                if (TryGetAttribute(orgServiceAsSystem, entity, rule.cow_OnlyForFieldSchemaName) == null)
                    throw new InvalidPluginExecutionException(
                        $"The 'only for' field '{rule.cow_OnlyForFieldSchemaName}' does not exist on '{entity}'.");
                // Enum.IsDefined on the raw integer refuses option values that have no member in
                // OnlyForFieldRules.
                if (!Enum.IsDefined(typeof(DataQualityRuleConfig.OnlyForFieldRules), comparison))
                    throw new InvalidPluginExecutionException(
                        "That 'only for field' comparison is not a known one.");
            }
        }

        /// <summary>
        /// Blank input yields default parameters, and so does JSON that deserialises to null, such
        /// as the literal null. Any deserialisation error becomes a user-facing exception that
        /// carries the parser's message.
        /// </summary>
        private static RuleParameters ParseParameters(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new RuleParameters();
            try
            {
                return JsonConvert.DeserializeObject<RuleParameters>(json) ?? new RuleParameters();
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("The rule parameters are not valid JSON: " + ex.Message);
            }
        }

        /// <summary>
        /// Refuses a null or empty list, and also a list whose entries are all null or whitespace,
        /// e.g. ["", " "]. A single non-blank entry is enough to pass.
        /// </summary>
        private static void RequireValues(string[] values, string what)
        {
            if (values == null || values.Length == 0 || values.All(string.IsNullOrWhiteSpace))
                throw new InvalidPluginExecutionException($"This rule type needs {what}.");
        }

        /// <summary>
        /// The 'what' text doubles as the subject of the message: 'a number of days' becomes 'A
        /// number of days cannot be negative.'
        /// </summary>
        private static void RequireNonNegative(int? value, string what)
        {
            if (value == null)
                throw new InvalidPluginExecutionException($"This rule type needs {what}.");
            if (value < 0)
                throw new InvalidPluginExecutionException($"{char.ToUpper(what[0])}{what.Substring(1)} cannot be negative.");
        }

        // The rule types that read a field's value. These are the ones where the wrong type
        // of field makes the rule unusable.
        public static bool ReadsField(DataQualityRuleConfig.RuleTypes ruleType)
        {
            // Works on the enum's numeric values. It is true from REGEX up to MinLength, and from
            // six above REGEX up to AtLeastOneOf, both ranges inclusive. Renumbering or reordering
            // the enum therefore changes which types must name a field.
            var value = (int)ruleType;
            var first = (int)DataQualityRuleConfig.RuleTypes.REGEX;
            return (value >= first && value <= (int)DataQualityRuleConfig.RuleTypes.MinLength) ||
                   (value >= first + 6 && value <= (int)DataQualityRuleConfig.RuleTypes.AtLeastOneOf);
        }

        private static bool IsTextOnlyRule(DataQualityRuleConfig.RuleTypes ruleType)
        {
            switch (ruleType)
            {
                case DataQualityRuleConfig.RuleTypes.REGEX:
                case DataQualityRuleConfig.RuleTypes.MinLength:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only two types have friendly names. Every other type falls back to its enum member name
        /// in error messages.
        /// </summary>
        private static string RuleTypeName(DataQualityRuleConfig.RuleTypes ruleType)
        {
            switch (ruleType)
            {
                case DataQualityRuleConfig.RuleTypes.REGEX: return "Regular expression validation";
                case DataQualityRuleConfig.RuleTypes.MinLength: return "Minimum length";
                default: return ruleType.ToString();
            }
        }

        private static bool IsTextAttribute(AttributeTypeCode? attributeType)
        {
            return attributeType == AttributeTypeCode.String || attributeType == AttributeTypeCode.Memo;
        }

        private static void ValidateCompareField(
            IOrganizationService orgServiceAsSystem, string entity, string field,
            DataQualityRuleConfig.RuleTypes ruleType, RuleParameters parameters)
        {
            if (!parameters.HasCompareField)
                throw new InvalidPluginExecutionException(
                    "This rule compares two fields, so the other field must be chosen.");

            // The other name is trimmed and compared case-insensitively with the rule's field, so
            // 'Name' against 'name' is refused as comparing a field with itself.
            var other = parameters.CompareField.Trim();
            if (string.Equals(other, field, StringComparison.OrdinalIgnoreCase))
                throw new InvalidPluginExecutionException(
                    "A field cannot be compared with itself.");

            var otherMeta = TryGetAttribute(orgServiceAsSystem, entity, other);
            if (otherMeta == null)
                throw new InvalidPluginExecutionException(
                    $"Field '{other}' does not exist on '{entity}'.");
            if (!IsSupported(otherMeta))
                throw new InvalidPluginExecutionException(
                    $"Field '{other}' is a {otherMeta.AttributeType} field, which data quality rules cannot evaluate.");

            // A date can only be put in order against another date, so pairing a date with a
            // number or text is a rule that could never pass and is refused here instead.
            if (ruleType == DataQualityRuleConfig.RuleTypes.FieldsMatch ||
                ruleType == DataQualityRuleConfig.RuleTypes.FieldsDiffer)
            {
                // The rule's own field is looked up again here. If its metadata cannot be read,
                // the date pairing check is skipped rather than refused.
                var ownMeta = TryGetAttribute(orgServiceAsSystem, entity, field);
                if (ownMeta != null && DateKindMismatch(ownMeta, otherMeta))
                    throw new InvalidPluginExecutionException(
                        $"'{field}' and '{other}' cannot be compared: a date can only be compared with another date.");
            }

            // A date order rule can only compare dates, and needs to know which order it
            // enforces. Both are checked here so a rule that is missing either is caught at
            // the moment it is saved, not on the first scan.
            if (ruleType == DataQualityRuleConfig.RuleTypes.DateOrder)
            {
                // Only the other field's column type is checked at this point.
                if (otherMeta.AttributeType != AttributeTypeCode.DateTime)
                    throw new InvalidPluginExecutionException(
                        $"Field '{other}' is not a date, so it cannot be compared as one.");

                var rules = new[] { "before", "beforeorsame", "after", "afterorsame" };
                // The order is trimmed and lowercased before the lookup, so 'BeforeOrSame' matches
                // 'beforeorsame'. A null value becomes empty and is refused.
                var order = (parameters.DateOrder ?? string.Empty).Trim().ToLowerInvariant();
                if (!rules.Contains(order))
                    throw new InvalidPluginExecutionException(
                        "A date order rule needs 'dateOrder' set to before, beforeOrSame, after or afterOrSame.");
            }
        }

        // Null-tolerant: a missing field counts as not being a date.
        private static bool DateKindMismatch(AttributeMetadata own, AttributeMetadata other)
        {
            // Date with date, or text with number, gives false (no mismatch). Date with text gives
            // true.
            var ownIsDate = own != null && own.AttributeType == AttributeTypeCode.DateTime;
            var otherIsDate = other != null && other.AttributeType == AttributeTypeCode.DateTime;
            return ownIsDate != otherIsDate;
        }

        private static bool IsSupported(AttributeMetadata attribute)
        {
            // Null metadata and a null type both count as unsupported.
            var type = attribute?.AttributeType;
            if (type == null) return false;
            // Virtual is the type a multi-select choice column reports.
            if (type == AttributeTypeCode.Virtual)
                return attribute is EnumAttributeMetadata;
            // Any type not listed below is unsupported; a Uniqueidentifier column, for example, is
            // refused.
            switch (type.Value)
            {
                case AttributeTypeCode.BigInt:
                case AttributeTypeCode.Boolean:
                case AttributeTypeCode.DateTime:
                case AttributeTypeCode.Decimal:
                case AttributeTypeCode.Double:
                case AttributeTypeCode.Integer:
                case AttributeTypeCode.Lookup:
                case AttributeTypeCode.Memo:
                case AttributeTypeCode.Money:
                case AttributeTypeCode.Owner:
                case AttributeTypeCode.Picklist:
                case AttributeTypeCode.Customer:
                case AttributeTypeCode.String:
                case AttributeTypeCode.State:
                case AttributeTypeCode.Status:
                    return true;
                default:
                    return false;
            }
        }

        private static AttributeMetadata TryGetAttribute(IOrganizationService orgServiceAsSystem, string entity, string attribute)
        {
            try
            {
                // Both names are lowercased to form logical names. RetrieveAsIfPublished makes a
                // column that is saved but not yet published count as existing.
                var req = new RetrieveAttributeRequest
                {
                    EntityLogicalName = entity.ToLowerInvariant(),
                    LogicalName = attribute.ToLowerInvariant(),
                    RetrieveAsIfPublished = true
                };
                return ((RetrieveAttributeResponse)orgServiceAsSystem.Execute(req)).AttributeMetadata;
            }
            catch
            {
                // Every failure, not only 'attribute not found', maps to null, which callers
                // report as a field that does not exist.
                return null;
            }
        }
    }
}
