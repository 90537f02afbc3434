/*
 * Rebuilds the Dataverse step registrations for the AnyPostCreateOrUpdate plugin type from the
 * active duplicate detection rules. UpdateRegistration loads the rules through
 * ConfigurationTransformer and serializes them to JSON. It then finds the plugin type, deletes
 * every existing step for it through the base class, and creates new ones. Each source entity with
 * at least one triggering field gets a synchronous post-operation Create step and a matching
 * Update step, and the Update step also gets a pre-image. Every step carries the whole serialized
 * rule set in its Configuration.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class DupeDetectionPluginRegistrationUpdater : BasePluginRegistrationUpdater
    {
        /// <summary>
        /// Must match the registered plugin type's name exactly; if no type has this name,
        /// UpdateRegistration throws before any step is touched.
        /// </summary>
        private static readonly string pluginTypeName = "DuplicateDetection.Plugins.AnyPostCreateOrUpdate";
        private readonly IOrganizationService orgServiceAsSystem;

        public DupeDetectionPluginRegistrationUpdater(IOrganizationService orgServiceAsSystem) : base(orgServiceAsSystem)
        {
            this.orgServiceAsSystem = orgServiceAsSystem ?? throw new ArgumentNullException(nameof(orgServiceAsSystem));
        }

        /// <summary>
        /// When skipRulesWithSourceFilter is true, only rules with a blank SourceFilteringFetchXml
        /// survive, and only ActiveRules is set on the new Rules object. The JSON is produced after
        /// filtering, so serializedRules always matches the returned rules.
        /// </summary>
        public void GetRules(bool skipRulesWithSourceFilter, out Rules rules, out string serializedRules)
        {
            rules = ConfigurationTransformer.SerializeRules(orgServiceAsSystem);
            if (skipRulesWithSourceFilter)
            {
                rules = new Rules { ActiveRules = rules.ActiveRules.Where(r => string.IsNullOrWhiteSpace(r.SourceFilteringFetchXml)).ToArray() };
            }
            serializedRules = JsonConvert.SerializeObject(rules);
        }

        public void UpdateRegistration()
        {
            // Registration always uses the unfiltered rule set, so rules with source filters are
            // included.
            this.GetRules(false, out Rules rules, out string serializedRules);
            UpdateRegistration(rules, serializedRules);
        }

        public void UpdateRegistration(Rules rules, string serializedRules)
        {
            var anyPostCreateOrUpdateTypeId = this.GetPluginTypeId(pluginTypeName);
            if (!anyPostCreateOrUpdateTypeId.HasValue)
            {
                throw new InvalidPluginExecutionException($"Configuration persistance failed because the {pluginTypeName} plugin could not be found");
            }
            // Steps are removed before new ones are added. Without this, each run would duplicate
            // steps, and entities dropped from the rules would keep firing.
            RemoveAllSteps(anyPostCreateOrUpdateTypeId.Value);
            AddStepsForRules(anyPostCreateOrUpdateTypeId.Value, rules, serializedRules);
        }

        private void AddStepsForRules(Guid anyPostCreateOrUpdateTypeId, Rules rules, string serializedRules)
        {
            var createSdkMessage = FindSdkMessage("Create");
            var updateSdkMessage = FindSdkMessage("Update");
            // Rules with no triggering fields add no entity, and Distinct gives one pair of steps
            // per entity. For example, two account rules with triggering fields, one account rule
            // without any, and one contact rule give the entities account and contact.
            var entities = rules.ActiveRules
                .Where(f => f.TriggeringFields.Length > 0)
                .Select(r => r.SourceEntity)
                .Distinct()
                .ToArray();

            foreach (var entity in entities)
            {
                // No FilteringAttributes are set, so this step fires on every create of the
                // entity.
                var stepCreate = new SdkMessageProcessingStep
                {
                    PluginTypeId = new EntityReference("plugintype", anyPostCreateOrUpdateTypeId),
                    Description = "DuplicateDetection.Plugins.AnyPostCreateOrUpdate: Create of " + entity,
                    Name = "DuplicateDetection.Plugins.AnyPostCreateOrUpdate: Create of " + entity,
                    Rank = 1,
                    Stage = new OptionSetValue(40),
                    SdkMessageId = createSdkMessage,
                    AsyncAutoDelete = false,
                    SupportedDeployment = new OptionSetValue(0),
                    Mode = new OptionSetValue(0),
                    IsCustomizable = new BooleanManagedProperty(true),
                    SdkMessageFilterId = FindSdkFilter(createSdkMessage, entity),
                    Configuration = serializedRules
                };
                orgServiceAsSystem.Create(stepCreate);

                // Unlike the Create step, this one is limited to the triggering fields of all
                // rules on this entity, joined with commas, for example "name,telephone1". An
                // update that touches none of them does not fire the step.
                var stepUpdate = new SdkMessageProcessingStep
                {
                    PluginTypeId = new EntityReference("plugintype", anyPostCreateOrUpdateTypeId),
                    Description = "DuplicateDetection.Plugins.AnyPostCreateOrUpdate: Update of " + entity,
                    Name = "DuplicateDetection.Plugins.AnyPostCreateOrUpdate: Update of " + entity,
                    Rank = 1,
                    Stage = new OptionSetValue(40),
                    SdkMessageId = updateSdkMessage,
                    AsyncAutoDelete = false,
                    SupportedDeployment = new OptionSetValue(0),
                    Mode = new OptionSetValue(0),
                    IsCustomizable = new BooleanManagedProperty(true),
                    SdkMessageFilterId = FindSdkFilter(updateSdkMessage, entity),
                    FilteringAttributes = string.Join(",", TriggeringFieldsHelper.GetAllTriggeringFields(rules, entity)),
                    Configuration = serializedRules
                };
                // The new step id is kept so the pre-image below can be attached to this Update
                // step.
                var stepGuidUpdate = orgServiceAsSystem.Create(stepUpdate);

                // Pre-image of the Target, under the alias "PreImage", with no Attributes list
                // set. It is attached only to the Update step, since Create has no prior record
                // state.
                var stepImage = new SdkMessageProcessingStepImage
                {
                    Description = "PreImage",
                    ImageType = new OptionSetValue(0),
                    Name = "PreImage",
                    IsCustomizable = new BooleanManagedProperty(true),
                    MessagePropertyName = "Target",
                    SdkMessageProcessingStepId = new EntityReference("sdkmessageprocessingstep", stepGuidUpdate),
                    EntityAlias = "PreImage"
                };
                orgServiceAsSystem.Create(stepImage);
            }
        }
    }
}
