/*
 * Sets the blocking-confirmed flag once on every data quality rule whose answer is clear, and
 * reports what it did as JSON on the operation record. For each rule with no decision yet, a rule
 * that does not block is confirmed at once. A blocking rule goes through CouldHaveBlocked, whose
 * field test is IsTextField, backed by a per-run cache of each entity's text columns. Set writes
 * only true, so a rule that cannot be confirmed keeps an unset flag and its name is returned in
 * HeldBackNames. No rule is ever set to false here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    public class BlockingConfirmationUpgradeOperation : BaseOperation
    {
        /// <summary>
        /// Option values compared against cow_Severity and cow_BlockOnError in the blocking test
        /// below.
        /// </summary>
        private const int SeverityBlocker = 181470001;
        private const int BlockOnErrorCheckBackForCorrection = 181470000;

        public void Upgrade(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var response = Upgrade(pluginContext.OrganizationServiceAsSystem);
            // The counts reach the operation record only as this JSON in cow_Response.
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Work out, once, which existing blocking rules never could have done anything.
        ///
        /// A save now warns when you save a blocking rule the job would ignore. Left
        /// unconfirmed, every rule in that position would produce the same warning on every
        /// save after the upgrade - a table of false alarms trains people to scroll past
        /// the one warning that matters.
        ///
        /// Rules that already carry a decision are left alone, and rules that do not block
        /// are confirmed, since the flag cannot affect them.
        ///
        /// A blocking rule is confirmed only if it could have blocked: either it reads no
        /// field at all, or the field it reads really is a text field. Everything else is
        /// held back, which is exactly the warning the flag exists to give.
        /// </summary>
        public UpgradeResponse Upgrade(IOrganizationService orgService)
        {
            // Each rule read adds to exactly one of these three counts.
            int confirmed = 0, heldBack = 0, alreadyDecided = 0;
            List<string> heldBackNames = new List<string>();

            var query = new QueryExpression(cow_DataQualityRule.EntityLogicalName)
            {
                NoLock = true,
                ColumnSet = new ColumnSet(
                    cow_DataQualityRule.Fields.cow_name,
                    cow_DataQualityRule.Fields.cow_EntitySchemaName,
                    cow_DataQualityRule.Fields.cow_FieldSchemaName,
                    cow_DataQualityRule.Fields.cow_RuleType,
                    cow_DataQualityRule.Fields.cow_Severity,
                    cow_DataQualityRule.Fields.cow_BlockOnError,
                    cow_DataQualityRule.Fields.cow_BlockingConfirmed
                )
            };

            // Filled lazily by IsTextField and shared by every rule in this run; keys ignore case,
            // so "Account" and "account" share one entry.
            var textFieldsByEntity = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var entity in Common.GetAllWithPaging(query, orgService))
            {
                var rule = entity.ToEntity<cow_DataQualityRule>();

                // A rule blocks only when severity is the blocker value and block-on-error is set
                // to anything but the check-back value. For example, blocker severity with
                // block-on-error empty is not blocking, so that rule is confirmed below.
                var isBlocking =
                    rule.cow_Severity != null &&
                    rule.cow_Severity.Value == SeverityBlocker &&
                    rule.cow_BlockOnError != null &&
                    rule.cow_BlockOnError.Value != BlockOnErrorCheckBackForCorrection;

                // HasValue is true for an earlier false as well as true, so any explicit decision
                // is kept and never rewritten.
                if (rule.cow_BlockingConfirmed.HasValue)
                {
                    alreadyDecided++;
                    continue;
                }

                if (!isBlocking)
                {
                    // Not blocking, so the flag cannot affect anything - and leaving it unset
                    // would raise the warning for a rule that never blocks.
                    Set(orgService, rule.Id, true);
                    confirmed++;
                    continue;
                }

                // The option value is cast straight to the enum; an empty rule type gives null,
                // which CouldHaveBlocked treats as unable to block, so the rule is held back.
                var type = rule.cow_RuleType != null
                    ? (DataQualityRuleConfig.RuleTypes?) rule.cow_RuleType.Value
                    : null;

                // The lambda runs only for rule types that read a field, so metadata is fetched
                // only for those rules, and at most once per entity.
                if (CouldHaveBlocked(type, () => IsTextField(orgService, textFieldsByEntity, rule.cow_EntitySchemaName, rule.cow_FieldSchemaName)))
                {
                    Set(orgService, rule.Id, true);
                    confirmed++;
                }
                else
                {
                    heldBack++;
                    // The record id stands in when the rule has no name, so every held-back rule
                    // can still be identified.
                    heldBackNames.Add(rule.cow_name ?? rule.Id.ToString());
                }
            }

            return new UpgradeResponse
            {
                Confirmed = confirmed,
                HeldBack = heldBack,
                AlreadyDecided = alreadyDecided,
                HeldBackNames = heldBackNames.ToArray()
            };
        }

        /// <summary>
        /// Could this rule possibly do anything when it blocked, past or present?
        /// </summary>
        /// <remarks>
        /// Two things decide it. First, whether the rule reads a field at all - some rules are
        /// fixed outcomes that look at nothing. Second, whether the field it reads is a text
        /// field.
        ///
        /// The field test is a delegate rather than the metadata lookup itself, so that this
        /// decision can be exercised without reading a real environment's metadata.
        /// </remarks>
        public static bool CouldHaveBlocked(DataQualityRuleConfig.RuleTypes? ruleType, Func<bool> fieldIsText)
        {
            // No rule type means nothing can be shown to have worked, so the rule is held back.
            if (!ruleType.HasValue)
                return false;

            // A rule type that reads no field is confirmed without any field check.
            if (!DataQualityRuleValidator.ReadsField(ruleType.Value))
                return true;

            return fieldIsText();
        }

        /// <summary>
        /// Sends a sparse entity carrying only the flag column, so none of the rule's other columns
        /// are written.
        /// </summary>
        private static void Set(IOrganizationService orgService, Guid ruleId, bool value)
        {
            var update = new Entity(cow_DataQualityRule.EntityLogicalName, ruleId);
            update[cow_DataQualityRule.Fields.cow_BlockingConfirmed] = value;
            orgService.Update(update);
        }

        /// <summary>
        /// Whether the field is one of the two text metadata kinds: text (14) or multiline
        /// text (7). The set of entity attributes is loaded once per entity rather than once
        /// per rule.
        /// </summary>
        private static bool IsTextField(IOrganizationService orgService, Dictionary<string, HashSet<string>> cache, string entity, string field)
        {
            // A blank entity or field counts as not text, with no metadata call and nothing
            // cached, so the rule is held back.
            if (string.IsNullOrWhiteSpace(entity) || string.IsNullOrWhiteSpace(field))
                return false;

            // The first rule on an entity fetches all of its attributes; later rules on the same
            // entity reuse the set.
            if (!cache.TryGetValue(entity, out var textColumns))
            {
                textColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    var request = new RetrieveEntityRequest { LogicalName = entity, EntityFilters = EntityFilters.Attributes };
                    var response = (RetrieveEntityResponse) orgService.Execute(request);

                    foreach (var attribute in response.EntityMetadata.Attributes)
                    {
                        // Only String and Memo attributes count; lookups, numbers, option sets and
                        // the rest do not.
                        if (attribute.AttributeType == AttributeTypeCode.String ||
                            attribute.AttributeType == AttributeTypeCode.Memo)
                        {
                            textColumns.Add(attribute.LogicalName);
                        }
                    }
                }
                catch (Exception)
                {
                    // If the metadata cannot be read the entity is cached with no text fields,
                    // so its blocking rules are held back.
                }

                // The set is stored even when it stayed empty after a failed read, so a failing
                // entity is not retried during this run.
                cache[entity] = textColumns;
            }

            // Membership ignores case, so a field name that differs from the attribute's logical
            // name only in case still matches.
            return textColumns.Contains(field);
        }

        /// <summary>
        /// The DataMember names set the JSON keys written into cow_Response, such as confirmed and
        /// heldBack.
        /// </summary>
        [System.Runtime.Serialization.DataContractAttribute]
        public class UpgradeResponse
        {
            [System.Runtime.Serialization.DataMemberAttribute(Name = "confirmed")]
            public int Confirmed { get; set; }

            [System.Runtime.Serialization.DataMemberAttribute(Name = "heldBack")]
            public int HeldBack { get; set; }

            [System.Runtime.Serialization.DataMemberAttribute(Name = "alreadyDecided")]
            public int AlreadyDecided { get; set; }

            /// <summary>
            /// The rules that could not be confirmed and so still warn on every save -
            /// the person who wrote them should know which.
            /// </summary>
            [System.Runtime.Serialization.DataMemberAttribute(Name = "heldBackNames")]
            public string[] HeldBackNames { get; set; }
        }
    }
}
