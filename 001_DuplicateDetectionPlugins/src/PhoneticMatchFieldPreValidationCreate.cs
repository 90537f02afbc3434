/*
 * Creates the pair of text columns for a phonetic match key before the match-field record is
 * saved. It first checks the required names and rejects a conflicting existing key. It then
 * derives the alternate column name and one shared maximum length from the key type. Next it
 * creates the key column and then the alternate one, removing the key column again if the second
 * create fails. The alternate name is stored on the record. CreateColumn, DeleteColumn and
 * IsDuplicate all go through the system service.
 */
using DuplicateDetection.Data;
using System.Linq;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using DuplicateDetection.Data.Models.Configuration;

namespace DuplicateDetection.Plugins
{
    public class PhoneticMatchFieldPreValidationCreate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            var phoneticField = target.ToEntity<cow_PhoneticMatchField>();

            // Both key column names are needed: the schema name names the column and the display
            // name labels it. Whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(phoneticField.cow_PhoneticFieldSchemaName) || string.IsNullOrWhiteSpace(phoneticField.cow_PhoneticFieldDisplayName))
            {
                throw new InvalidPluginExecutionException("The match key column needs to be configured.");
            }

            if (string.IsNullOrWhiteSpace(phoneticField.cow_EntitySchemaName))
            {
                throw new InvalidPluginExecutionException("Entity needs to be configured.");
            }

            if (string.IsNullOrWhiteSpace(phoneticField.cow_FieldSchemaName))
            {
                throw new InvalidPluginExecutionException("Field needs to be configured.");
            }

            // The duplicate check runs before any column exists, so a rejected duplicate leaves
            // the entity's metadata untouched.
            if (IsDuplicate(pluginContext.OrganizationServiceAsSystem, phoneticField))
            {
                // The message uses the display names, which may be empty if the record does not
                // carry them.
                throw new InvalidPluginExecutionException(string.Format("Another phonetic match field for entity \"{0}\" and field \"{1}\" already exists.", phoneticField.cow_EntityDisplayName, phoneticField.cow_FieldDisplayName));
            }

            string alternateSchemaName = AlternatePhoneticColumn.NameFor(phoneticField.cow_PhoneticFieldSchemaName);
            // A missing key type is treated as 0. Both columns get the same maximum length from
            // this one lookup.
            int columnLength = MatchKeyEncoder.ColumnLengthFor(phoneticField.cow_KeyType ?? 0);

            // If this first create throws, nothing has been created yet, so no cleanup is needed.
            CreateColumn(pluginContext.OrganizationServiceAsSystem, phoneticField.cow_EntitySchemaName, phoneticField.cow_PhoneticFieldSchemaName, phoneticField.cow_PhoneticFieldDisplayName, columnLength);

            // TWO columns exist for the one phonetic match: the key column and its alternate. If the
            // alternate cannot be created, the key column is removed again.
            try
            {
                CreateColumn(pluginContext.OrganizationServiceAsSystem, phoneticField.cow_EntitySchemaName, alternateSchemaName, phoneticField.cow_PhoneticFieldDisplayName + " (alternate)", columnLength);
            }
            catch (Exception)
            {
                // A failure of the cleanup delete is swallowed, so the caller sees the error from
                // the alternate column's create rather than one from the cleanup.
                try { DeleteColumn(pluginContext.OrganizationServiceAsSystem, phoneticField.cow_EntitySchemaName, phoneticField.cow_PhoneticFieldSchemaName); }
                catch (Exception) { }
                // Rethrows the InvalidPluginExecutionException already produced by CreateColumn,
                // which aborts the record create.
                throw;
            }

            // Recorded on the key itself, so the validation-delete path removes exactly the pair this
            // create made.
            phoneticField.cow_AlternateFieldSchemaName = alternateSchemaName;
        }

        /// <summary>
        /// Adds one text column to the target entity. Shared by both columns of a phonetic match so they
        /// are identical in every respect except their names.
        /// </summary>
        private void CreateColumn(IOrganizationService orgService, string entity, string schemaName, string displayName, int maxLength)
        {
            // The column is optional, searchable in Advanced Find and not audited.
            var stringAttribute = new StringAttributeMetadata()
            {
                SchemaName = schemaName,
                DisplayName = new Label(displayName, 1033),
                RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                MaxLength = maxLength,
                IsValidForAdvancedFind = new BooleanManagedProperty(true),
                IsAuditEnabled = new BooleanManagedProperty(false)
            };

            var attributeRequest = new CreateAttributeRequest()
            {
                EntityName = entity,
                Attribute = stringAttribute
            };

            try
            {
                orgService.Execute(attributeRequest);
            }
            catch (Exception ex)
            {
                // A message mentioning "prefix" gets a hint to put a prefix such as new_ before
                // the schema name. Any other failure keeps its original message.
                if (ex.Message.Contains("prefix"))
                {
                    throw new InvalidPluginExecutionException("Unable to create the field. Please try again after adding a prefix like \"new_\" before the schema name");
                }
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        private void DeleteColumn(IOrganizationService orgService, string entity, string schemaName)
        {
            // DeleteAttributeRequest takes the logical name, so the schema name is lowercased
            // here.
            var request = new DeleteAttributeRequest()
            {
                EntityLogicalName = entity,
                LogicalName = schemaName.ToLowerInvariant()
            };

            orgService.Execute(request);
        }

        private bool IsDuplicate(IOrganizationService orgService, cow_PhoneticMatchField phoneticField)
        {
            // A missing key type counts as 0 here too, matching the column length lookup.
            int algorithm = phoneticField.cow_KeyType ?? 0;

            using (var ctx = new Data.DataContext(orgService))
            {
                // Filters server-side on entity and source field and fetches only the id and key
                // type of each row.
                var query = from pf in ctx.cow_PhoneticMatchFieldSet
                            where pf.cow_EntitySchemaName == phoneticField.cow_EntitySchemaName && pf.cow_FieldSchemaName == phoneticField.cow_FieldSchemaName
                            select new { pf.cow_PhoneticMatchFieldId, pf.cow_KeyType };

                // Any two phonetic algorithms conflict with each other; otherwise only a row with an
                // exactly matching algorithm is reported as an existing key.
                foreach (var row in query.ToList())
                {
                    int other = row.cow_KeyType ?? 0;
                    // For example, existing phonetic type A and new phonetic type B conflict.
                    // Existing non-phonetic X and new X also conflict. Existing X and new
                    // non-phonetic Y, or a phonetic type paired with a non-phonetic one, do not
                    // conflict.
                    if ((MatchKeyEncoder.IsPhonetic(other) && MatchKeyEncoder.IsPhonetic(algorithm)) || other == algorithm)
                    {
                        return true;
                    }
                }

                // Also reached when no key exists yet for this entity and field.
                return false;
            }
        }
    }
}
