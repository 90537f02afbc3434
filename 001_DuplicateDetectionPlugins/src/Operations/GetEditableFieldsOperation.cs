/*
 * Returns the columns of a table that a user may pick for duplicate matching. The operation's
 * request is the table's logical name; its attribute metadata is read with the system service and
 * reduced to updatable, labelled columns by GetEditableFieldsList. Plugin-owned columns are then
 * removed, and the rest is serialized as JSON into the operation's response together with the
 * table's primary id column. A blank request, or a metadata response without attributes, leaves
 * the response unset.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.DataQualityRule;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.DataQualityRules;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class GetEditableFieldsOperation : BaseOperation
    {
        public void GetEditableFields(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            string logical = operation.cow_Request;

            if (!string.IsNullOrWhiteSpace(logical))
            {
                // Lowercasing lets the address-id check in GetEditableFieldsList, which compares
                // exact lowercase names, match however the name was sent.
                logical = logical.ToLower();

                var request = new RetrieveEntityRequest()
                {
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes,
                    LogicalName = logical
                };

                // The 'as' cast yields null for an unexpected response type, which the check below
                // treats like missing metadata.
                var response = pluginContext.OrganizationServiceAsSystem.Execute(request) as RetrieveEntityResponse;

                if (response != null && response.EntityMetadata != null && response.EntityMetadata.Attributes != null)
                {
                    var fields = GetEditableFieldsList(logical, response);

                    // Match keys and tracking columns are plugin-owned maintenance fields – remove
                    // them so a user can't select them as a matching or trigger column.
                    string scoreField = ScoreFieldHelper.GetScoreFieldName();
                    var keyColumns = MatchKeyEncoder.ConfiguredKeyColumns(pluginContext.OrganizationServiceAsSystem, logical);
                    // A column is dropped when any one check claims it: a data quality rule
                    // column, the score column, a product column, a merge tracking column, or a
                    // match key column configured for this table.
                    fields = fields.Where(f => !DataQualityRuleFieldIdentifier.IsDataQualityRuleField(f.SchemaName)
                                               && !string.Equals(f.SchemaName, scoreField, StringComparison.OrdinalIgnoreCase)
                                               && !MatchKeyEncoder.IsProductColumn(f.SchemaName)
                                               && !MergeTracking.IsTrackingColumn(f.SchemaName)
                                               && !keyColumns.Contains(f.SchemaName)).ToList();

                    var result = new GetFieldsResponse()
                    {
                        Fields = fields.ToArray(),
                        PrimaryIdField = response.EntityMetadata.PrimaryIdAttribute
                    };

                    operation.cow_Response = JsonConvert.SerializeObject(result);
                }
            }
        }

        /// <summary>
        /// Keeps only columns that are valid for update and have a display label in the user's
        /// language, then sorts them by that label; entitySchemaName serves only the address-id
        /// exclusion and is compared case-sensitively.
        /// </summary>
        public List<Field> GetEditableFieldsList(string entitySchemaName, RetrieveEntityResponse response)
        {
            var attributes = new List<AttributeInfo>();

            foreach (AttributeMetadata attributeMetadata in response.EntityMetadata.Attributes)
            {
                // A null IsValidForUpdate counts as false, so such columns are left out.
                if (attributeMetadata.IsValidForUpdate.GetValueOrDefault() &&
                    attributeMetadata.DisplayName.UserLocalizedLabel != null)
                {
                    string schemaName = attributeMetadata.LogicalName;

                    // Don't want to allow editing address1_addressid / address2_addressid / address3_addressid
                    if (entitySchemaName == "account" || entitySchemaName == "contact" || entitySchemaName == "lead")
                    {
                        var schemaNameLower = schemaName.ToLower();
                        if (schemaNameLower == "address1_addressid" || schemaNameLower == "address2_addressid" || schemaNameLower == "address3_addressid")
                        {
                            continue;
                        }
                    }

                    attributes.Add(new AttributeInfo()
                    {
                        SchemaName = attributeMetadata.LogicalName,
                        Name = attributeMetadata.DisplayName.UserLocalizedLabel.Label,
                        Type = this.GetDupeDecAttributeType(attributeMetadata.AttributeType)
                    });
                }
            }

            var attributesInOrder = new List<Field>();

            // OrderBy is stable, so columns sharing a display label keep their metadata order.
            var sortedList = attributes.OrderBy(i => i.Name);

            foreach (AttributeInfo attrInfo in sortedList)
            {
                // Copies each AttributeInfo into the Field shape that is returned to the caller.
                attributesInOrder.Add(new Field()
                {
                    SchemaName = attrInfo.SchemaName,
                    Name = attrInfo.Name,
                    Type = attrInfo.Type
                });
            }

            return attributesInOrder;
        }
    }
}
