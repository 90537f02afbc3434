/*
 * Runs after a phonetic match field is created and recomputes the phonetic-field plugin
 * registrations with the system service. Any failure becomes an InvalidPluginExecutionException
 * carrying just the original message.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;
using System;

namespace DuplicateDetection.Plugins
{
    public class PhoneticMatchFieldPostCreate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            try
            {
                PhoneticFieldPluginRegistrationUpdater service = new PhoneticFieldPluginRegistrationUpdater(pluginContext.OrganizationServiceAsSystem);
                service.UpdateRegistration();
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
    }
}
