/*
 * After a phonetic match field is deleted, rebuilds the phonetic plugin registration through
 * PhoneticFieldPluginRegistrationUpdater with the system service.
 */
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;
using System;

namespace DuplicateDetection.Plugins
{
    public class PhoneticMatchFieldPostDelete : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, EntityReference target)
        {
            try
            {
                //update configuration parameters
                var phoneticFieldPluginRegistrationUpdater = new PhoneticFieldPluginRegistrationUpdater(pluginContext.OrganizationServiceAsSystem);
                phoneticFieldPluginRegistrationUpdater.UpdateRegistration();
            }
            catch (Exception e)
            {
                // Only the message is kept; the original exception type and stack trace are
                // dropped.
                throw new InvalidPluginExecutionException(e.Message);
            }
        }
    }
}
