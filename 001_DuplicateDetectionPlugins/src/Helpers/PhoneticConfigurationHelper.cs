/*
 * Loads phonetic match settings from Dataverse and converts them to and from JSON. Get reads
 * active cow_PhoneticMatchFieldSet rows that have a language, sorted by entity and then by
 * phonetic field. It maps each row to a PhoneticConfig and keeps only those that pass IsValid.
 * GetSerialized turns that array into JSON through JsonConvert, and Deserialize reads such JSON
 * back into an array.
 */
using System.Linq;
using System.Runtime.Serialization.Json;

using DuplicateDetection.Data.Models.Configuration;

using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers
{
    public static class PhoneticConfigurationHelper
    {
        public static PhoneticConfig[] Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<PhoneticConfig[]>(json);
        }

        public static string GetSerialized(IOrganizationService orgService)
        {
            return JsonConvert.SerializeObject(Get(orgService));
        }

        /// <summary>
        /// Gets the phonetic configurations stored in Dataverse.
        /// </summary>
        /// <param name="orgService">The IOrganisationService object/</param>
        /// <returns>The phonetic configurations</returns>
        public static PhoneticConfig[] Get(IOrganizationService orgService)
        {
            // The ToArray calls run inside the using block, so the query has finished before the
            // context is disposed.
            using (var context = new Data.DataContext(orgService))
            {
                // The first ToArray runs the query, and IsValid is then checked in memory on the
                // finished objects. Language.Value cannot meet a null because those rows are
                // filtered out, and a row without a key type gets KeyType 0.
                return context.cow_PhoneticMatchFieldSet.Where(pf => pf.statecode == Data.cow_PhoneticMatchFieldState.Active && pf.cow_Language != null)
                    .OrderBy(pf => pf.cow_EntitySchemaName)
                    .ThenBy(pf => pf.cow_PhoneticFieldSchemaName)
                    .Select(pf => new PhoneticConfig
                    {
                        Entity = pf.cow_EntitySchemaName,
                        Field = pf.cow_FieldSchemaName,
                        PhoneticField = pf.cow_PhoneticFieldSchemaName,
                        AlternatePhoneticField = pf.cow_AlternateFieldSchemaName,
                        Language = pf.cow_Language.Value,
                        KeyType = pf.cow_KeyType ?? 0,
                        Region = pf.cow_KeyRegion,
                        Options = pf.cow_KeyOptions
                    }).ToArray().Where(c => c.IsValid()).ToArray();
            }
        }
    }
}
