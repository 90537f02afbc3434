/*
 * Stops a create or update that would produce a duplicate record by throwing an
 * InvalidPluginExecutionException that names the matching rule. Execute leaves early when the
 * shared variable "DD_Merging" holds the string "true", or when the record already has a merge
 * record. For an update, the record used for comparison is the "PreImage" pre-entity image, and
 * the target is trimmed against it first. Rules are parsed from JSON held in the step's unsecure
 * configuration, or taken from the registration updater when that configuration is blank, and are
 * handed to the duplicate detector together with synonyms loaded through the system service.
 */
using System;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins
{
    public class AnyPostCreateOrUpdate : BasePlugin
    {
        public AnyPostCreateOrUpdate()
        {
        }

        public AnyPostCreateOrUpdate(string unsecureInfo, string secureInfo) : base(unsecureInfo, secureInfo)
        {
        }

        public override void Execute(PluginContext pluginContext, Entity target)
        {
            try
            {
                // Only the exact string "true" counts as a merge in progress; a missing key, null,
                // another type or another string lets detection run.
                if (pluginContext.ExecutionContext.SharedVariables.ContainsKey("DD_Merging")
                   && pluginContext.ExecutionContext.SharedVariables["DD_Merging"] != null
                   && pluginContext.ExecutionContext.SharedVariables["DD_Merging"] as string == "true")
                {
                    // We're in the middle of merging; don't mess with this record
                    return;
                }
            }
            catch (System.Runtime.Serialization.InvalidDataContractException)
            {
                // Do nothing. This can happen in some environments when checking keys that don't exist.
                return;
            }

            // The merge record check runs through the system service, before any rule work is
            // done.
            if (Operations.CommonMergeLogic.HasMergeRecord(pluginContext.OrganizationServiceAsSystem, new EntityReference(target.LogicalName, target.Id)))
            {
                return;
            }

            // The message name is compared in lower case, so any message other than update, such
            // as create, uses the target itself as the query record.
            bool isUpdate = pluginContext.ExecutionContext.MessageName.ToLower() == "update";

            Entity query = target;
            if (isUpdate)
            {
                // The indexer reads the image by name, so an update step must register a
                // pre-entity image called "PreImage".
                query = pluginContext.ExecutionContext.PreEntityImages["PreImage"];
                EntityCleanup.RemoveNotChangedAttributesFromTarget(target, query);
            }

            var dupeDetector = new Operations.DuplicateDetection(pluginContext.TracingService);

            dupeDetector.UseSynonymsFrom(pluginContext.OrganizationServiceAsSystem);

            Rules rules = GetRulesWithEnsure(pluginContext);

            // A non-null result means a rule matched; its RuleMet name goes into the error message
            // that cancels the operation.
            Operations.DuplicateDetection.DuplicateDetectionResult dupeResult = dupeDetector.FindDuplicates(target, query, pluginContext.ExecutionContext.MessageName, false, pluginContext.ServiceFactory, pluginContext.ExecutionContext.InitiatingUserId, rules, true);
            if (dupeResult != null)
            {
                throw new InvalidPluginExecutionException($"Duplicate found using rule {dupeResult.RuleMet.Name}. Operation canceled.");
            }
        }

        private Rules GetRulesWithEnsure(PluginContext pluginContext)
        {
            string unsecureInfo = null;
            // A blank or whitespace configuration falls back to the registration updater, and its
            // JSON output is parsed the same way as a configured string.
            if (string.IsNullOrWhiteSpace(this.UnsecureInfo))
            {
                // Just in case the real time workflow was not completed.
                var registrationUpdater = new DupeDetectionPluginRegistrationUpdater(pluginContext.OrganizationServiceAsSystem);
                registrationUpdater.GetRules(false, out Rules rules, out string newUnsecureInfo);
                unsecureInfo = newUnsecureInfo;
            }
            else
            {
                unsecureInfo = this.UnsecureInfo;
            }

            Rules rulesFromInput = JsonConvert.DeserializeObject<Rules>(unsecureInfo);

            return rulesFromInput;
        }
    }
}
