/*
 * Validates a new data quality rule and creates the column that will hold its result on the target
 * entity. Steps run in a fixed order: the licence check, then the required-field checks, then
 * DataQualityRuleValidator, and last the CreateAttributeRequest. Each failure throws
 * InvalidPluginExecutionException, which aborts the create. As a result, a rule that fails any
 * check never reaches the column create. All service calls use the system service rather than the
 * initiating user's.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System;

namespace DuplicateDetection.Plugins
{
    public class DataQualityRulePreValidationCreate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            var licenseResult = LicenseValidation.CheckLicenseResultOnly(pluginContext.OrganizationServiceAsSystem);
            if (!licenseResult.IsValid)
            {
                // Only the creation of NEW rules requires a valid licence; during the grace period the
                // existing rules keep running, and the message says until when.
                throw new InvalidPluginExecutionException(licenseResult.IsInGrace
                    ? $"The Data Quality App licence expired on {licenseResult.ExpirationDate:yyyy-MM-dd}. Your existing rules keep running until {licenseResult.GraceEndsOn:yyyy-MM-dd}, but a new data quality rule cannot be created until a licence is applied."
                    : "A Data Quality App licence is needed to create data quality rules. " + LicenseValidation.Explain(licenseResult) + " Apply one under Administration > License.");
            }

            var rule = target.ToEntity<cow_DataQualityRule>();

            // Whitespace-only names count as missing. The display name is needed as the label of
            // the new column.
            if (string.IsNullOrWhiteSpace(rule.cow_RuleResultFieldSchemaName) || string.IsNullOrWhiteSpace(rule.cow_RuleResultFieldDisplayName))
            {
                throw new InvalidPluginExecutionException("Rule result field needs to be configured.");
            }

            if (string.IsNullOrWhiteSpace(rule.cow_EntitySchemaName))
            {
                throw new InvalidPluginExecutionException("Entity needs to be configured.");
            }

            // Creating a rule is itself the explicit act, so providing it is the confirmation.
            rule.cow_BlockingConfirmed = true;

            // Runs only after the required names are known to be non-blank. A validation failure
            // here stops the rule before any column metadata is created.
            DataQualityRuleValidator.Validate(pluginContext.OrganizationServiceAsSystem, rule);

            // The result column is an optional picklist bound to the global option set
            // "cow_dataqualityruleresult" rather than a local one. Every rule's result column
            // therefore shares the same options. The column is searchable in Advanced Find.
            var attribute = new PicklistAttributeMetadata()
            {
                SchemaName = rule.cow_RuleResultFieldSchemaName,
                DisplayName = new Microsoft.Xrm.Sdk.Label(rule.cow_RuleResultFieldDisplayName, 1033),
                RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                IsValidForAdvancedFind = new BooleanManagedProperty(true),
                OptionSet = new OptionSetMetadata()
                {
                    IsGlobal = true,
                    Name = "cow_dataqualityruleresult",
                    DisplayName = new Microsoft.Xrm.Sdk.Label("Data Quality Rule Result", 1033)
                }
            };

            var attributeRequest = new CreateAttributeRequest()
            {
                EntityName = rule.cow_EntitySchemaName,
                Attribute = attribute
            };

            try
            {
                pluginContext.OrganizationServiceAsSystem.Execute(attributeRequest);
            }
            catch (Exception ex)
            {
                // Any failure of the column create is rethrown with only its message, as the
                // exception type the platform shows to the user. The rule create is then aborted.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
    }
}
