using System;
using System.Linq;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// The columns whose change on a table makes its duplicate rules run again.
    /// </summary>
    public static class TriggeringFieldsHelper
    {
        /// <summary>
        /// The distinct triggering fields of the rules whose source table is <paramref name="entity"/>.
        /// </summary>
        public static string[] GetAllTriggeringFields(Rules rules, string entity)
        {
            if (rules == null || rules.ActiveRules == null)
            {
                return new string[0];
            }

            return rules.ActiveRules
                .Where(r => r != null && r.SourceEntity == entity && r.TriggeringFields != null)
                .SelectMany(r => r.TriggeringFields)
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The same, over the active rules read from the organisation.
        /// </summary>
        public static string[] GetAllTriggeringFields(IOrganizationService orgService, string entity)
        {
            return GetAllTriggeringFields(ConfigurationTransformer.SerializeRules(orgService), entity);
        }
    }
}
