using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;
using System;

namespace DuplicateDetection.Plugins
{
    public class PhoneticMatchFieldPostUpdate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            var phoneticField = target.ToEntity<cow_PhoneticMatchField>();

            // The match key's encoder type, region, keyword options or language changed, so every row
            // already holding a key was written with the old settings. Mark the existing data for a
            // refill of the whole column.
            if (target.Contains("cow_keytype") || target.Contains("cow_keyregion") || target.Contains("cow_keyoptions") || target.Contains("cow_language"))
            {
                // This separate update fires this step again. That target holds only the id and
                // the two flags, so it sets no encoder setting, state or language, and does
                // nothing more.
                pluginContext.OrganizationServiceAsSystem.Update(new cow_PhoneticMatchField
                {
                    cow_PhoneticMatchFieldId = phoneticField.Id,
                    cow_ExistingDataUpdateRequired = true,
                    cow_RefillAll = true
                });
            }

            // The target holds only the columns sent in this update. These are non-null only when
            // state or language was among them, and only then are registrations refreshed.
            if (phoneticField.statecode != null || phoneticField.cow_Language != null)
            {
                try
                {
                    PhoneticFieldPluginRegistrationUpdater service = new PhoneticFieldPluginRegistrationUpdater(pluginContext.OrganizationServiceAsSystem);
                    service.UpdateRegistration();
                }
                catch (Exception ex)
                {
                    // The original message is rethrown as a plugin error, which the platform
                    // reports to the caller.
                    throw new InvalidPluginExecutionException(ex.Message);
                }
            }
        }
    }
}
