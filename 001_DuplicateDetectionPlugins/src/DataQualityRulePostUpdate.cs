using System;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins
{
    public class DataQualityRulePostUpdate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            // Work happens only when the update touches the state or one of the listed rule
            // settings. Updates to other columns leave the registration as it is.
            var currentState = target.ToEntity<cow_DataQualityRule>();
            if (currentState.statecode.HasValue
                || currentState.Contains("cow_name")
                || currentState.Contains("cow_blockonerror")
                || currentState.Contains("cow_blockingconfirmed")
                || currentState.Contains("cow_severity")
                || currentState.Contains("cow_ruletype")
                || currentState.Contains("cow_fieldschemaname")
                || currentState.Contains("cow_parameters")
                || currentState.Contains("cow_regex")
                || currentState.Contains("cow_minimumvalue")
                || currentState.Contains("cow_notolderthanxdays")
                || currentState.Contains("cow_entityschemaname")
                || currentState.Contains("cow_activitytypeschemaname")
                || currentState.Contains("cow_activitystate")
                || currentState.Contains("cow_activitydirection")
                || currentState.Contains("cow_onlyforfieldschemaname")
                || currentState.Contains("cow_onlyforfieldrule")
                || currentState.Contains("cow_onlyforfieldvalue")
                || currentState.Contains("cow_onlyforbusinessunitid")
                || currentState.Contains("cow_onlyforteamid")
                || currentState.Contains("cow_partofscore")
                || currentState.Contains("cow_scoreweight")
                )
            {
                // Guard against activating a DQ rule that references fields which have since been removed.
                if (currentState.statecode.HasValue
                    && currentState.statecode.Value == cow_DataQualityRuleState.Active)
                {
                    // Only an update that sets the state to Active is checked. The full rule
                    // configuration is read, because the target holds only the changed columns.
                    var activating = DataQualityRuleConfigurationHelper.Get(pluginContext.OrganizationServiceAsSystem, target.Id);
                    string missingColumnMessage = Operations.DataQualityRuleHealthOperation.MissingColumnMessage(pluginContext.OrganizationServiceAsSystem, activating);
                    if (missingColumnMessage != null)
                    {
                        // Where this step runs asynchronously the activation is already saved, so
                        // the rule is set back to inactive before throwing.
                        pluginContext.OrganizationServiceAsSystem.Update(new cow_DataQualityRule { Id = target.Id, statecode = cow_DataQualityRuleState.Inactive });
                        throw new InvalidPluginExecutionException(missingColumnMessage + " The rule cannot be activated; delete it, or create it again on a field that exists.");
                    }
                }

            // Runs for every relevant change, including deactivation, and only after the
            // activation check has passed.
            try
            {
                DataQualityRulePluginRegistrationUpdater updater = new DataQualityRulePluginRegistrationUpdater(pluginContext.OrganizationServiceAsSystem);
                updater.UpdateRegistration();
            }
            catch (Exception ex)
            {
                // Since this plugin is on Async and this Plugin assembly is set to "InMemory" Isolation "None" (previously Sandboxed);
                // any failures detected by TaskProcessingService will NOT set the Async Job to failed.
                // As such, we Throw if we want a failure to be registered.
                throw new InvalidPluginExecutionException(ex.Message);
            }
            }
        }
    }
}
