/*
 * Computes field-value-based and last-modified data quality rules for the record being created or
 * updated. Each result is written as an option set value onto the target entity itself, and the
 * record's overall score is then updated. Rules are parsed from the unsecure configuration, and a
 * "PreImage" pre-entity image is used when one is registered. Organization service faults are
 * rethrown so the operation fails, while any other exception is only written to the trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    public class DataQualityRuleCalculator : BasePlugin
    {
        public DataQualityRuleCalculator()
        {
        }

        public DataQualityRuleCalculator(string unsecureInfo, string secureInfo) : base(unsecureInfo, secureInfo)
        {
        }

        public override void Execute(PluginContext pluginContext, Entity target)
        {
            try
            {
                var allRules = JsonConvert.DeserializeObject<DataQualityRuleConfig[]>(this.UnsecureInfo);

                Entity preImage = null;
                // The pre-image is optional; without it, preImage stays null and the owner cannot
                // fall back to stored values.
                if (pluginContext?.ExecutionContext?.PreEntityImages != null && pluginContext.ExecutionContext.PreEntityImages.ContainsKey("PreImage"))
                {
                    preImage = pluginContext.ExecutionContext.PreEntityImages["PreImage"];
                }

                ProcessRules(pluginContext, allRules, target, preImage);                
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault>)
            {
                // Service faults propagate and fail the platform operation; any other error is
                // traced and swallowed.
                throw;
            }
            catch (Exception ex)
            {
                try
                {
                    pluginContext?.TracingService?.Trace(ex.ToString());
                }
                catch
                {
                    // Do nothing
                }
            }            
        }

        private void ProcessRules(PluginContext pluginContext, DataQualityRuleConfig[] allRules, Entity target, Entity preImage)
        {
            bool isCreate = pluginContext.ExecutionContext.MessageName.ToLowerInvariant() == "create";

            // On create, every field-value rule for the entity applies. On update, a field-value
            // rule applies only if the target carries its field, its only-for field or one of its
            // extra fields. Last-modified rules apply on every message. Example: an update that
            // changes only telephone1 skips a rule on emailaddress1 that has no filter and no
            // extra fields.
            DataQualityRuleConfig[] ruleArray = allRules
                .Where(r =>
                r.Entity == target.LogicalName
                && (
                (r.IsFieldValueBasedRule && (isCreate || target.Attributes.ContainsKey(r.Field)
                || (r.OnlyForFieldSchemaName != null && target.Attributes.ContainsKey(r.OnlyForFieldSchemaName))
                || r.ExtraFields.Any(f => target.Attributes.ContainsKey(f))))
                ||
                (r.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.LastModified)
                ))
                .ToArray();

            DataQualityRuleResultCalculator calculator = new DataQualityRuleResultCalculator(pluginContext.OrganizationServiceAsSystem);

            // The key here is the id of the user, the values is the team and business unit
            Dictionary<string, EntityReference> ownersAvailable = new Dictionary<string, EntityReference>();

            foreach (var rule in ruleArray)
            {
                try
                {
                    RuleValue ruleValue = null;
                    if (rule.IsFieldValueBasedRule)
                    {
                        // The field value is read only for field-value rules, with a flag telling
                        // the reader whether this is an update; other rules pass a null value.
                        ruleValue = calculator.ValueReader.Read(target, preImage,
                            target.Id, target.LogicalName, rule.Field, !isCreate);
                    }

                    // The owner comes from the target, then from the pre-image, and stays null if
                    // neither has one.
                    EntityReference owner = target.GetAttributeValue<EntityReference>("ownerid");
                    if (owner == null && preImage != null)
                    {
                        owner = preImage.GetAttributeValue<EntityReference>("ownerid");
                    }

                    DataQualityRuleCalculationResult result = calculator.Calculate(rule, target.Id, DateTime.UtcNow, ruleValue, owner, ownersAvailable, target, preImage, !isCreate);
                    // Setting the result on the target puts it on the entity in the pipeline
                    // instead of sending a separate update.
                    target[rule.RuleResultField] = new OptionSetValue((int)result.Result);
                }
                catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault>)
                {
                    // A service fault in one rule aborts the whole step, while any other error
                    // skips only that rule.
                    throw;
                }
                catch (Exception ex)
                {
                    pluginContext.TracingService.Trace("Error processing rule {0} for record {1}: {2}", rule.Name, target.Id, ex.ToString());
                }
            }

            // Update the overall metrics
            DataQualityScoreUpdater.UpdateScore(pluginContext.OrganizationServiceAsSystem, pluginContext.TracingService, target.LogicalName, target.Id, allRules, target, ownersAvailable, null, isCreate);
        }
    }
}
