/*
 * Blocks every delete of a licence record by always throwing, so a licence changes only through an
 * update of its activation code.
 */
using DuplicateDetection.Plugins;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.License
{
    public class FendarelLicensePreDelete : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, EntityReference target)
        {
            throw new InvalidPluginExecutionException("A license can't be deleted. Please update the Activation Code of the existing License.");
        }
    }
}
