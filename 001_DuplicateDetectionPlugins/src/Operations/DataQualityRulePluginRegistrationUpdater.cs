/*
 * Builds the plugin step registrations that three rule plugins need from the stored data quality
 * rule configuration, and hands each set to the base class for reconciliation. UpdateRegistration
 * first creates or confirms an integer score column on every targeted entity and writes that
 * column's name into the rule objects. It then serializes the rules into each step's
 * configuration, so the score field travels with the steps. Field-based and save-blocking steps
 * are built per entity, while activity steps are built once with no entity filter. SDK message
 * references are looked up lazily and cached on the instance for reuse by the builders.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

using DuplicateDetection.Plugins.DataQualityRule;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Keeps the plugin step registrations of the data quality rule plugins in line with the rule configuration.
    /// </summary>
    public class DataQualityRulePluginRegistrationUpdater : BasePluginRegistrationUpdater
    {
        /// <summary>
        /// Full type names used to find each plugin type's id through GetPluginTypeId and to build
        /// step names and descriptions. A renamed plugin class must be mirrored here, or
        /// UpdateRegistration throws.
        /// </summary>
        private static readonly string pluginTypeName = "DuplicateDetection.Plugins.DataQualityRuleCalculator";
        private static readonly string activityPluginTypeName = "DuplicateDetection.Plugins.DataQualityRuleActivityCalculator";
        private static readonly string saveBlockerPluginTypeName = "DuplicateDetection.Plugins.DataQualityRuleSaveBlocker";
        /// <summary>
        /// Rank shared by the calculator and activity steps. The save blocker registers at this
        /// value plus one so that, on the same message and stage, it runs after the calculator,
        /// since lower ranks execute first.
        /// </summary>
        private static readonly int basePluginStepRank = 10000000;

        private readonly IOrganizationService orgServiceAsSystem;
        /// <summary>
        /// Message references are resolved by the first builder that needs them and kept for later
        /// builders and later calls on this instance, so a resolved message is not looked up again.
        /// </summary>
        private EntityReference createMessageRef;
        private EntityReference updateMessageRef;
        private EntityReference deleteMessageRef;

        public DataQualityRulePluginRegistrationUpdater(IOrganizationService orgServiceAsSystem)
            : base(orgServiceAsSystem)
        {
            // Rejects a null service, which every metadata, message and image call in this class
            // depends on.
            this.orgServiceAsSystem = orgServiceAsSystem ?? throw new ArgumentNullException(nameof(orgServiceAsSystem));
        }

        /// <summary>
        /// Retrieves the names of an entity's existing attributes. Defaults to reading the entity metadata.
        /// </summary>
        public Func<string, HashSet<string>> ExistingAttributes { get; set; }

        /// <summary>
        /// Order matters. The score column is ensured and ScoreField written onto the rules before
        /// any builder serializes them, so every step's configuration JSON carries the score field
        /// name.
        /// </summary>
        public void UpdateRegistration()
        {
            var configs = DataQualityRuleConfigurationHelper.Get(orgServiceAsSystem);
            EnsureScoreField(configs);
            // Each plugin type must already be registered. A missing one throws before any step is
            // reconciled, although score columns created just above remain.
            var pluginTypeId = GetPluginTypeId(pluginTypeName) ?? throw new InvalidPluginExecutionException($"Configuration persistance failed because the {pluginTypeName} plugin could not be found");
            var activityPluginTypeId = GetPluginTypeId(activityPluginTypeName) ?? throw new InvalidPluginExecutionException($"Configuration persistance failed because the {activityPluginTypeName} plugin could not be found");
            var saveBlockerPluginTypeId = GetPluginTypeId(saveBlockerPluginTypeName) ?? throw new InvalidPluginExecutionException($"Configuration persistance failed because the {saveBlockerPluginTypeName} plugin could not be found");

            // Each list is handed to ReconcileSteps together with the id of the plugin type whose
            // steps it holds, so the three step sets never mix.
            var desired = new List<DesiredStep>();
            var desiredActivity = new List<DesiredStep>();
            var desiredSaveBlocking = new List<DesiredStep>();
            AddFieldBasedSteps(configs, pluginTypeId, desired);
            AddActivityBasedSteps(configs, activityPluginTypeId, desiredActivity);
            AddSaveBlockingSteps(configs, saveBlockerPluginTypeId, desiredSaveBlocking);

            // An empty list is still passed, so a plugin type for which no rule qualifies is
            // reconciled against no desired steps.
            ReconcileSteps(pluginTypeId, desired);
            ReconcileSteps(activityPluginTypeId, desiredActivity);
            ReconcileSteps(saveBlockerPluginTypeId, desiredSaveBlocking);
        }

        /// <summary>
        /// Builds a synchronous pre-operation Create and Update step for each entity that has a
        /// field-value rule with a valid field, or a LastModified rule. Every step carries the
        /// whole rule set as JSON, not only that entity's rules.
        /// </summary>
        private void AddFieldBasedSteps(DataQualityRuleConfig[] configs, Guid pluginTypeId, List<DesiredStep> desired)
        {
            // Installs the metadata-based lookup only when no delegate was assigned, so a caller
            // can substitute ExistingAttributes beforehand. The default is set even when there are
            // no rules.
            ExistingAttributes = ExistingAttributes ?? (entity => DataQualityRuleHealthOperation.ExistingAttributes(orgServiceAsSystem, entity));

            if (configs == null || configs.Length == 0)
            {
                return;
            }

            var configurationJson = JsonConvert.SerializeObject(configs);
            createMessageRef = createMessageRef ?? FindSdkMessage("Create");
            updateMessageRef = updateMessageRef ?? FindSdkMessage("Update");
            // Blank entity names are dropped and duplicates collapsed, so each entity gets one
            // pair of steps however many rules target it.
            var entities = (configs ?? new DataQualityRuleConfig[0])
                .Where(c => !string.IsNullOrWhiteSpace(c.Entity))
                .Select(c => c.Entity)
                .Distinct()
                .ToArray();

            for (var i = 0; i < entities.Length; i++)
            {
                var entity = entities[i];
                var existing = ExistingAttributes(entity);
                // A field passes when it is non-blank and, unless the lookup returned null, exists
                // on the entity. Fields no longer on the entity are thereby left out of the filter
                // and image rather than registered.
                Func<string, bool> valid = field => !string.IsNullOrWhiteSpace(field) && (existing == null || existing.Contains(field));
                var valuedFields = (configs ?? new DataQualityRuleConfig[0])
                    .Where(c => c.Entity == entity && c.IsFieldValueBasedRule)
                    .Select(c => c.Field)
                    .Where(valid)
                    .Distinct()
                    .ToArray();
                // Fields named in OnlyForFieldSchemaName are watched too, once they pass the same
                // validity check.
                var schemaNameFields = (configs ?? new DataQualityRuleConfig[0])
                    .Where(c => c.Entity == entity && !string.IsNullOrWhiteSpace(c.OnlyForFieldSchemaName))
                    .Select(c => c.OnlyForFieldSchemaName)
                    .Where(valid)
                    .Distinct()
                    .ToArray();
                // A LastModified rule must see every update, so further down it sets the update
                // step's FilteringAttributes to null, which leaves that step unfiltered by
                // attribute.
                var payloadRequired = (configs ?? new DataQualityRuleConfig[0])
                    .Any(c => c.Entity == entity && c.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.LastModified);
                // Rules scoped to a business unit or team make the owner a watched field.
                var securityRequired = (configs ?? new DataQualityRuleConfig[0])
                    .Any(c => c.Entity == entity && (c.OnlyForBusinessUnitId.HasValue || c.OnlyForTeamId.HasValue));
                // An entity whose rules name no valid field and include no LastModified rule gets
                // no steps at all, for example when every rule's Field was deleted from the
                // entity.
                if (valuedFields.Length == 0 && !payloadRequired)
                {
                    continue;
                }
                // ExtraFields of every rule on the entity pass the same validity check, so fields
                // a rule reads besides its main field also trigger the update step and enter the
                // pre-image.
                var extraFields = (configs ?? new DataQualityRuleConfig[0]).Where(c => c.Entity == entity)
                    .SelectMany(c => c.ExtraFields)
                    .Where(valid)
                    .Distinct()
                    .ToArray();
                var fieldList = new List<string>();
                fieldList.AddRange(valuedFields);
                fieldList.AddRange(schemaNameFields);
                fieldList.AddRange(extraFields);
                if (securityRequired)
                {
                    // Business unit and team scoped rules depend on the record owner.
                    fieldList.Add("ownerid");
                }
                // The field list becomes the update step's filtering attributes, so every
                // field used by a rule must be declared here or the calculator never fires
                // after only those fields change.
                var filteredFields = fieldList
                    .Distinct()
                    .ToList();
                // For example, an account field rule on name with extra fields name and
                // telephone1, plus a team-scoped rule, gives name,name,telephone1,ownerid, which
                // Distinct reduces to name,telephone1,ownerid. The added ownerid is not checked
                // against the entity's attributes.
                var commaDelimitedFieldList = string.Join(",", filteredFields);
                // Stage 20 is pre-operation and mode 0 is synchronous, so the calculator runs
                // inside the create pipeline before the record is written.
                var createStep = new SdkMessageProcessingStep
                {
                    PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                    Description = $"{pluginTypeName}: Pre-Create of {entity}",
                    Name = $"{pluginTypeName}: Pre-Create of {entity}",
                    Rank = basePluginStepRank,
                    Stage = new OptionSetValue(20),
                    SdkMessageId = createMessageRef,
                    AsyncAutoDelete = false,
                    SupportedDeployment = new OptionSetValue(0),
                    // SYNCHRONOUS
                    Mode = new OptionSetValue(0),
                    IsCustomizable = new BooleanManagedProperty(true),
                    SdkMessageFilterId = FindSdkFilter(createMessageRef, entity),
                    Configuration = configurationJson,
                };
                desired.Add(new DesiredStep
                {
                    Step = createStep,
                });
                // Same shape as the create step, but filtered on the field list. An update
                // touching none of those fields skips the calculator unless a LastModified rule
                // cleared the filter.
                var updateStep = new SdkMessageProcessingStep
                {
                    PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                    Description = $"{pluginTypeName}: Pre-Update of {entity}",
                    Name = $"{pluginTypeName}: Pre-Update of {entity}",
                    Rank = basePluginStepRank,
                    Stage = new OptionSetValue(20),
                    SdkMessageId = updateMessageRef,
                    AsyncAutoDelete = false,
                    SupportedDeployment = new OptionSetValue(0),
                    // SYNCHRONOUS
                    Mode = new OptionSetValue(0),
                    IsCustomizable = new BooleanManagedProperty(true),
                    SdkMessageFilterId = FindSdkFilter(updateMessageRef, entity),
                    Configuration = configurationJson,
                    FilteringAttributes = payloadRequired ? null : commaDelimitedFieldList
                };
                // The image lists the same fields even when the filter was cleared for
                // LastModified, so that case does not enlarge it.
                var preImageFields = new List<string>(filteredFields);
                desired.Add(new DesiredStep
                {
                    Step = updateStep,
                    // The image supplies the complete old field value for value-change decisions.
                    PreImageAttributes = preImageFields.Distinct().ToArray(),
                });
            }
        }

        /// <summary>
        /// Registers one set of five entity-independent steps, but only when some rule counts
        /// activities or reads the last activity. Create gets a post-operation step (stage 40),
        /// while update and delete each get both a pre-operation and a post-operation step.
        /// </summary>
        private void AddActivityBasedSteps(DataQualityRuleConfig[] configs, Guid pluginTypeId, List<DesiredStep> desired)
        {
            if (configs == null || configs.Length == 0)
            {
                return;
            }
            if (!configs.Any(c => c.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.NumberOfActivities || c.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.LastActivity))
            {
                return;
            }

            // Delete is resolved only here, since only activity steps listen to it.
            createMessageRef = createMessageRef ?? FindSdkMessage("Create");
            updateMessageRef = updateMessageRef ?? FindSdkMessage("Update");
            deleteMessageRef = deleteMessageRef ?? FindSdkMessage("Delete");
            // The full rule set is serialized, including rules of other types, so the activity
            // plugin sees the same configuration as the calculator.
            var configurationJson = JsonConvert.SerializeObject(configs);

            // The steps carry no SDK message filter and no filtering attributes,
            // so they fire for every entity.
            var createStep = new SdkMessageProcessingStep
            {
                PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                Description = $"{activityPluginTypeName}: Post-Create of Any entity",
                Name = $"{activityPluginTypeName}: Post-Create of Any entity",
                Rank = basePluginStepRank,
                Stage = new OptionSetValue(40),
                SdkMessageId = createMessageRef,
                AsyncAutoDelete = false,
                SupportedDeployment = new OptionSetValue(0),
                Mode = new OptionSetValue(0),
                IsCustomizable = new BooleanManagedProperty(true),
                SdkMessageFilterId = null,
                Configuration = configurationJson,
            };
            desired.Add(new DesiredStep { Step = createStep });

            // No pre-image is requested for any activity step, unlike the per-entity update steps.
            var updateStep = new SdkMessageProcessingStep
            {
                PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                Description = $"{activityPluginTypeName}: Pre-Update of Any entity",
                Name = $"{activityPluginTypeName}: Pre-Update of Any entity",
                Rank = basePluginStepRank,
                Stage = new OptionSetValue(20),
                SdkMessageId = updateMessageRef,
                AsyncAutoDelete = false,
                SupportedDeployment = new OptionSetValue(0),
                Mode = new OptionSetValue(0),
                IsCustomizable = new BooleanManagedProperty(true),
                SdkMessageFilterId = null,
                Configuration = configurationJson,
            };
            desired.Add(new DesiredStep { Step = updateStep });

            var postUpdateStep = new SdkMessageProcessingStep
            {
                PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                Description = $"{activityPluginTypeName}: Post-Update of Any entity",
                Name = $"{activityPluginTypeName}: Post-Update of Any entity",
                Rank = basePluginStepRank,
                Stage = new OptionSetValue(40),
                SdkMessageId = updateMessageRef,
                AsyncAutoDelete = false,
                SupportedDeployment = new OptionSetValue(0),
                Mode = new OptionSetValue(0),
                IsCustomizable = new BooleanManagedProperty(true),
                SdkMessageFilterId = null,
                Configuration = configurationJson,
            };
            desired.Add(new DesiredStep { Step = postUpdateStep });

            // The pre-delete step runs while the record still exists, ahead of the post-delete
            // step on the same message.
            var deleteStep = new SdkMessageProcessingStep
            {
                PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                Description = $"{activityPluginTypeName}: Pre-Delete of Any entity",
                Name = $"{activityPluginTypeName}: Pre-Delete of Any entity",
                Rank = basePluginStepRank,
                Stage = new OptionSetValue(20),
                SdkMessageId = deleteMessageRef,
                AsyncAutoDelete = false,
                SupportedDeployment = new OptionSetValue(0),
                Mode = new OptionSetValue(0),
                IsCustomizable = new BooleanManagedProperty(true),
                SdkMessageFilterId = null,
                Configuration = configurationJson,
            };
            desired.Add(new DesiredStep { Step = deleteStep });

            var postDeleteStep = new SdkMessageProcessingStep
            {
                PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                Description = $"{activityPluginTypeName}: Post-Delete of Any entity",
                Name = $"{activityPluginTypeName}: Post-Delete of Any entity",
                Rank = basePluginStepRank,
                Stage = new OptionSetValue(40),
                SdkMessageId = deleteMessageRef,
                AsyncAutoDelete = false,
                SupportedDeployment = new OptionSetValue(0),
                Mode = new OptionSetValue(0),
                IsCustomizable = new BooleanManagedProperty(true),
                SdkMessageFilterId = null,
                Configuration = configurationJson,
            };
            desired.Add(new DesiredStep { Step = postDeleteStep });
        }

        /// <summary>
        /// Registers the save blocker for every entity that has any rule, whatever its type. Its
        /// rank is one above the calculator, so its pre-operation steps follow the calculator's on
        /// the same record.
        /// </summary>
        private void AddSaveBlockingSteps(DataQualityRuleConfig[] configs, Guid pluginTypeId, List<DesiredStep> desired)
        {
            if (configs == null)
            {
                return;
            }
            // All rules are copied without filtering, so the blocker's configuration JSON holds
            // the same rules as the calculator's.
            var blockerConfigs = configs.ToArray();
            if (blockerConfigs.Length == 0)
            {
                return;
            }

            var configurationJson = JsonConvert.SerializeObject(blockerConfigs);
            createMessageRef = createMessageRef ?? FindSdkMessage("Create");
            updateMessageRef = updateMessageRef ?? FindSdkMessage("Update");
            var entities = blockerConfigs
                .Where(c => !string.IsNullOrWhiteSpace(c.Entity))
                .Select(c => c.Entity)
                .Distinct()
                .ToArray();

            for (var i = 0; i < entities.Length; i++)
            {
                var entity = entities[i];
                // Each distinct result field of the entity's rules forms the update step's
                // pre-image. These names are not checked against the entity's attributes, unlike
                // the calculator's fields.
                var updateFields = blockerConfigs
                    .Where(c => c.Entity == entity)
                    .Select(c => c.RuleResultField)
                    .Distinct()
                    .ToArray();

                // Shares stage 20 and the create message with the calculator's step, so only the
                // rank decides which of the two runs first.
                var createStep = new SdkMessageProcessingStep
                {
                    PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                    Description = $"{saveBlockerPluginTypeName}: Post-Create of {entity}",
                    Name = $"{saveBlockerPluginTypeName}: Pre-Create of {entity}",
                    // Runs after DataQualityRuleCalculator on the same Pre-Create message.
                    Rank = basePluginStepRank + 1,
                    Stage = new OptionSetValue(20),
                    SdkMessageId = createMessageRef,
                    AsyncAutoDelete = false,
                    SupportedDeployment = new OptionSetValue(0),
                    Mode = new OptionSetValue(0),
                    IsCustomizable = new BooleanManagedProperty(true),
                    SdkMessageFilterId = FindSdkFilter(createMessageRef, entity),
                    Configuration = configurationJson,
                };
                desired.Add(new DesiredStep { Step = createStep });

                // No FilteringAttributes are set, so the blocker's update step fires on every
                // update of the entity.
                var updateStep = new SdkMessageProcessingStep
                {
                    PluginTypeId = new EntityReference("plugintype", pluginTypeId),
                    Description = $"{saveBlockerPluginTypeName}: Pre-Update of {entity}",
                    Name = $"{saveBlockerPluginTypeName}: Pre-Update of {entity}",
                    // Runs after DataQualityRuleCalculator so it uses the computed RuleResultField.
                    Rank = basePluginStepRank + 1,
                    Stage = new OptionSetValue(20),
                    SdkMessageId = updateMessageRef,
                    AsyncAutoDelete = false,
                    SupportedDeployment = new OptionSetValue(0),
                    Mode = new OptionSetValue(0),
                    IsCustomizable = new BooleanManagedProperty(true),
                    SdkMessageFilterId = FindSdkFilter(updateMessageRef, entity),
                    Configuration = configurationJson,
                };
                desired.Add(new DesiredStep
                {
                    Step = updateStep,
                    PreImageAttributes = updateFields,
                });
            }
        }

        /// <summary>
        /// Registers an image of type 0, named PreImage, on an existing step, taken from the Target
        /// message property.
        /// </summary>
        private void AddPreImage(Guid stepId, string[] fields = null)
        {
            var image = new SdkMessageProcessingStepImage
            {
                EntityAlias = "PreImage",
                Name = "PreImage",
                ImageType = new OptionSetValue(0),
                MessagePropertyName = "Target",
                SdkMessageProcessingStepId = new EntityReference("sdkmessageprocessingstep", stepId),
            };
            // A null or empty field list leaves Attributes1 unset instead of writing an empty
            // string.
            if (fields != null && fields.Length != 0)
            {
                image.Attributes1 = string.Join(",", fields);
            }
            // Each call creates a new image record, so calling it twice for one step adds a second
            // image.
            orgServiceAsSystem.Create(image);
        }

        /// <summary>
        /// Creates the score column on every entity a rule targets when it does not already exist and stores its name on the rules.
        /// </summary>
        /// <param name="configs">The parsed rule configuration.</param>
        private void EnsureScoreField(DataQualityRuleConfig[] configs)
        {
            // Like the step builders, skips blank entity names and visits each entity once,
            // creating or confirming one score column per entity.
            var entities = configs
                .Where(c => !string.IsNullOrWhiteSpace(c.Entity))
                .Select(c => c.Entity)
                .Distinct()
                .ToArray();
            for (var i = 0; i < entities.Length; i++)
            {
                var entity = entities[i];
                var scoreField = EnsureScoreColumn(orgServiceAsSystem, entity);
                foreach (var config in configs.Where(c => c.Entity == entity))
                {
                    // The name is written onto the rule objects themselves, which is how it
                    // reaches the serialized step configuration later in UpdateRegistration.
                    config.ScoreField = scoreField;
                }
            }
        }

        /// <summary>
        /// Creates the data quality score column on an entity when it is not already present.
        /// </summary>
        /// <remarks>
        /// The column is created through an ExecuteMultiple request that continues on error, so a column that already exists is not treated as a failure.
        /// </remarks>
        /// <param name="service">The organization service to use.</param>
        /// <param name="entity">The entity's logical name.</param>
        /// <returns>The score field's logical name.</returns>
        public static string EnsureScoreColumn(IOrganizationService service, string entity)
        {
            // One column name from ScoreFieldHelper is used on every entity.
            var scoreField = ScoreFieldHelper.GetScoreFieldName();
            // The existence check avoids a create call when the column is present. A failed check
            // only means a create attempt follows.
            if (FieldExists(service, entity, scoreField))
            {
                return scoreField;
            }
            // An optional whole-number column without formatting, labelled in language code 1033.
            var create = new CreateAttributeRequest
            {
                EntityName = entity,
                Attribute = new IntegerAttributeMetadata
                {
                    SchemaName = scoreField,
                    DisplayName = new Microsoft.Xrm.Sdk.Label("Data Quality Score", 1033),
                    RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                    Format = IntegerFormat.None,
                },
            };
            // Wrapping the single request in ExecuteMultiple with ContinueOnError turns a create
            // failure into a fault entry instead of an exception. With ReturnResponses false,
            // Responses holds only faulted items, so an empty collection means the create
            // succeeded.
            var response = (ExecuteMultipleResponse)service.Execute(new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = false,
                },
                Requests = new OrganizationRequestCollection { create },
            });
            var faultResponse = response.Responses.FirstOrDefault(r => r.Fault != null);
            // A fault whose message contains "already exists", in any casing, is accepted. This
            // covers a column the existence check missed, such as one created between the check
            // and this request.
            if (faultResponse == null || IsAlreadyExists(faultResponse.Fault))
            {
                return scoreField;
            }
            // Any other fault stops registration, passing the service's own message on.
            throw new InvalidPluginExecutionException($"The Data Quality Score column could not be created on {entity}: {faultResponse.Fault.Message}");
        }

        private static bool IsAlreadyExists(OrganizationServiceFault fault)
        {
            // Matching is on message text only. A null fault or null message counts as not already
            // existing.
            return fault != null && fault.Message != null && fault.Message.IndexOf("already exists", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// RetrieveAsIfPublished makes an unpublished column count as present.
        /// </summary>
        private static bool FieldExists(IOrganizationService service, string entity, string scoreField)
        {
            try
            {
                service.Execute(new RetrieveAttributeRequest
                {
                    EntityLogicalName = entity,
                    LogicalName = scoreField,
                    RetrieveAsIfPublished = true,
                });
                return true;
            }
            catch (Exception)
            {
                // Any exception, including a missing entity or a transient error, is read as the
                // column being absent, leaving the create attempt to decide.
                return false;
            }
        }
    }
}
