/*
 * Evaluates the configured data quality rules against a single record and produces one result per
 * rule. The constructor maps each rule type to a handler object. CalculateAll loads the entity's
 * rule configurations and runs Calculate on each one, sharing one owner cache across those calls.
 * Calculate first applies the owner scope (business unit or team) and then the field value scope.
 * If either one excludes the record, it returns NotApplicable. Otherwise it reads the values the
 * rule needs and hands them to that rule type's handler. Owners, business units, team memberships
 * and field values may be read through the organization service along the way.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers.DataQualityRules;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// Holds one handler per rule type and the caches used to read values. Calculate reads through
    /// orgService, so each instance is tied to the service it was built with.
    /// </summary>
    public class DataQualityRuleResultCalculator
    {
        /// <summary>
        /// Service used for configuration loading, owner, business unit and team lookups, and the
        /// modifiedon fallback read. It is also handed to the handlers and caches that need server
        /// access.
        /// </summary>
        private readonly IOrganizationService orgService;
        /// <summary>
        /// Lookup from rule type to handler. Calculate throws when a configuration's type has no
        /// entry, so each rule type in use needs a handler here.
        /// </summary>
        private Dictionary<DataQualityRuleConfig.RuleTypes, BaseDataQualityFieldRule> rules;

        public DataQualityRuleResultCalculator(IOrganizationService orgService)
        {
            this.orgService = orgService ?? throw new ArgumentNullException(nameof(orgService));

            // Allowed and disallowed values share ValueSetRule, and match and differ share
            // FieldComparisonRule; the boolean argument picks the mode. The time-based handlers
            // receive DateTime.UtcNow as it was when this calculator was built.
            rules = new Dictionary<DataQualityRuleConfig.RuleTypes, BaseDataQualityFieldRule>
            {
                { DataQualityRuleConfig.RuleTypes.MinLength, new MinLengthRule() },
                { DataQualityRuleConfig.RuleTypes.REGEX, new RegexRule() },
                { DataQualityRuleConfig.RuleTypes.LastActivity, new LastActivityRule(orgService, DateTime.UtcNow) },
                { DataQualityRuleConfig.RuleTypes.LastModified, new LastModifiedRule(DateTime.UtcNow) },
                { DataQualityRuleConfig.RuleTypes.NumberOfActivities, new NumberOfActivitiesRule(orgService) },
                { DataQualityRuleConfig.RuleTypes.Flow, new FlowRule(orgService) },
                { DataQualityRuleConfig.RuleTypes.Required, new RequiredRule() },
                { DataQualityRuleConfig.RuleTypes.MustBeEmpty, new MustBeEmptyRule() },
                { DataQualityRuleConfig.RuleTypes.AllowedValues, new ValueSetRule(true) },
                { DataQualityRuleConfig.RuleTypes.DisallowedValues, new ValueSetRule(false) },
                { DataQualityRuleConfig.RuleTypes.NumberRange, new NumberRangeRule() },
                { DataQualityRuleConfig.RuleTypes.DateWindow, new DateWindowRule(DateTime.UtcNow) },
                { DataQualityRuleConfig.RuleTypes.MaxLength, new MaxLengthRule() },
                { DataQualityRuleConfig.RuleTypes.MustNotContain, new MustNotContainRule() },
                { DataQualityRuleConfig.RuleTypes.TextFormat, new TextFormatRule() },
                { DataQualityRuleConfig.RuleTypes.NoSurroundingWhitespace, new NoSurroundingWhitespaceRule() },
                { DataQualityRuleConfig.RuleTypes.SelectionCount, new SelectionCountRule() },
                { DataQualityRuleConfig.RuleTypes.FieldsMatch, new FieldComparisonRule(true) },
                { DataQualityRuleConfig.RuleTypes.FieldsDiffer, new FieldComparisonRule(false) },
                { DataQualityRuleConfig.RuleTypes.DateOrder, new DateOrderRule() },
                { DataQualityRuleConfig.RuleTypes.AtLeastOneOf, new AtLeastOneOfRule() },
            };

            // LookupTargetActive is added after the initializer because its handler needs
            // StateCache, which is created only here.
            StateCache = new RecordStateCache(orgService);
            rules[DataQualityRuleConfig.RuleTypes.LookupTargetActive] = new LookupTargetActiveRule(StateCache);

            MetadataCache = new AttributeMetadataCache(orgService);
            // ValueReader is given MetadataCache, so the metadata cache must exist before the
            // reader is built.
            ValueReader = new RuleValueReader(orgService, MetadataCache);
        }

        public AttributeMetadataCache MetadataCache { get; private set; }
        public RuleValueReader ValueReader { get; private set; }
        public RecordStateCache StateCache { get; private set; }

	// calculates all rules configured for the entity for the given record
        public DataQualityRuleConfigWithResult[] CalculateAll(string entity, Guid recordId)
        {
            // Keyed by entity and record id, so the owner of the record is retrieved at most once
            // across all rules in this call.
            Dictionary<string, EntityReference> ownersCache = new Dictionary<string, EntityReference>();

            // When no rules are configured for the entity, an empty array is returned and no other
            // server call is made.
            DataQualityRuleConfig[] configList = DataQualityRuleConfigurationHelper.Get(orgService, entity);
            if (configList.Length == 0)
            {
                return new DataQualityRuleConfigWithResult[] { };
            }

            List<DataQualityRuleConfigWithResult> result = new List<DataQualityRuleConfigWithResult>();

            foreach (DataQualityRuleConfig config in configList)
            {
                // Value, owner and modified-on date are passed as null. Calculate therefore reads
                // each of them itself whenever a rule needs it.
                DataQualityRuleCalculationResult ruleResult = Calculate(config, recordId, null, null, null, ownersCache);
                result.Add(new DataQualityRuleConfigWithResult
                {
                    DataQualityRuleConfig = config,
                    Result = ruleResult.Result,
                    DoNotUpdate = ruleResult.DoNotUpdate,
                });
            }

            return result.ToArray();
        }

	// returns the result of the rule in the DataQualityRuleConfig for the given record
        public DataQualityRuleCalculationResult Calculate(
            DataQualityRuleConfig config,
            Guid recordId,
            DateTime? recordModifiedOn,
            RuleValue value,
            EntityReference ownerRef,
            Dictionary<string, EntityReference> ownersCache,
            Entity record = null,
            Entity preImage = null,
            bool allowServerReads = true)
        {
            //determine field owner
            //  .. compare against configuration
            //  .. exit if record is not owned by BU or Team (if specified)

            if (SkippedByOwnerFilter(config, recordId, ownerRef, ownersCache, orgService))
            {
                // The second argument is the DoNotUpdate flag that CalculateAll copies into each
                // result; scope exclusions set it to false.
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.NotApplicable, false);
            }

            // When no record is supplied, an empty entity of the configured table is passed
            // instead of null. Value reading further down still receives the caller's original
            // record, which may be null.
            if (SkippedByFieldValueFilter(
                config,
                recordId,
                orgService,
                record ?? new Entity(config.Entity),
                preImage,
                allowServerReads))
            {
                return new DataQualityRuleCalculationResult(cow_dataqualityruleresult.NotApplicable, false);
            }

            // A value supplied by the caller is used as given. It is read only for field-based
            // rules that arrive without one, from record, preImage or, when allowServerReads is
            // true, the server.
            if (config.IsFieldValueBasedRule && value == null)
            {
                value = ValueReader.Read(
                    record: record,
                    preImage: preImage,
                    recordId: recordId,
                    entityLogicalName: config.Entity,
                    attribute: config.Field,
                    allowRetrieve: allowServerReads);
            }

            // A supplied modified date is used as is. Otherwise modifiedon is retrieved, and if it
            // is empty the current UTC time stands in, so the rule sees a record modified just
            // now.
            if (config.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.LastModified && !recordModifiedOn.HasValue)
            {
                Entity modifiedRecord = orgService.Retrieve(config.Entity, recordId, new ColumnSet("modifiedon"));
                DateTime? modifiedOn = modifiedRecord.GetAttributeValue<DateTime?>("modifiedon");
                recordModifiedOn = modifiedOn ?? DateTime.UtcNow;
            }

            if (!rules.ContainsKey(config.RuleTypeEnum))
            {
                throw new InvalidPluginExecutionException(
                    string.Format("DataQualityRuleResultCalculator rule type {0} has no handler.", config.RuleTypeEnum));
            }

            // Get rule
            BaseDataQualityFieldRule rule = rules[config.RuleTypeEnum];
            // Cross-field handlers also need the values of the configuration's extra fields. Every
            // other handler gets only the single field value.
            if (rule is BaseDataQualityCrossFieldRule crossFieldRule)
            {
                IDictionary<string, RuleValue> otherFields = ReadOtherFields(config, recordId, record, preImage, allowServerReads);
                return crossFieldRule.Calculate(
                    config,
                    recordId,
                    recordModifiedOn,
                    value,
                    otherFields);
            }
            else
            {
                return rule.Calculate(config, recordId, recordModifiedOn, value);
            }
        }

        /// <summary>
        /// Reads every name in config.ExtraFields through the same reader and sources as the main
        /// field. Keys compare without case, so handlers can look fields up in any casing.
        /// </summary>
        private IDictionary<string, RuleValue> ReadOtherFields(
            DataQualityRuleConfig config,
            Guid recordId,
            Entity record,
            Entity preImage,
            bool allowServerReads)
        {
            Dictionary<string, RuleValue> otherValues = new Dictionary<string, RuleValue>(StringComparer.OrdinalIgnoreCase);
            foreach (string schemaName in config.ExtraFields)
            {
                otherValues[schemaName] = ValueReader.Read(
                    record,
                    preImage,
                    recordId,
                    config.Entity,
                    schemaName,
                    allowServerReads);
            }
            return otherValues;
        }

        /// <summary>
        /// Returns true when the rule should not run for this record because of its owner. When
        /// neither a business unit nor a team is configured, it returns false before any server
        /// call.
        /// </summary>
        public static bool SkippedByOwnerFilter(
            DataQualityRuleConfig config,
            Guid recordId, 
            EntityReference ownerRef,
            Dictionary<string, EntityReference> onwersCache,
            IOrganizationService orgService)
        {
            // With no cache supplied, a local dictionary is used, so owner lookups are not
            // remembered past this call.
            if (onwersCache == null) onwersCache = new Dictionary<string, EntityReference>();

            // don't filter when not used
            if ((config.OnlyForBusinessUnitId == null) && (config.OnlyForTeamId == null)) return false;

            // An owner supplied by the caller is used directly and skips both the cache and the
            // retrieve.
            if (ownerRef == null)
            {
                string cacheKey = EntityCacheKey(config.Entity, recordId);
                if (onwersCache.ContainsKey(cacheKey))
                {
                    ownerRef = onwersCache[cacheKey];
                }
                else
                {
                    Entity record = orgService.Retrieve(config.Entity, recordId, new ColumnSet("ownerid"));
                    // A missing record or an empty ownerid means the record is not skipped, so the
                    // rule still applies.
                    if (record == null) return false;
                    ownerRef = record.GetAttributeValue<EntityReference>("ownerid");
                    if (ownerRef == null) return false;
                    onwersCache[cacheKey] = ownerRef;
                }
            }

            // When both filters are set, the owner must pass both: the business unit is checked
            // first and the team second.
            if (config.OnlyForBusinessUnitId != null)
            {
                // Each call retrieves the owner's businessunitid. An owner with no business unit
                // yields Guid.Empty, which cannot equal a configured id, so the record is skipped.
                if (GetBusinessUnit(ownerRef, orgService) != config.OnlyForBusinessUnitId.Value)
                {
                    return true;
                }
            }

            if (config.OnlyForTeamId != null)
            {
                if (!IsInTeam(ownerRef, config.OnlyForTeamId.Value, orgService))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the optional field value condition excludes the record. Without such a
        /// condition it returns false without reading anything.
        /// </summary>
        public static bool SkippedByFieldValueFilter(
            DataQualityRuleConfig config, 
            Guid recordId,
            IOrganizationService orgService,
            Entity record,
            Entity preImage,
            bool allowServerReads = true)
        {
            if (!config.HasOnlyForFieldFilter)
            {
                return false;
            }

            // Produces the scope field's value as text from record, preImage or the server.
            // allowServerReads controls whether a server retrieve is permitted.
            string fieldValue = AttributeTextValueHelper.GetTextValue(
                    record: record,
                    preImage: preImage,
                    recordId: recordId,
                    attribute: config.OnlyForFieldSchemaName,
                    orgServiceAsSystem: orgService,
                    allowRetrieve: allowServerReads);

            // Both sides are lowercased and trimmed, and null counts as empty, so ExactMatch ignores
            // case and surrounding spaces. Contains with an empty compare value never skips, because
            // every string contains "".
            string compareValue = (config.OnlyForFieldValue ?? "")
                .ToLowerInvariant().Trim();
            fieldValue = (fieldValue ?? "")
                .ToLowerInvariant().Trim();

            // IsNotEmpty applies the rule only when the field has a value. IsEmpty applies it only when
            // the field is empty.
            if (config.OnlyForFieldRuleEnum == DataQualityRuleConfig.OnlyForFieldRules.IsNotEmpty)
            {
                return string.IsNullOrWhiteSpace(fieldValue);
            }

            if (config.OnlyForFieldRuleEnum == DataQualityRuleConfig.OnlyForFieldRules.IsEmpty)
            {
                return !string.IsNullOrWhiteSpace(fieldValue);
            }

            if (config.OnlyForFieldRuleEnum == DataQualityRuleConfig.OnlyForFieldRules.ExactMatch)
            {
                return fieldValue != compareValue;
            }

            if (config.OnlyForFieldRuleEnum == DataQualityRuleConfig.OnlyForFieldRules.Contains)
            {
                return !fieldValue.Contains(compareValue);
            }

            // Operators that are not handled above and not typed fall through to false, so the
            // rule applies.
            if (DataQualityRuleConfig.IsTypedScopeOperator(config.OnlyForFieldRuleEnum))
            {
                DataQualityRuleConfig.OnlyForFieldRules rule = config.OnlyForFieldRuleEnum.Value;
                return SkippedByTypedFilter(rule, fieldValue, compareValue);
            }

            return false;
        }

        /// <summary>
        /// Evaluates the typed operators on values that are already lowercased and trimmed. It
        /// returns true when the record falls outside the condition.
        /// </summary>
        private static bool SkippedByTypedFilter(
            DataQualityRuleConfig.OnlyForFieldRules operatorRule,
            string fieldValue,
            string compareValue)
        {
            if (operatorRule == DataQualityRuleConfig.OnlyForFieldRules.InSet
                || operatorRule == DataQualityRuleConfig.OnlyForFieldRules.NotInSet)
            {
                // The compare value is a comma-separated list whose items are trimmed, with empty
                // items dropped. For example, compare "red, blue" and field "blue" gives isInList
                // true, so InSet applies the rule and NotInSet skips it. An empty list makes InSet
                // skip every record.
                bool isInList = (compareValue ?? string.Empty)
                    .Split(',')
                    .Select(v => v.Trim())
                    .Where(v => v.Length > 0)
                    .Any(v => string.Equals(v, fieldValue, StringComparison.OrdinalIgnoreCase));

                return operatorRule == DataQualityRuleConfig.OnlyForFieldRules.InSet
                    ? !isInList
                    : isInList;
            }

            if (operatorRule == DataQualityRuleConfig.OnlyForFieldRules.NotEqual)
            {
                // Skips only when the two values are equal. An empty field with an empty compare
                // value is also equal, so it is skipped.
                return string.Equals(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase);
            }

            // skip when the field has no value
            if (string.IsNullOrWhiteSpace(fieldValue))
            {
                return true;
            }

            // Checks the outcome of TryCompareScopeValues; as shown, that method returns true on
            // every path, with a text comparison as its last fallback.
            if (!TryCompareScopeValues(fieldValue, compareValue, out int comparison))
            {
                return true;
            }

            switch (operatorRule)
            {
                // Each case skips exactly when the stated relation fails. For example, GreaterThan
                // applies only when the comparison is positive, and GreaterOrEqual also applies
                // when it is zero.
                case DataQualityRuleConfig.OnlyForFieldRules.GreaterThan:
                    return comparison <= 0;
                case DataQualityRuleConfig.OnlyForFieldRules.GreaterOrEqual:
                    return comparison < 0;
                case DataQualityRuleConfig.OnlyForFieldRules.LessThan:
                    return comparison >= 0;
                case DataQualityRuleConfig.OnlyForFieldRules.LessOrEqual:
                    return comparison > 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares as numbers when both sides parse as decimals, then as dates when both parse as
        /// dates, and otherwise as text ignoring case. For example, "10" against "9" compares as
        /// numbers and gives 1. As text the result would be negative, because "1" sorts before "9".
        /// </summary>
        private static bool TryCompareScopeValues(string fieldValue, string compareValue, out int comparison)
        {
            comparison = 0;

            // NumberStyles.Any with the invariant culture accepts signs, decimal points and
            // thousands separators such as "1,000", which parses as 1000.
            if (decimal.TryParse(fieldValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var leftNumber) &&
                decimal.TryParse(compareValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var rightNumber))
            {
                comparison = leftNumber.CompareTo(rightNumber);
                return true;
            }

            if (DateTime.TryParse(fieldValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out var leftDate) &&
                DateTime.TryParse(compareValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out var rightDate))
            {
                comparison = leftDate.CompareTo(rightDate);
                return true;
            }

            // The text fallback is ordinal, so the result follows character codes and not any
            // culture's sort order.
            comparison = string.Compare(fieldValue, compareValue, StringComparison.OrdinalIgnoreCase);
            return true;
        }

        private static string EntityCacheKey(string entity, Guid id)
        {
            // Including the entity name keeps records of different tables with the same id apart.
            // The N format writes the id as 32 hex digits without hyphens.
            return $"{entity}#{id:N}";
        }

        /// <summary>
        /// Reads businessunitid from the owner record, which may be a user or a team. A null record
        /// or an empty field yields Guid.Empty.
        /// </summary>
        private static Guid GetBusinessUnit(EntityReference ownerRef, IOrganizationService orgService)
        {
            Entity owner = orgService.Retrieve(
                    ownerRef.LogicalName,
                    ownerRef.Id,
                    new ColumnSet("businessunitid"));

            var buRef = owner?.GetAttributeValue<EntityReference>("businessunitid");
            if (buRef is null)
            {
                return Guid.Empty;
            }

            return buRef.Id;
        }

        private static bool IsInTeam(EntityReference ownerRef, Guid teamId, IOrganizationService orgService)
        {
            // A team owner matches only when it is the configured team itself. Membership of a
            // team in another team is not checked.
            if (ownerRef.LogicalName == "team")
            {
                return ownerRef.Id == teamId;
            }

            // For any other owner type, the owner id is matched as systemuserid among the team's
            // membership rows. At least one matching row means the owner is in the team.
            QueryExpression query = new QueryExpression("teammembership");
            query.Criteria.AddCondition("teamid", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, teamId);
            query.Criteria.AddCondition("systemuserid", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, ownerRef.Id);
            EntityCollection result = orgService.RetrieveMultiple(query);
            return result.Entities != null && result.Entities.Count > 0;
        }
    }
}
