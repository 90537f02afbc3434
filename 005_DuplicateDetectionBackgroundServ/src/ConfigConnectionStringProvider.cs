/*
 * Supplies the CRM connection string, looking up the entry named CRM on every read of the property
 * and refusing to return a blank one.
 */
using System.Configuration;

namespace DuplicateDetection.BackgroundService.Standalone
{
    public class ConfigConnectionStringProvider : IConnectionStringProvider
    {
        public string ConnectionString
        {
            get
            {
                var connectionString = AppConfig.GetConnectionString("CRM");

                // Null, empty and whitespace-only values all throw here, so callers never receive
                // an unusable string.
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    throw new ConfigurationErrorsException(
                        "No CRM connection string found. Set it in run.dll.config under <connectionStrings>, " +
                        "or - when running as an Azure WebJob - in the App Service's Configuration > " +
                        "Connection strings blade with the name 'CRM' and type 'Custom'.");
                }

                return connectionString;
            }
        }
    }
}
