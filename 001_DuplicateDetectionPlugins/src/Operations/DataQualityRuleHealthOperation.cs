/*
 * Loads every data quality rule row and reports its problems as health issues, serialized as JSON
 * into the operation's response along with the number of rows read. Each row is turned into a
 * DataQualityRuleConfig. Import notes, invalid configs, unreadable tables and missing columns are
 * reported; the column checks compare names against the table's attribute set, fetched once per
 * table through the replaceable AttributeLookup and cached for the run. Active rules that pass the
 * early exits are keyed by a signature of what they check, and any key shared by two or more rules
 * yields one issue per rule under a shared group label. MissingColumnMessage repeats the column
 * checks for a single config and returns only the first problem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    public class DataQualityRuleHealthOperation : BaseOperation
    {
        /// <summary>
        /// The exception message goes into Error, and the response is serialized either way.
        /// </summary>
        public void Check(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var response = new DataQualityRuleHealthResponse();
            try
            {
                int ruleCount;
                // ruleCount counts every row read, including inactive rules and rules that fail
                // validation.
                response.Issues = Check(pluginContext.OrganizationServiceAsSystem, out ruleCount).ToArray();
                response.Checked = ruleCount;
            }
            catch (Exception ex)
            {
                response.Error = ex.Message;
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        List<DataQualityRuleHealthIssue> Check(IOrganizationService orgService, out int ruleCount)
        {
            var issues = new List<DataQualityRuleHealthIssue>();
            // There are no criteria, so inactive rules are read and reported too, with Active
            // false.
            var query = new QueryExpression("cow_dataqualityrule");
            query.NoLock = true;
            query.ColumnSet = new ColumnSet(
                "cow_dataqualityruleid", "cow_name", "cow_entityschemaname", "cow_fieldschemaname", "cow_ruletype",
                "cow_severity", "cow_parameters", "cow_regex", "cow_minimumvalue", "cow_notolderthanxdays",
                "cow_ruleresultfieldschemaname", "cow_onlyforfieldschemaname", "cow_onlyforfieldrule", "cow_onlyforfieldvalue",
                "cow_activitytypeschemaname", "cow_activitystate", "cow_activitydirection", "cow_onlyforbusinessunitid", "cow_onlyforteamid",
                "cow_importnote", "cow_blockonerror", "cow_blockingconfirmed", "statecode");
            var rules = orgService.RetrieveMultiple(query);
            ruleCount = rules.Entities.Count;

            // Identical active rules count each failing record more than once in the score,
            // so they are reported together, each naming the others.
            var duplicates = new Dictionary<string, List<Tuple<cow_DataQualityRule, string, bool>>>(StringComparer.OrdinalIgnoreCase);
            // Keyed case-insensitively by table name. A null result is cached as well, so a table
            // that cannot be read is requested once per run.
            var attributeCache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var entity in rules.Entities)
            {
                var rule = entity.ToEntity<cow_DataQualityRule>();
                var name = rule.cow_name ?? "(unnamed)";
                // A missing statecode counts as active; otherwise only state 0 is active.
                var active = entity.GetAttributeValue<OptionSetValue>("statecode") == null || entity.GetAttributeValue<OptionSetValue>("statecode").Value == 0;
                var config = ToConfig(rule);

                var note = entity.GetAttributeValue<string>("cow_importnote");
                // An import note adds an issue but does not stop the checks that follow.
                if (!string.IsNullOrWhiteSpace(note))
                {
                    Add(issues, rule, name, active, "Import unfinished", note);
                }

                // A rule that cannot be loaded never runs, so no further checks apply to it.
                if (!config.IsValid())
                {
                    Add(issues, rule, name, active, "Never runs", "The rule is incomplete, so it is skipped when rules are loaded. Nothing reports this at save time on rules created before validation existed.");
                    continue;
                }

                // A blank table name also yields null and is reported as Table missing.
                var columns = GetAttributes(orgService, attributeCache, config.Entity);
                if (columns == null)
                {
                    Add(issues, rule, name, active, "Table missing", "Table '" + config.Entity + "' could not be read. It may have been deleted.");
                    continue;
                }

                // A deleted checked field ends this rule's checks. The later column checks each
                // add an issue and let the others run.
                if (config.IsFieldValueBasedRule && !columns.Contains(config.Field ?? string.Empty))
                {
                    Add(issues, rule, name, active, "Field deleted", "The rule checks '" + config.Field + "', which no longer exists on '" + config.Entity + "'.");
                    continue;
                }
                // Each missing compared field gets its own issue.
                foreach (var field in config.ExtraFields)
                {
                    if (!columns.Contains(field))
                    {
                        Add(issues, rule, name, active, "Compared field deleted", "The rule compares against '" + field + "', which no longer exists on '" + config.Entity + "'.");
                    }
                }
                // Only checked when the config has both a scope field name and a scope rule.
                if (config.HasOnlyForFieldFilter && !columns.Contains(config.OnlyForFieldSchemaName ?? string.Empty))
                {
                    Add(issues, rule, name, active, "Scope field deleted", "The rule is limited by '" + config.OnlyForFieldSchemaName + "', which no longer exists. Every record falls out of scope.");
                }
                if (!string.IsNullOrWhiteSpace(config.RuleResultField) && !columns.Contains(config.RuleResultField))
                {
                    Add(issues, rule, name, active, "Result column deleted", "The rule writes to '" + config.RuleResultField + "', which no longer exists. Results cannot be stored.");
                }

                // All four conditions must hold: active, Error severity, a block-on-error value
                // other than None, and no confirmation. A null confirmation counts as unconfirmed.
                if (active && config.Severity == (int)DataQualityRuleConfig.Severities.Error
                    && rule.cow_BlockOnError != null && rule.cow_BlockOnError.Value != (int)DataQualityRuleConfig.BlockOnErrorTypes.None
                    && !(rule.cow_BlockingConfirmed ?? false))
                {
                    Add(issues, rule, name, active, "Blocking not confirmed", "This rule is set to stop people saving records that fail it, and it is not doing so yet. Rules like this one did nothing at all before the last upgrade, so they are held back until somebody says they should start - otherwise a rule nobody remembers begins refusing saves on upgrade day. The rule is still running and still marking records. Confirm it to let it block, or change it to a warning if it should not.");
                }

                var onlyForBU = entity.GetAttributeValue<EntityReference>("cow_onlyforbusinessunitid");
                var onlyForTeam = entity.GetAttributeValue<EntityReference>("cow_onlyforteamid");
                // The result field enters the signature only for Flow rules, so for other types
                // two rules that differ only in result field count as the same check.
                var writesResults = config.RuleType == (int)DataQualityRuleConfig.RuleTypes.Flow;
                // Parts are joined with "|", with nulls as empty text, and the result is
                // lowercased, so a difference in case alone never separates two rules. For
                // example, two active rules on account/name with the same type and all else unset
                // both start "account|name|" plus that type, and they land in one group.
                var signature = string.Join("|",
                    config.Entity, config.Field, config.RuleType.ToString(), config.Parameters, config.Regex,
                    config.MinimumValue?.ToString(), config.NotOlderThanXDays?.ToString(), config.OnlyForFieldSchemaName,
                    config.OnlyForFieldRule?.ToString(), config.OnlyForFieldValue,
                    writesResults ? config.RuleResultField : null,
                    // The activity qualifiers and the scope are part of what the check is.
                    entity.GetAttributeValue<string>("cow_activitytypeschemaname"),
                    DataQualityRuleHealthOperation.Value(entity.GetAttributeValue<OptionSetValue>("cow_activitystate")),
                    DataQualityRuleHealthOperation.Value(entity.GetAttributeValue<OptionSetValue>("cow_activitydirection")),
                    onlyForBU != null ? onlyForBU.Id.ToString() : null,
                    onlyForTeam != null ? onlyForTeam.Id.ToString() : null).ToLowerInvariant();
                // Only active rules are grouped. Inactive rules and rules that left the loop early
                // never join a group.
                if (active)
                {
                    if (!duplicates.TryGetValue(signature, out var group))
                    {
                        group = new List<Tuple<cow_DataQualityRule, string, bool>>();
                        duplicates[signature] = group;
                    }
                    group.Add(Tuple.Create(rule, name, active));
                }
            }

            // Groups are numbered from 1 in enumeration order, and every member of a group shares
            // its label.
            var groupNumber = 0;
            foreach (var group in duplicates.Values.Where(g => g.Count > 1))
            {
                groupNumber++;
                var groupLabel = "same-check-" + groupNumber;
                foreach (var member in group)
                {
                    // Lists the other members by name, excluding this one by id. The "', '"
                    // separator makes them read as a quoted list inside the message. For example,
                    // in a group of A, B and C, A's detail names 'B', 'C' and says each failing
                    // record is counted 3 times.
                    var others = string.Join("', '", group.Where(m => m.Item1.Id != member.Item1.Id).Select(m => m.Item2));
                    Add(issues, member.Item1, member.Item2, member.Item3, "Same check as another rule", string.Format("Checks exactly the same thing as '{0}'. Each failing record is counted {1} times in the score. Keep one and deactivate the rest.", others, group.Count), groupLabel);
                }
            }
            return issues;
        }

        /// <summary>
        /// Option value as text, or null when unset, so set and unset options give different
        /// signatures.
        /// </summary>
        static string Value(OptionSetValue value)
        {
            return value == null ? null : value.Value.ToString();
        }

        /// <summary>
        /// Entity and Field are taken from the raw rule row, not from the config.
        /// </summary>
        static void Add(List<DataQualityRuleHealthIssue> issues, cow_DataQualityRule rule, string name, bool active, string problem, string detail, string group = null)
        {
            issues.Add(new DataQualityRuleHealthIssue
            {
                Group = group,
                RuleId = rule.Id.ToString(),
                Name = name,
                Entity = rule.cow_EntitySchemaName,
                Field = rule.cow_FieldSchemaName,
                Active = active,
                Problem = problem,
                Detail = detail
            });
        }

        /// <summary>
        /// A blank name returns null without a lookup and without caching.
        /// </summary>
        HashSet<string> GetAttributes(IOrganizationService orgService, Dictionary<string, HashSet<string>> cache, string entity)
        {
            if (string.IsNullOrWhiteSpace(entity))
            {
                return null;
            }
            if (cache.TryGetValue(entity, out var cached))
            {
                return cached;
            }
            var attributes = AttributeLookup(orgService, entity);
            cache[entity] = attributes;
            return attributes;
        }

        /// <summary>
        /// Defaults to RetrieveAttributes and can be replaced. Only Check goes through it;
        /// MissingColumnMessage and ExistingAttributes call RetrieveAttributes directly.
        /// </summary>
        public Func<IOrganizationService, string, HashSet<string>> AttributeLookup { get; set; } = RetrieveAttributes;

        // Used before a rule is written, so that a rule cannot be saved with a column that
        // is not in the environment. Returns null when every column exists; otherwise names
        // what is wrong.
        //
        // An entity that cannot be read at all is left alone rather than turned into an
        // error.
        public static string MissingColumnMessage(IOrganizationService orgService, DataQualityRuleConfig config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.Entity))
            {
                return null;
            }
            // Not cached: each call makes its own metadata request.
            var columns = RetrieveAttributes(orgService, config.Entity);
            if (columns == null)
            {
                return null;
            }
            // The checks run in a fixed order and return at the first failure, whereas Check
            // reports every missing column after the checked field.
            if (config.IsFieldValueBasedRule && !columns.Contains(config.Field ?? string.Empty))
            {
                return "The rule checks '" + config.Field + "', which no longer exists on '" + config.Entity + "'.";
            }
            foreach (var field in config.ExtraFields)
            {
                if (!columns.Contains(field))
                {
                    return "The rule compares against '" + field + "', which no longer exists on '" + config.Entity + "'.";
                }
            }
            if (config.HasOnlyForFieldFilter && !columns.Contains(config.OnlyForFieldSchemaName ?? string.Empty))
            {
                return "The rule is limited by '" + config.OnlyForFieldSchemaName + "', which no longer exists on '" + config.Entity + "'.";
            }
            if (!string.IsNullOrWhiteSpace(config.RuleResultField) && !columns.Contains(config.RuleResultField))
            {
                return "The rule writes to '" + config.RuleResultField + "', which no longer exists on '" + config.Entity + "'.";
            }
            return null;
        }

        // The live column list for an entity, by logical name. Null when it cannot be read.
        public static HashSet<string> ExistingAttributes(IOrganizationService orgService, string entity)
        {
            // Same result as RetrieveAttributes, including null on failure; this path neither
            // caches nor uses AttributeLookup.
            return RetrieveAttributes(orgService, entity);
        }

        static HashSet<string> RetrieveAttributes(IOrganizationService orgService, string entity)
        {
            try
            {
                // The name is lowercased, and only attribute metadata is requested.
                var response = (RetrieveEntityResponse)orgService.Execute(new RetrieveEntityRequest
                {
                    LogicalName = entity.ToLowerInvariant(),
                    EntityFilters = EntityFilters.Attributes
                });
                // A case-insensitive set, so schema-name casing in rules still matches logical
                // names.
                return new HashSet<string>(response.EntityMetadata.Attributes.Select(a => a.LogicalName), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception) //NOSONAR
            {
                // Any exception from the request becomes null, which every caller treats as an
                // unreadable table.
                return null;
            }
        }

        // Reads a rule row into the configuration the checker works with.
        static DataQualityRuleConfig ToConfig(cow_DataQualityRule rule)
        {
            // An unset rule type becomes -1 and an unset severity becomes 0. HasOnlyForFieldFilter
            // needs both a scope field name and a scope rule.
            return new DataQualityRuleConfig
            {
                RuleId = rule.Id,
                Name = rule.cow_name,
                Entity = rule.cow_EntitySchemaName,
                Field = rule.cow_FieldSchemaName,
                RuleType = rule.cow_RuleType != null ? rule.cow_RuleType.Value : -1,
                Severity = rule.cow_Severity != null ? rule.cow_Severity.Value : 0,
                Parameters = rule.cow_Parameters,
                Regex = rule.cow_Regex,
                MinimumValue = rule.cow_MinimumValue,
                NotOlderThanXDays = rule.cow_NotOlderThanXDays,
                RuleResultField = rule.cow_RuleResultFieldSchemaName,
                HasOnlyForFieldFilter = !string.IsNullOrWhiteSpace(rule.cow_OnlyForFieldSchemaName) && rule.cow_OnlyForFieldRule != null,
                OnlyForFieldSchemaName = rule.cow_OnlyForFieldSchemaName,
                OnlyForFieldRule = rule.cow_OnlyForFieldRule == null ? (int?)null : rule.cow_OnlyForFieldRule.Value,
                OnlyForFieldValue = rule.cow_OnlyForFieldValue
            };
        }
    }
}
