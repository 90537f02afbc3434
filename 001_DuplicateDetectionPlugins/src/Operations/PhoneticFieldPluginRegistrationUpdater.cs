/*
 * Rebuilds the pre-operation step registrations for the PhoneticFieldFiller plugin type from the
 * phonetic configuration records. UpdateRegistration reads the configs, finds the plugin type and
 * removes all of its steps. It then adds a Create step and an Update step for each entity that has
 * at least one source field. Both steps carry the whole config array as JSON in their
 * Configuration. The Update step is filtered to the fields that feed the phonetic keys.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class PhoneticFieldPluginRegistrationUpdater : BasePluginRegistrationUpdater
    {
        private static readonly string pluginTypeName = "DuplicateDetection.Plugins.PhoneticFieldFiller";
        private readonly IOrganizationService orgServiceAsSystem;

        public PhoneticFieldPluginRegistrationUpdater(IOrganizationService orgServiceAsSystem) : base(orgServiceAsSystem)
        {
            this.orgServiceAsSystem = orgServiceAsSystem ?? throw new ArgumentNullException(nameof(orgServiceAsSystem));
        }

        public void UpdateRegistration()
        {
            var configs = PhoneticConfigurationHelper.Get(orgServiceAsSystem);
            var pluginTypeId = this.GetPluginTypeId(pluginTypeName);
            if (!pluginTypeId.HasValue)
            {
                // Thrown before any steps are removed, so existing registrations stay as they
                // were.
                throw new InvalidPluginExecutionException($"Configuration persistance failed because the {pluginTypeName} plugin could not be found");
            }
            this.RemoveAllSteps(pluginTypeId.Value);
            AddStepsForConfigs(configs, pluginTypeId.Value);
        }

        private void AddStepsForConfigs(PhoneticConfig[] configs, Guid pluginTypeId)
        {
            // An empty or null config list still leaves the earlier removal in effect, so the
            // plugin ends up with no steps at all.
            if (configs == null || configs.Length == 0)
            {
                return;
            }

            var serialized = JsonConvert.SerializeObject(configs);
            var createSdkMessage = FindSdkMessage("Create");
            var updateSdkMessage = FindSdkMessage("Update");

            // Configs with a blank Entity are ignored. Entity names are deduplicated
            // case-sensitively, while field names below are deduplicated ignoring case.
            var entities = configs
                .Where(c => !string.IsNullOrWhiteSpace(c.Entity))
                .Select(c => c.Entity)
                .Distinct()
                .ToArray();

            for (int i = 0; i < entities.Length; i++)
            {
                var entity = entities[i];
                // Each config contributes its Field, any ExtraFields from its options, and its
                // region field when its key type uses a region column, otherwise null. For two
                // contact configs with Field "lastname" and "LastName" and a region field
                // "address1_country", the result holds one lastname entry plus address1_country.
                var fields = configs
                    .Where(c => c.Entity == entity)
                    .SelectMany(c => new[] { c.Field }.Concat(Helpers.MatchKeys.MatchKeyEncoder.ExtraFields(c.Options)).Concat(new[] { Helpers.MatchKeys.MatchKeyEncoder.UsesRegionColumn(c.KeyType) ? Helpers.MatchKeys.MatchKeyEncoder.RegionField(c.Options) : null }))
                    .Where(f => !string.IsNullOrWhiteSpace(f))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // An entity with no usable fields gets neither step, not even the unfiltered
                // Create step.
                if (fields.Length == 0)
                {
                    continue;
                }

                var filteringAttributes = string.Join(",", fields);

                // Stage 20 runs before the record is written. The high Rank places this step after
                // lower-ranked steps in the same stage. The Create step has no attribute filter.
                var stepCreate = new SdkMessageProcessingStep
                {
                    PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                    Description = "DuplicateDetection.Plugins.PhoneticFieldFiller: Pre-Create of " + entity,
                    Name = "DuplicateDetection.Plugins.PhoneticFieldFiller: Pre-Create of " + entity,
                    Rank = 9999999,
                    Stage = new OptionSetValue(20),
                    SdkMessageId = createSdkMessage,
                    AsyncAutoDelete = false,
                    SupportedDeployment = new OptionSetValue(0),
                    Mode = new OptionSetValue(0),
                    IsCustomizable = new BooleanManagedProperty(true),
                    SdkMessageFilterId = FindSdkFilter(createSdkMessage, entity),
                    Configuration = serialized
                };
                orgServiceAsSystem.Create(stepCreate);

                // Same stage and rank as the Create step, but it fires only when one of the
                // collected source fields is in the update.
                var stepUpdate = new SdkMessageProcessingStep
                {
                    PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                    Description = "DuplicateDetection.Plugins.PhoneticFieldFiller: Pre-Update of " + entity,
                    Name = "DuplicateDetection.Plugins.PhoneticFieldFiller: Pre-Update of " + entity,
                    Rank = 9999999,
                    Stage = new OptionSetValue(20),
                    SdkMessageId = updateSdkMessage,
                    AsyncAutoDelete = false,
                    SupportedDeployment = new OptionSetValue(0),
                    Mode = new OptionSetValue(0),
                    IsCustomizable = new BooleanManagedProperty(true),
                    SdkMessageFilterId = FindSdkFilter(updateSdkMessage, entity),
                    Configuration = serialized,
                    FilteringAttributes = filteringAttributes
                };
                orgServiceAsSystem.Create(stepUpdate);
            }
        }
    }
}
