/*
 * Re-runs rule validation on update, but only when a change touches one of the listed columns. It
 * builds the record as it will look after saving, with the changed values laid over the pre-image
 * values, and passes that record to the shared validator.
 */
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins
{
    public class DataQualityRulePreUpdate : BasePlugin
    {
        /// <summary>
        /// Compared case-insensitively, so attribute keys match in any casing.
        /// </summary>
        private static readonly HashSet<string> ValidatedAttributes = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "cow_entityschemaname",
            "cow_fieldschemaname",
            "cow_ruletype",
            "cow_parameters",
            "cow_regex",
            "cow_minimumvalue",
            "cow_notolderthanxdays",
            "cow_onlyforfieldschemaname",
            "cow_onlyforfieldvalue",
            "cow_onlyforfieldrule"
        };

        public override void Execute(PluginContext pluginContext, Entity target)
        {
            if (target == null || !target.Attributes.Keys.Any(ValidatedAttributes.Contains))
            {
                return;
            }

            // Without a registered image named PreImage, only the changed columns reach the
            // validator.
            var preImage = pluginContext.ExecutionContext.PreEntityImages.Contains("PreImage") ? pluginContext.ExecutionContext.PreEntityImages["PreImage"] : null;
            var merged = new Entity(target.LogicalName) { Id = target.Id };
            if (preImage != null)
            {
                foreach (var attr in preImage.Attributes)
                {
                    merged[attr.Key] = attr.Value;
                }
            }
            // Copied after the pre-image so that a changed value replaces the old one under the
            // same key.
            foreach (var attr in target.Attributes)
            {
                merged[attr.Key] = attr.Value;
            }

            DataQualityRuleValidator.Validate(pluginContext.OrganizationServiceAsSystem, merged.ToEntity<cow_DataQualityRule>());
        }
    }
}
