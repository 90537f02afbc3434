/*
 * Turns cow_duplicatedetectionrule rows and their cow_duplicatedetectionfield rows into
 * SerializedRule objects, either for every active rule or for one rule by id. Both entry points
 * read the rule rows with the same RuleColumns set. They then fetch the field rows of all those
 * rules in one paged query through ReadFields, and hand each rule row to ToRule. ToRule maps the
 * columns, builds each field with ToField and works out which columns rerun the rule when they
 * change. The match keys of each table are read through EntityPhoneticExpander and cached in a
 * dictionary that lives for one call only, so a table used by several rules is looked up once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// Reads duplicate detection rules and their field rows into the SerializedRule form the detection and the plug-in
    /// registration work on.
    /// </summary>
    public static class ConfigurationTransformer
    {
        /// <summary>
        /// The only columns the two entry points read from a rule row. ToRule reads its values from
        /// this set, so a column mapped there but not listed here always comes back unset, as null,
        /// false or the default given by its fallback.
        /// </summary>
        private static readonly string[] RuleColumns =
        {
            "cow_name", "cow_sourceentity", "cow_targetentity", "cow_trigger", "cow_allowsaveduplicate", "cow_includeinactive",
            "cow_highbar", "cow_reviewbar", "cow_resultviewid", "cow_runassystem", "cow_runasuserid", "cow_metadataxml",
            "cow_layoutxml", "cow_sourceprimaryidattribute", "cow_primaryidattribute", "cow_sourceprimaryfield",
            "cow_targetprimaryfield", "cow_sourceorganizationowned", "cow_entityfilter", "cow_filteringfetchxml",
            "cow_targetfilteringfetchxml", "cow_ignoreuserslist", "cow_manualmergefilterviewfields"
        };

        /// <summary>
        /// Every active rule, with its active fields. ActiveRules is never null.
        /// </summary>
        public static Rules SerializeRules(IOrganizationService orgService)
        {
            // NoLock reads the rule table without taking shared locks, so writes to rules going on
            // at the same time do not block this read.
            var query = new QueryExpression("cow_duplicatedetectionrule")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(RuleColumns)
            };
            // statecode 0 is the active state, so inactive rules are left out here, while
            // SerializeRule reads a rule whatever its state.
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            // Ordering by name gives ActiveRules a stable order, with rules sorted by their name.
            query.AddOrder("cow_name", OrderType.Ascending);

            var rows = orgService.RetrieveMultiple(query).Entities;
            // The fields of all the rules come from one paged query instead of one query per rule.
            // When no rule is active, no field query runs at all.
            var fields = ReadFields(orgService, rows.Select(r => r.Id).ToArray());
            // This match key cache is shared by every ToRule call in this pass and keyed by table
            // name ignoring case, so "Account" and "account" hit the same entry.
            var keys = new Dictionary<string, EntityPhoneticExpander.PhoneticMatchFieldView[]>(StringComparer.OrdinalIgnoreCase);
            return new Rules
            {
                ActiveRules = rows.Select(r => ToRule(orgService, r, fields, keys)).ToArray()
            };
        }

        /// <summary>
        /// One rule by id, whatever its state, with its active fields; null when there is no such rule.
        /// </summary>
        public static SerializedRule SerializeRule(IOrganizationService orgService, Guid ruleId)
        {
            var query = new QueryExpression("cow_duplicatedetectionrule")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(RuleColumns)
            };
            // The filter is on the primary key only, so at most one row comes back, and an
            // inactive rule is found as well as an active one.
            query.Criteria.AddCondition("cow_duplicatedetectionruleid", ConditionOperator.Equal, ruleId);

            // FirstOrDefault gives null when no row matched, and the method then returns null
            // instead of a rule.
            var row = orgService.RetrieveMultiple(query).Entities.FirstOrDefault();
            if (row == null)
            {
                return null;
            }

            // A fresh key cache is enough here because only this one rule's source and target
            // tables are looked up.
            return ToRule(orgService, row, ReadFields(orgService, new[] { row.Id }),
                new Dictionary<string, EntityPhoneticExpander.PhoneticMatchFieldView[]>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>The active field rows of the rules, complete ones only, grouped by rule id.</summary>
        private static Dictionary<Guid, List<Entity>> ReadFields(IOrganizationService orgService, Guid[] ruleIds)
        {
            var byRule = new Dictionary<Guid, List<Entity>>();
            // With no rule ids the query is skipped and an empty map is returned.
            if (ruleIds.Length == 0)
            {
                return byRule;
            }

            // Pages are 5000 rows each. The loop below follows MoreRecords and the paging cookie
            // until the last page.
            var query = new QueryExpression("cow_duplicatedetectionfield")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_duplicatedetectionruleid", "cow_sourcefield", "cow_targetfield", "cow_fieldtype",
                    "cow_removewhitespace", "cow_textcomparison", "cow_textcomparisonn", "cow_trimtext", "cow_compareblankvalues",
                    "cow_comparelookupsastext", "cow_ignorewords", "cow_datetimebahavior", "cow_matchgroup", "cow_matchweight"),
                PageInfo = new PagingInfo { Count = 5000, PageNumber = 1 }
            };
            // Only active rows with a source field, target field and field type set are read,
            // which lets ToField read the Value of cow_fieldtype without a null check.
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.Criteria.AddCondition("cow_duplicatedetectionruleid", ConditionOperator.In, ruleIds.Cast<object>().ToArray());
            query.Criteria.AddCondition("cow_sourcefield", ConditionOperator.NotNull);
            query.Criteria.AddCondition("cow_targetfield", ConditionOperator.NotNull);
            query.Criteria.AddCondition("cow_fieldtype", ConditionOperator.NotNull);
            // Ordering by createdon keeps each rule's fields in creation order, and that order
            // becomes the order of SerializedRule.Fields.
            query.AddOrder("createdon", OrderType.Ascending);

            while (true)
            {
                var page = orgService.RetrieveMultiple(query);
                foreach (var row in page.Entities)
                {
                    // The lookup is always set on these rows, because the In condition on it
                    // matched.
                    var ruleId = row.GetAttributeValue<EntityReference>("cow_duplicatedetectionruleid").Id;
                    // The first row seen for a rule creates its list, and later rows for that rule
                    // are appended to the same list.
                    if (!byRule.TryGetValue(ruleId, out var list))
                    {
                        list = new List<Entity>();
                        byRule[ruleId] = list;
                    }
                    list.Add(row);
                }
                // When MoreRecords is false the map is complete. Otherwise the next page number
                // and this page's cookie are set before querying again. For example, 12,000 rows
                // take three calls: pages 1 and 2 with 5000 rows each, and page 3 with 2000.
                if (!page.MoreRecords)
                {
                    return byRule;
                }
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = page.PagingCookie;
            }
        }

        /// <summary>
        /// Maps one rule row to SerializedRule. Unset text columns become "" and unset flags become
        /// false, and an unset cow_entityfilter becomes -1. Name, the source and target tables,
        /// Trigger, HighBar, ReviewBar, RunAsUserId, both fetch xml columns and
        /// ManualMergeFilterViewFields stay null when unset.
        /// </summary>
        private static SerializedRule ToRule(IOrganizationService orgService, Entity row, Dictionary<Guid, List<Entity>> fieldsByRule,
            Dictionary<string, EntityPhoneticExpander.PhoneticMatchFieldView[]> keysByEntity)
        {
            // The result view id is a braced GUID, or "" when the view was not found.
            Guid.TryParse(row.GetAttributeValue<string>("cow_resultviewid"), out Guid resultViewId);
            // A result view id that fails to parse, including "" or null, leaves ResultViewId as
            // Guid.Empty.
            var rule = new SerializedRule
            {
                DuplicateDetectionRuleId = row.Id,
                Name = row.GetAttributeValue<string>("cow_name"),
                SourceEntity = row.GetAttributeValue<string>("cow_sourceentity"),
                TargetEntity = row.GetAttributeValue<string>("cow_targetentity"),
                Trigger = row.GetAttributeValue<OptionSetValue>("cow_trigger")?.Value,
                AllowSaveDuplicate = row.GetAttributeValue<bool?>("cow_allowsaveduplicate") ?? false,
                IncludeInactive = row.GetAttributeValue<bool?>("cow_includeinactive") ?? false,
                HighBar = row.GetAttributeValue<int?>("cow_highbar"),
                ReviewBar = row.GetAttributeValue<int?>("cow_reviewbar"),
                ResultViewId = resultViewId,
                RunAsSystem = row.GetAttributeValue<bool?>("cow_runassystem") ?? false,
                RunAsUserId = row.GetAttributeValue<EntityReference>("cow_runasuserid"),
                MetadataXml = row.GetAttributeValue<string>("cow_metadataxml") ?? "",
                LayoutXml = row.GetAttributeValue<string>("cow_layoutxml") ?? "",
                SourcePrimaryIdAttribute = row.GetAttributeValue<string>("cow_sourceprimaryidattribute") ?? "",
                PrimaryIdAttribute = row.GetAttributeValue<string>("cow_primaryidattribute") ?? "",
                SourcePrimaryField = row.GetAttributeValue<string>("cow_sourceprimaryfield") ?? "",
                TargetPrimaryField = row.GetAttributeValue<string>("cow_targetprimaryfield") ?? "",
                OrganizationOwned = row.GetAttributeValue<bool?>("cow_sourceorganizationowned") ?? false,
                EntityFilter = row.GetAttributeValue<OptionSetValue>("cow_entityfilter")?.Value ?? -1,
                SourceFilteringFetchXml = row.GetAttributeValue<string>("cow_filteringfetchxml"),
                TargetFilteringFetchXml = row.GetAttributeValue<string>("cow_targetfilteringfetchxml"),
                IgnoreUsersList = row.GetAttributeValue<string>("cow_ignoreuserslist") ?? "",
                ManualMergeFilterViewFields = row.GetAttributeValue<string>("cow_manualmergefilterviewfields")
            };

            // Keys are needed from both tables: the source keys decide which source columns
            // trigger the rule, and the target keys decide how fields on the target are compared.
            var sourceKeys = KeysOf(orgService, rule.SourceEntity, keysByEntity);
            var targetKeys = KeysOf(orgService, rule.TargetEntity, keysByEntity);
            // A rule with no complete active field rows has no entry in the map and gets an empty
            // Fields array.
            fieldsByRule.TryGetValue(row.Id, out var fieldRows);
            rule.Fields = (fieldRows ?? new List<Entity>()).Select(f => ToField(f, targetKeys)).ToArray();

            // A change to a matched field, to a source column feeding a matched key, or to a column the source filter tests
            // runs the rule again.
            var triggering = new List<string>();
            // A source key counts for a field when its key column equals the field's source
            // column, ignoring case. For example, a field on key column K built from column N with
            // no extra columns in its options adds both K and N.
            foreach (var field in rule.Fields)
            {
                triggering.Add(field.SourceField);
                foreach (var key in sourceKeys.Where(k => string.Equals(k.PhoneticFieldSchemaName, field.SourceField, StringComparison.OrdinalIgnoreCase)))
                {
                    triggering.Add(key.FieldSchemaName);
                    triggering.AddRange(MatchKeyEncoder.ExtraFields(key.Options));
                    // The region column is added only when the key type uses one and the options
                    // name one.
                    if (MatchKeyEncoder.UsesRegionColumn(key.KeyType) && MatchKeyEncoder.RegionField(key.Options) != null)
                    {
                        triggering.Add(MatchKeyEncoder.RegionField(key.Options));
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(rule.SourceFilteringFetchXml))
            {
                triggering.AddRange(FetchXmlParsing.GetTopLevelConditionFields(rule.SourceFilteringFetchXml));
            }
            // Blank names are dropped and the rest are lowercased before Distinct, so "Name" and
            // "name" end up as the single entry "name".
            rule.TriggeringFields = triggering.Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => f.ToLowerInvariant()).Distinct().ToArray();
            return rule;
        }

        /// <summary>
        /// Maps one field row. The Value of cow_fieldtype is read directly, which relies on
        /// ReadFields having left out rows where it is unset. MatchWeight stays null when unset.
        /// </summary>
        private static DuplicateDetectionField ToField(Entity row, EntityPhoneticExpander.PhoneticMatchFieldView[] targetKeys)
        {
            // An unset comparison becomes -1 (none), and an unset match group becomes 0.
            var field = new DuplicateDetectionField
            {
                SourceField = row.GetAttributeValue<string>("cow_sourcefield"),
                TargetField = row.GetAttributeValue<string>("cow_targetfield"),
                FieldType = row.GetAttributeValue<OptionSetValue>("cow_fieldtype").Value,
                RemoveWhiteSpace = row.GetAttributeValue<bool?>("cow_removewhitespace") ?? false,
                TextComparison = row.GetAttributeValue<OptionSetValue>("cow_textcomparison")?.Value ?? -1,
                TextComparisonN = row.GetAttributeValue<int?>("cow_textcomparisonn") ?? 0,
                TrimText = row.GetAttributeValue<bool?>("cow_trimtext") ?? false,
                CompareBlankValues = row.GetAttributeValue<bool?>("cow_compareblankvalues") ?? false,
                CompareLookupsAsText = row.GetAttributeValue<bool?>("cow_comparelookupsastext") ?? false,
                IgnoreWords = row.GetAttributeValue<string>("cow_ignorewords") ?? "",
                DateTimeBehavior = row.GetAttributeValue<string>("cow_datetimebahavior") ?? "",
                MatchGroup = row.GetAttributeValue<int?>("cow_matchgroup") ?? 0,
                MatchWeight = row.GetAttributeValue<int?>("cow_matchweight")
            };

            // A field on a key column compares the stored keys, and the alternate key column with them.
            var generated = targetKeys.FirstOrDefault(k => string.Equals(k.PhoneticFieldSchemaName, field.TargetField, StringComparison.OrdinalIgnoreCase));
            // The field is matched by comparing key column names with TargetField, ignoring case,
            // and only the first matching key is used.
            if (generated != null)
            {
                field.IsGeneratedKey = true;
                field.GeneratedKeyType = generated.KeyType;
                field.GeneratedKeyRegion = generated.Region;
                field.GeneratedKeySource = generated.FieldSchemaName;
                field.TargetAlternateField = generated.AlternateFieldSchemaName;
            }

            // A "similar" field is searched through the keys built from the same column, where their kind can be searched by
            // prefix and they are built from that column alone.
            if (field.TextComparison == (int)WordComparisonMethod.Similar)
            {
                // Unlike the check above, these keys are matched by the column they are built
                // from, not by their key column. A "similar" field on column N therefore picks up
                // every key built from N alone whose type CanBlockSimilar accepts.
                field.BlockingKeys = targetKeys
                    .Where(k => string.Equals(k.FieldSchemaName, field.TargetField, StringComparison.OrdinalIgnoreCase)
                                && MatchKeyEncoder.CanBlockSimilar(k.KeyType) && !MatchKeyEncoder.IsComposite(k.Options))
                    .Select(k => new BlockingKeyInfo
                    {
                        Column = k.PhoneticFieldSchemaName,
                        AlternateColumn = k.AlternateFieldSchemaName,
                        KeyType = k.KeyType,
                        Region = k.Region,
                        Options = k.Options,
                        Language = k.Language
                    }).ToArray();
                // BlockingKey is the first of these keys, in the order EntityPhoneticExpander
                // returned them, or null when none qualifies. Fields with any other comparison
                // leave both members unassigned here.
                field.BlockingKey = field.BlockingKeys.FirstOrDefault();
            }

            return field;
        }

        /// <summary>
        /// Returns a table's keys, reading them through EntityPhoneticExpander only on the first
        /// request for that table within one pass. A blank table name gives an empty array and is
        /// not cached.
        /// </summary>
        private static EntityPhoneticExpander.PhoneticMatchFieldView[] KeysOf(IOrganizationService orgService, string entity,
            Dictionary<string, EntityPhoneticExpander.PhoneticMatchFieldView[]> keysByEntity)
        {
            if (string.IsNullOrWhiteSpace(entity))
            {
                return new EntityPhoneticExpander.PhoneticMatchFieldView[0];
            }

            if (!keysByEntity.TryGetValue(entity, out var keys))
            {
                keys = EntityPhoneticExpander.GetConfiguration(orgService, entity);
                keysByEntity[entity] = keys;
            }

            return keys;
        }
    }
}
