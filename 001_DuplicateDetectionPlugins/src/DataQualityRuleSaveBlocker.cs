/*
 * Blocks a create or update when a confirmed, error-severity rule on the same table would leave
 * its result column at Failed after the save. The rule list comes as JSON in the step's unsecure
 * configuration. Execute picks the before-save record, and ProcessRules filters the rules, works
 * out each result value and throws one error that names every failing rule. Exceptions other than
 * plugin and platform faults are only traced, so the save goes ahead.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using static DuplicateDetection.Data.Models.Configuration.DataQualityRuleConfig;

namespace DuplicateDetection.Plugins
{
    public class DataQualityRuleSaveBlocker: BasePlugin
    {
        public DataQualityRuleSaveBlocker()
        { }
        /// <summary>
        /// Used when the step carries configuration; UnsecureInfo must hold the JSON array of rule
        /// configs.
        /// </summary>
        public DataQualityRuleSaveBlocker(string unsecureInfo, string secureInfo) : base(unsecureInfo, secureInfo)
        { }

        public override void Execute(PluginContext pluginContext, Entity target)
        {
            try
            {
                var rules = JsonConvert.DeserializeObject<DataQualityRuleConfig[]>(this.UnsecureInfo);

                // On create there is no earlier record, so the target stands in for the pre-image;
                // on update the image must be registered as PreImage.
                var preImage = IsUpdate(pluginContext)
                    ? pluginContext.ExecutionContext.PreEntityImages["PreImage"]
                    : target;

                ProcessRules(pluginContext, rules, target, preImage, pluginContext.ExecutionContext.InitiatingUserId);
            }
            catch (InvalidPluginExecutionException)
            {
                throw;
            }
            catch (FaultException<OrganizationServiceFault>)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Tracing is wrapped so that a failure while tracing still lets the save continue.
                try
                {
                    pluginContext?.TracingService?.Trace(ex.ToString());
                }
                catch
                {
                }
            }

        }

        private void ProcessRules(PluginContext pluginContext, DataQualityRuleConfig[] allRules, Entity target, Entity preImage, Guid initiatingUserId)
        {
            var rules = allRules
                .Where(r =>
                    (r.Entity == target.LogicalName && r.SeverityEnum == Severities.Error) // Only errors are applicable
                    && r.BlockOnErrorEnum != BlockOnErrorTypes.None // Blocking is switched on
                    && r.BlockingConfirmed // And has been confirmed
                )
                .ToArray();


            // Create keeps CreateOnly and CreateAndUpdate rules; any other message keeps
            // UpdateOnly and CreateAndUpdate rules.
            if (IsCreate(pluginContext))
            {
                rules = rules.Where(r => r.BlockOnErrorEnum == BlockOnErrorTypes.CreateOnly || r.BlockOnErrorEnum == BlockOnErrorTypes.CreateAndUpdate)
                    .ToArray();
            }
            else
            {
                rules = rules.Where(r => r.BlockOnErrorEnum == BlockOnErrorTypes.UpdateOnly || r.BlockOnErrorEnum == BlockOnErrorTypes.CreateAndUpdate)
                    .ToArray();
            }

            if (rules.Length == 0)
            {
                return;
            }

            var failingRules = new List<DataQualityRuleConfig>();

            // Get fields required from Pre and from target
            foreach (var rule in rules)
            {
                // TrueValue receives the pre-image value, the target value, the target and the
                // column name, and its result is taken as the column's value after the save; a
                // result that is not an OptionSetValue becomes null and does not block.
                var resultAfterSave = TrueValue(
                    preImage.GetAttributeValue<OptionSetValue>(rule.RuleResultField),
                    target.GetAttributeValue<OptionSetValue>(rule.RuleResultField),
                    target,
                    rule.RuleResultField
                    ) as OptionSetValue;

                if (resultAfterSave != null
                    && resultAfterSave.Value == (int)cow_dataqualityruleresult.Failed
                    && !IsIgnoreUser(rule, initiatingUserId))
                {
                    failingRules.Add(rule);
                }
            }
            if (failingRules.Count > 0)
            {
                // Names are sorted and joined with quote-comma-quote, so rules named B and A
                // produce (2) ... "A", "B".
                var names = string.Join("\", \"", failingRules.OrderBy(r => r.Name).Select(r => r.Name).ToArray());
                throw new InvalidPluginExecutionException($"Record cannot be saved because the following Data Quality Rules ({failingRules.Count}) are not met: \"{names}\".");
            }
        }

        private bool IsIgnoreUser(DataQualityRuleConfig rule, Guid initiatingUserId)
        {
            // A null ignore list exempts no one.
            return rule.IgnoreUsers != null && rule.IgnoreUsers.Contains(initiatingUserId);
        }
    }
}
