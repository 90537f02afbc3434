/*
 * Recomputes the duplicate detection plugin registrations when a step fires, for both entity and
 * entity-reference targets. An entity target that activates a duplicate rule is first checked for
 * missing fields, and a problem there stops both the activation and the update. On the
 * entity-reference path, SetStateDynamicEntity returns without any update. Both paths call the
 * same updater with the system service.
 */
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins
{
    public class UpdatePluginRegistration : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            // A duplicate rule that references a missing field cannot be activated. The check runs
            // before the registration update that makes the rule's matching active.
            var state = target?.GetAttributeValue<OptionSetValue>("statecode");
            // Only a duplicate detection rule whose statecode is being set to 0 is checked. Other
            // entities, other states, or a target without statecode go straight to the update.
            if (state != null && state.Value == 0 && target.LogicalName == "cow_duplicatedetectionrule")
            {
                var problem = DuplicateDetection.Plugins.Operations.DuplicateRuleHealthOperation.MissingFieldMessage(
                    pluginContext.OrganizationServiceAsSystem, target.Id);
                // Null means no missing field was found. Otherwise the returned text starts the
                // error shown to the user.
                if (problem != null)
                {
                    throw new InvalidPluginExecutionException(problem + " The rule cannot be activated; remove that field row from the rule, or delete the rule.");
                }
            }

            DoPluginRegistrationUpdate(pluginContext);
        }

        public override void Execute(PluginContext pluginContext, EntityReference target)
        {
            // For this message, the entity-reference overload returns without touching the
            // registrations.
            if (pluginContext.ExecutionContext.MessageName == "SetStateDynamicEntity")
            {
                return;
            }
            
            DoPluginRegistrationUpdate(pluginContext);
        }

        void DoPluginRegistrationUpdate(PluginContext pluginContext)
        {
            DupeDetectionPluginRegistrationUpdater service = new DupeDetectionPluginRegistrationUpdater(pluginContext.OrganizationServiceAsSystem);
            service.UpdateRegistration();
        }
    }
}
