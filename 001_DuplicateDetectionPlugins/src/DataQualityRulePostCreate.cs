using System;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// After a data quality rule is created, the plugin registration is brought up to date with the
    /// rule set.
    /// </summary>
    public class DataQualityRulePostCreate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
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
