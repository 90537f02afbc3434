/*
 * Builds the data for a manual-merge table from a JSON request stored on a duplicate detection
 * operation record. The entity's attribute metadata is retrieved once and reused to find editable
 * fields, the primary id and the primary name columns. The editable fields are narrowed by the
 * rule's configured field list and stripped of internal columns. Active records with the requested
 * ids are then loaded, the chosen record is moved first, and each record becomes a row of labelled
 * formatted values. Columns that are blank in every row are dropped. The rows, relationships,
 * inactive statuses and rule flags are serialized into the operation's response.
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
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class GetMergeTableData
    {
        public void GetTableData(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Data.Models.Requests.GetMergeTableDataRequest retriveMergeRecordsRequest =
                JsonConvert.DeserializeObject<Data.Models.Requests.GetMergeTableDataRequest>(operation.cow_Request);

            // A blank entity name or an empty id list ends the method before any response is
            // written, so cow_Response keeps whatever value it already had.
            if (string.IsNullOrWhiteSpace(retriveMergeRecordsRequest.EntitySchemaName) || retriveMergeRecordsRequest.Ids == null || retriveMergeRecordsRequest.Ids.Length == 0)
            {
                return;
            }

            RetrieveEntityRequest retrieveEntityRequest = new RetrieveEntityRequest()
            {
                EntityFilters = EntityFilters.Attributes,
                LogicalName = retriveMergeRecordsRequest.EntitySchemaName
            };

            RetrieveEntityResponse retrieveEntityResponse = (RetrieveEntityResponse)pluginContext.OrganizationService.Execute(retrieveEntityRequest);

            // Sorting by display name sets the default column order. A non-empty rule filter
            // replaces that order with the order of the configured names.
            var editFields = new GetEditableFieldsOperation().GetEditableFieldsList(retriveMergeRecordsRequest.EntitySchemaName, retrieveEntityResponse).OrderBy(f => f.Name).ToArray();
            var mergeRuleConfig = GetRuleConfiguration(pluginContext.OrganizationService, retriveMergeRecordsRequest.RuleId);

            // Apply rule-configured filter view whitelist:
            // if the rule specifies a filtered view, only show fields that are in that view
            var filteredFields = mergeRuleConfig.Filters ?? Array.Empty<string>();
            // An empty list keeps every editable field. This happens when there is no rule, no
            // configured names, or a failed rule lookup. Otherwise unknown names are skipped, and
            // a name listed twice yields its field only once.
            if (filteredFields.Length > 0)
            {
                var filteredEditFields = new List<Field>();
                foreach (var filteredField in filteredFields)
                {
                    // Matching is exact and case-sensitive on the schema name.
                    var matchingField = editFields.Where(f => f.SchemaName == filteredField).FirstOrDefault();
                    if (matchingField != null && !filteredEditFields.Contains(matchingField))
                    {
                        filteredEditFields.Add(matchingField);
                    }
                }
                editFields = filteredEditFields.ToArray();
            }

            var entityData = GetEntityData(pluginContext.OrganizationService, retriveMergeRecordsRequest, retrieveEntityResponse);

            // Without a FirstRecordId the rows stay in created-on order from the query.
            if (retriveMergeRecordsRequest.FirstRecordId != null)
            {
                entityData = PutRequestedRecordOnTop(entityData, retriveMergeRecordsRequest.FirstRecordId.Value);
            }

            // Hide data quality rule, score, product, tracking and match key columns from the edit table.
            string scoreFieldSchemaName = ScoreFieldHelper.GetScoreFieldName();
            // The match key columns are read with the system service, so this lookup does not
            // depend on the calling user's privileges.
            var configuredMatchKey = MatchKeyEncoder.ConfiguredKeyColumns(
                pluginContext.OrganizationServiceAsSystem,
                retriveMergeRecordsRequest.EntitySchemaName);

            // Only the score column comparison is written here as case-insensitive. The other
            // exclusions are decided by their helper methods.
            editFields = editFields
                .Where(f => !DataQualityRuleFieldIdentifier.IsDataQualityRuleField(f.SchemaName)
                         && !string.Equals(f.SchemaName, scoreFieldSchemaName, System.StringComparison.OrdinalIgnoreCase)
                         && !MatchKeyEncoder.IsProductColumn(f.SchemaName)
                         && !MergeTracking.IsTrackingColumn(f.SchemaName)
                         && !configuredMatchKey.Contains(f.SchemaName))
                .ToArray();

            // The filter list has already been applied, so the serialized RuleConfig carries only
            // the skip and logging flags.
            mergeRuleConfig.Filters = null;

            // Records, relations and part of the inactive-status lookup use the system service.
            // The entity metadata and record data above were read with the caller's service.
            GetMergeTableDataResponse response = new GetMergeTableDataResponse()
            {
                Records = this.FillRecords(entityData, editFields, retrieveEntityResponse, pluginContext.OrganizationServiceAsSystem, retriveMergeRecordsRequest.Lcid, scoreFieldSchemaName),
                Relations = new GetRelationshipsOperation().GetRelations(pluginContext.OrganizationServiceAsSystem, retriveMergeRecordsRequest.EntitySchemaName),
                InactiveStatuses = new GetInactiveStatusesOperation().GetInactiveStatusesFormatted(pluginContext.OrganizationService, pluginContext.OrganizationServiceAsSystem, retriveMergeRecordsRequest.EntitySchemaName),
                RuleConfig = mergeRuleConfig
            };

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Retrieves the rule configuration including the filtered view for field restriction.
        /// </summary>
        /// <param name="orgService">Organization service</param>
        /// <param name="duplicateDetectionRuleId">The duplicate detection rule ID</param>
        /// <returns>Merge rule configuration with filtered view, skip options, and logging settings</returns>
        private GetMergeTableDataResponse.MergeRuleConfig GetRuleConfiguration(IOrganizationService orgService, Guid duplicateDetectionRuleId)
        {
            using (var context = new DataContext(orgService))
            {
                // A missing rule makes rule null, so every setting falls back to an empty filter
                // list and false flags.
                try
                {
                    var rule = context.cow_duplicatedetectionruleSet
                        .Where(r => r.cow_duplicatedetectionruleId == duplicateDetectionRuleId)
                        .Select(r => new
                        {
                            r.cow_ManualMergeFilterViewFields,
                            r.cow_ManualMergeSkipSyncPlugins,
                            r.cow_ManualMergeSkipAsyncPlugins,
                            r.cow_ManualMergeSkipPowerAutomate,
                            r.cow_ManualMergeExtraLogging
                        })
                        .FirstOrDefault();

                    return new GetMergeTableDataResponse.MergeRuleConfig
                    {
                        Filters = rule?.cow_ManualMergeFilterViewFields?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>(),
                        SkipSyncPlugins = rule?.cow_ManualMergeSkipSyncPlugins ?? false,
                        SkipAsyncPlugins = rule?.cow_ManualMergeSkipAsyncPlugins ?? false,
                        SkipPowerAutomate = rule?.cow_ManualMergeSkipPowerAutomate ?? false,
                        ExtraLogging = rule?.cow_ManualMergeExtraLogging ?? false
                    };
                }
                catch
                {
                    return new GetMergeTableDataResponse.MergeRuleConfig();
                }
            }
        }

        private Entity[] GetEntityData(IOrganizationService orgService, Data.Models.Requests.GetMergeTableDataRequest request, RetrieveEntityResponse retrieveEntityResponse)
        {
            string primaryKeyFieldSchemaName = GetPrimaryKeyFieldSchemaName(retrieveEntityResponse);

            QueryExpression entityDataQuery = new QueryExpression(request.EntitySchemaName);
            // All columns are requested, so every editable field and the score column can be read
            // from the same entities.
            entityDataQuery.ColumnSet = new ColumnSet(true);
            // Ascending created-on order puts the oldest record first unless
            // PutRequestedRecordOnTop moves another one.
            entityDataQuery.AddOrder("createdon", OrderType.Ascending);
            // Only active records (statecode 0) are returned. Requested ids of inactive records
            // are silently absent from the table.
            entityDataQuery.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            // The In condition on the primary id column limits results to the requested ids.
            entityDataQuery.Criteria.Conditions.Add(new ConditionExpression(primaryKeyFieldSchemaName, ConditionOperator.In, request.Ids));

            return orgService.RetrieveMultiple(entityDataQuery).Entities.ToArray();
        }

        private GetMergeTableDataResponse.MergeRecord[] FillRecords(Entity[] entityData, Field[] editableFields, RetrieveEntityResponse retrieveEntityResponse, IOrganizationService orgService, int lcid, string scoreField)
        {
            DataContext context = new DataContext(orgService);

            // Labels are looked up for the requested locale in the MANUAL_MERGE area. When no
            // label row exists, the English defaults are used.
            string nameLabel = context.cow_labelSet.Where(l => l.cow_Area == "MANUAL_MERGE" && l.cow_Identifier == "NAME" && l.cow_LocaleID == lcid).Select(l => l.cow_Label).FirstOrDefault() ?? "Name";
            string createdOnLabel = context.cow_labelSet.Where(l => l.cow_Area == "MANUAL_MERGE" && l.cow_Identifier == "CREATED_ON" && l.cow_LocaleID == lcid).Select(l => l.cow_Label).FirstOrDefault() ?? "Created on";

            var recordsList = new List<GetMergeTableDataResponse.MergeRecord>();
            string primaryNameFieldSchemaName = GetPrimaryNameFieldSchemaName(retrieveEntityResponse);
            // FormatLabels uses Dictionary.Add, so two editable fields with the same schema name
            // would throw.
            Dictionary<string, string> labels = FormatLabels(editableFields);

            foreach (Entity item in entityData)
            {
                List<GetMergeTableDataResponse.MergeField> fields = new List<GetMergeTableDataResponse.MergeField>();

                // Name and created-on are always the first two fields of every row.
                // RemoveEmptyValues relies on this and never removes them.
                fields.Add(new GetMergeTableDataResponse.MergeField()
                {
                    DisplayName = nameLabel,
                    SchemaName = primaryNameFieldSchemaName,
                    FormattedValue = GetValuePrefferingFormatted(item, primaryNameFieldSchemaName)
                });

                fields.Add(new GetMergeTableDataResponse.MergeField()
                {
                    DisplayName = createdOnLabel,
                    SchemaName = "createdon",
                    FormattedValue = GetValuePrefferingFormatted(item, "createdon")
                });

                // The primary name and createdon are excluded here, so they do not appear twice if
                // they are also editable.
                foreach (var field in editableFields.Where(f => f.SchemaName != primaryNameFieldSchemaName && f.SchemaName != "createdon"))
                {
                    fields.Add(new GetMergeTableDataResponse.MergeField()
                    {
                        DisplayName = labels[field.SchemaName],
                        SchemaName = field.SchemaName,
                        FormattedValue = GetValuePrefferingFormatted(item, field.SchemaName)
                    });
                }

                recordsList.Add(new GetMergeTableDataResponse.MergeRecord()
                {
                    Id = item.Id,
                    Fields = fields.ToArray(),
                    QualityScore = item.Contains(scoreField) ? item.GetAttributeValue<int?>(scoreField) : null
                });
            }

            // Empty-column removal runs after all rows are built, because a column is dropped only
            // if it is blank in every row.
            this.RemoveEmptyValues(recordsList);

            return recordsList.ToArray();
        }

        private Dictionary<string, string> FormatLabels(Field[] editableFields)
        {
            var labels = new Dictionary<string, string>();

            foreach (var field in editableFields)
            {
                labels.Add(field.SchemaName, field.Name);
            }

            return labels;
        }

        private string GetPrimaryNameFieldSchemaName(RetrieveEntityResponse retrieveEntityResponse)
        {
            return retrieveEntityResponse.EntityMetadata.PrimaryNameAttribute;
        }

        private string GetPrimaryKeyFieldSchemaName(RetrieveEntityResponse retrieveEntityResponse)
        {
            return retrieveEntityResponse.EntityMetadata.PrimaryIdAttribute;
        }

        private string GetValuePrefferingFormatted(Entity entity, string attribute)
        {
            // A null entity or attribute name yields an empty string instead of an exception.
            if (entity == null || attribute == null) return "";

            // The formatted value is preferred when present, such as an option label or a
            // user-formatted date, over the raw attribute value.
            if (entity.FormattedValues.ContainsKey(attribute))
            {
                return entity.FormattedValues[attribute];
            }

            if (entity.Attributes.ContainsKey(attribute))
            {
                // For lookups, the referenced record's Name is shown instead of its id. The Name
                // can be null if the reference carries none.
                if (entity[attribute] is EntityReference)
                {
                    return ((EntityReference)entity[attribute]).Name;
                }

                return entity[attribute].ToString();
            }

            return "";
        }

        private void RemoveEmptyValues(List<GetMergeTableDataResponse.MergeRecord> records)
        {
            if (records == null || records.Count == 0) return;
            // Rows with only the two fixed fields have nothing that can be removed.
            if (records[0].Fields == null || records[0].Fields.Length <= 2) return;

            List<string> fieldsToRemove = new List<string>();

            // Index-based comparison works because FillRecords builds every row with the same
            // fields in the same order. Starting at 2 keeps name and created-on.
            for (int i = 2; i < records[0].Fields.Length; i++)
            {
                // For example, with three rows where field 4 is blank or whitespace in all of
                // them, its schema name is marked for removal. A value in any one row keeps the
                // column.
                if (records.All(r => string.IsNullOrWhiteSpace(r.Fields[i].FormattedValue)))
                {
                    fieldsToRemove.Add(records[0].Fields[i].SchemaName);
                }
            }

            foreach (var item in records)
            {
                // Removal is by schema name, so the same columns disappear from every row.
                item.Fields = item.Fields.Where(f => !fieldsToRemove.Contains(f.SchemaName)).ToArray();
            }
        }

        private Entity[] PutRequestedRecordOnTop(Entity[] entityData, Guid firstRecordId)
        {
            var record = entityData.Where(e => e.Id == firstRecordId).FirstOrDefault();

            // If the id is not among the loaded records, for example because that record is
            // inactive, the original order is returned.
            if (record == null) return entityData;

            // For example, [A,B,C] with firstRecordId C becomes [C,A,B]. The other records keep
            // their relative order.
            List<Entity> newEntityData = new List<Entity> { record };
            newEntityData.AddRange(entityData.Where(e => e.Id != firstRecordId));
            return newEntityData.ToArray();
        }
    }
}
