/*
 * Brings each phonetic match key configuration up to date and reports counts and failure messages
 * as JSON on the operation record. The entry point checks for admin rights, then runs as system.
 * For every configuration, auditing is turned off on its columns. A configuration that has no
 * alternate column yet gets a new string column, the column's name, and a flag saying existing
 * data needs updating. Errors are collected per configuration instead of thrown, so one bad
 * configuration does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    public class PhoneticAlternateUpgradeOperation : BaseOperation
    {
        public void Upgrade(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // The admin check runs before any metadata is read or changed.
            DqaRoles.RequireAdmin(pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId, "Completing match key setup");

            var response = Upgrade(pluginContext.OrganizationServiceAsSystem);
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// For each existing phonetic match key that predates the alternate matcher, create
        /// the companion column it now needs and record the column's name on the configuration.
        /// </summary>
        /// <remarks>
        /// A configuration that already names an alternate column is left alone, and a companion
        /// column that is already on the entity is not created again. That makes the operation
        /// safe to run more than once, and safe to run when nothing needs doing.
        ///
        /// Note what it does NOT do: it does not populate the new column. It only makes sure the
        /// column exists and flags the configuration as needing its existing data updated.
        /// </remarks>
        public UpgradeResponse Upgrade(IOrganizationService orgService)
        {
            var failures = new List<string>();
            // auditingDisabled counts columns, not configurations, so it can rise by up to three
            // for one configuration.
            int upgraded = 0, alreadyComplete = 0, auditingDisabled = 0;

            foreach (var config in AllConfigurations(orgService))
            {
                // The match key columns hold derived values; auditing them only fills the
                // audit history.
                auditingDisabled += SilenceAuditing(orgService, config.cow_EntitySchemaName, config.cow_PhoneticFieldSchemaName, failures, config);
                // Both calls run before the already-complete check, so complete configurations
                // still get auditing turned off. For a configuration with no alternate column yet,
                // the name is blank and this second call returns 0.
                auditingDisabled += SilenceAuditing(orgService, config.cow_EntitySchemaName, config.cow_AlternateFieldSchemaName, failures, config);

                // Any non-blank alternate name counts as complete; the name is not checked against
                // the entity.
                if (!string.IsNullOrWhiteSpace(config.cow_AlternateFieldSchemaName))
                {
                    alreadyComplete++;
                    continue;
                }

                var columnName = AlternatePhoneticColumn.NameFor(config.cow_PhoneticFieldSchemaName);
                // With no derived column name or no entity, there is nothing to create, so the
                // configuration is reported as a failure and skipped.
                if (string.IsNullOrWhiteSpace(columnName) || string.IsNullOrWhiteSpace(config.cow_EntitySchemaName))
                {
                    failures.Add((config.cow_name ?? config.Id.ToString()) + ": incomplete configuration, nothing to derive a column name from.");
                    continue;
                }

                // If the column is created but the update then fails, the next run finds the
                // column through EnsureColumn and only writes the configuration.
                try
                {
                    EnsureColumn(orgService, config.cow_EntitySchemaName, columnName, config.cow_PhoneticFieldDisplayName);

                    // A sparse update, so only the alternate name and the flag are written to the
                    // configuration.
                    var update = new Entity(cow_PhoneticMatchField.EntityLogicalName, config.Id);
                    update[cow_PhoneticMatchField.Fields.cow_AlternateFieldSchemaName] = columnName;

                    // Every existing phonetic match key already has a populated value column but
                    // the alternate column is brand new and empty. The flag lets the UI say so.
                    update[cow_PhoneticMatchField.Fields.cow_ExistingDataUpdateRequired] = true;
                    orgService.Update(update);

                    // A column that already existed (from an interrupted earlier run) may not have
                    // had auditing switched off when it was created.
                    auditingDisabled += SilenceAuditing(orgService, config.cow_EntitySchemaName, columnName, failures, config);

                    upgraded++;
                }
                catch (Exception e)
                {
                    failures.Add((config.cow_name ?? config.Id.ToString()) + ": " + e.Message);
                }
            }

            return new UpgradeResponse
            {
                Upgraded = upgraded,
                AlreadyComplete = alreadyComplete,
                AuditingDisabled = auditingDisabled,
                Failures = failures.ToArray()
            };
        }

        /// <summary>
        /// The configurations are read in full into a list before the loop starts, so the loop
        /// works from a fixed set even as it updates them.
        /// </summary>
        private static List<cow_PhoneticMatchField> AllConfigurations(IOrganizationService orgService)
        {
            var configQuery = new QueryExpression(cow_PhoneticMatchField.EntityLogicalName)
            {
                ColumnSet = new ColumnSet(
                    cow_PhoneticMatchField.Fields.cow_name,
                    cow_PhoneticMatchField.Fields.cow_EntitySchemaName,
                    cow_PhoneticMatchField.Fields.cow_PhoneticFieldSchemaName,
                    cow_PhoneticMatchField.Fields.cow_PhoneticFieldDisplayName,
                    cow_PhoneticMatchField.Fields.cow_AlternateFieldSchemaName
                ),
                NoLock = true
            };

            return Common.GetAllWithPaging(configQuery, orgService).Select(e => e.ToEntity<cow_PhoneticMatchField>()).ToList();
        }

        private static void EnsureColumn(IOrganizationService orgService, string entity, string schemaName, string displayName)
        {
            // An existing column is left as it is, so running again never attempts a second
            // create.
            if (ColumnExists(orgService, entity, schemaName)) return;

            // The new column is optional, holds up to 50 characters, can be searched in Advanced
            // Find and starts with auditing off. A display name of "Last Name" gives "Last Name
            // (alternate)"; with no display name, the schema name is used in its place.
            var column = new StringAttributeMetadata
            {
                SchemaName = schemaName,
                DisplayName = new Label((displayName ?? schemaName) + " (alternate)", 1033),
                RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                MaxLength = 50,
                IsValidForAdvancedFind = new BooleanManagedProperty(true),
                IsAuditEnabled = new BooleanManagedProperty(false)
            };

            orgService.Execute(new CreateAttributeRequest { EntityName = entity, Attribute = column });
        }

        /// <summary>
        /// Turns off auditing on a column where it is on and may be changed, and returns 1 when it
        /// did so. A column that is not named is skipped: with no logical name there is nothing to
        /// retrieve or update.
        /// </summary>
        private static int SilenceAuditing(IOrganizationService orgService, string entity, string logicalName, List<string> failures, cow_PhoneticMatchField config)
        {
            if (string.IsNullOrWhiteSpace(entity) || string.IsNullOrWhiteSpace(logicalName)) return 0;

            try
            {
                var retrieve = new RetrieveAttributeRequest
                {
                    EntityLogicalName = entity,
                    LogicalName = logicalName.ToLowerInvariant()
                };

                var attribute = ((RetrieveAttributeResponse)orgService.Execute(retrieve)).AttributeMetadata;

                // It returns 0 when there is no audit setting, when auditing is already off, or
                // when the setting is locked against change.
                if (attribute?.IsAuditEnabled == null) return 0;
                if (!attribute.IsAuditEnabled.Value) return 0;
                if (!attribute.IsAuditEnabled.CanBeChanged) return 0;

                attribute.IsAuditEnabled.Value = false;

                // The retrieved metadata is sent back with only IsAuditEnabled changed.
                orgService.Execute(new UpdateAttributeRequest { EntityName = entity, Attribute = attribute });
                return 1;
            }
            catch (Exception e)
            {
                // A failure here is recorded and counted as 0, so the caller continues with its
                // other steps.
                failures.Add((config.cow_name ?? config.Id.ToString()) + ": could not turn off auditing on '" + logicalName + "' - " + e.Message);
                return 0;
            }
        }

        private static bool ColumnExists(IOrganizationService orgService, string entity, string logicalName)
        {
            var retrieve = new RetrieveAttributeRequest
            {
                EntityLogicalName = entity,
                LogicalName = logicalName.ToLowerInvariant()
            };

            try
            {
                // Any exception, not only "not found", counts as missing; then the create is
                // attempted, and its error lands in the failures list.
                return orgService.Execute(retrieve) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The DataMember names set the JSON keys written into cow_Response, such as upgraded and
        /// failures.
        /// </summary>
        [System.Runtime.Serialization.DataContractAttribute]
        public class UpgradeResponse
        {
            [System.Runtime.Serialization.DataMemberAttribute(Name = "upgraded")]
            public int Upgraded { get; set; }

            [System.Runtime.Serialization.DataMemberAttribute(Name = "alreadyComplete")]
            public int AlreadyComplete { get; set; }

            [System.Runtime.Serialization.DataMemberAttribute(Name = "auditingDisabled")]
            public int AuditingDisabled { get; set; }

            [System.Runtime.Serialization.DataMemberAttribute(Name = "failures")]
            public string[] Failures { get; set; }
        }
    }
}
