/*
 * Allows only one license record: a create is refused when any license already exists, and
 * otherwise the new record's name is set from the organization id.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace DuplicateDetection.Plugins
{
    public class FendarelLicensePreCreate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            var orgService = new DataContext(pluginContext.OrganizationServiceAsSystem);

            // Every license id is fetched only to count them, and a count above zero blocks the
            // create.
            if (orgService.cow_cowialicenseSet.Select(cl => cl.cow_cowialicenseId.Value).ToList().Count() > 0)
            {
                throw new InvalidPluginExecutionException("A license record already exists. Please update the Activation Code instead of creating a new License.");
            }

            Guid organizationId = orgService.OrganizationSet.Select(org => org.OrganizationId.Value).FirstOrDefault();

            // Required because cow_name and organization id connection has been removed for the agencies
            cow_cowialicense fendarelLicense = target.ToEntity<cow_cowialicense>();
            // Format N writes the id as 32 hex digits without hyphens.
            fendarelLicense.cow_name = organizationId.ToString("N");
        }
    }
}
