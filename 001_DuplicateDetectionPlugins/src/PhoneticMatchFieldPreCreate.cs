/*
 * Fills in derived values on a new phonetic match field before it is saved. It rejects a record
 * without entity, source field or key column name. It then records whether the entity already
 * holds data in the source field, and the entity's primary id attribute. Last, it normalises the
 * key column name. Both lookups use the system service and run only after the three null checks
 * pass.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace DuplicateDetection.Plugins
{
    public class PhoneticMatchFieldPreCreate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            var phoneticField = target.ToEntity<cow_PhoneticMatchField>();

            // These are null checks only; an empty or whitespace string passes them.
            if (phoneticField.cow_EntitySchemaName == null)
            {
                throw new InvalidPluginExecutionException("Missing entity.");
            }

            if (phoneticField.cow_FieldSchemaName == null)
            {
                throw new InvalidPluginExecutionException("Missing field.");
            }

            if (phoneticField.cow_PhoneticFieldSchemaName == null)
            {
                throw new InvalidPluginExecutionException("Missing match key column schema name.");
            }

            // True flags that existing rows need their keys filled. It is false when no row of the
            // entity has a value in the source field.
            phoneticField.cow_ExistingDataUpdateRequired = TargetEntityHasAnyRecords(pluginContext.OrganizationServiceAsSystem, phoneticField.cow_EntitySchemaName, phoneticField.cow_FieldSchemaName);
            phoneticField.cow_PrimaryIdAttribute = GetPrimaryIdAttribute(pluginContext.OrganizationServiceAsSystem, phoneticField.cow_EntitySchemaName);

            // Store the key column schema name trimmed and in lowercase.
            phoneticField.cow_PhoneticFieldSchemaName = phoneticField.cow_PhoneticFieldSchemaName?.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Paging with Count 1 and PageNumber 1 fetches at most one row, since only existence
        /// matters.
        /// </summary>
        private bool TargetEntityHasAnyRecords(IOrganizationService organizationServiceAsSystem, string entity, string field)
        {
            var query = new QueryExpression(entity);
            // Rows whose source field is null are excluded. An entity with many records but an
            // empty source field everywhere therefore gives false.
            query.Criteria.AddCondition(field, ConditionOperator.NotNull);
            query.ColumnSet = new ColumnSet(field);
            query.PageInfo = new PagingInfo()
            {
                Count = 1,
                PageNumber = 1,
            };
            return organizationServiceAsSystem.RetrieveMultiple(query).Entities.Count > 0;
        }

        /// <summary>
        /// Requests entity-level metadata only, with no attribute list, which is enough to read
        /// PrimaryIdAttribute. An unknown entity name makes the request throw.
        /// </summary>
        private string GetPrimaryIdAttribute(IOrganizationService organizationServiceAsSystem, string entity)
        {
            RetrieveEntityRequest request = new RetrieveEntityRequest()
            {
                LogicalName = entity,
                EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity
            };

            return ((RetrieveEntityResponse)organizationServiceAsSystem.Execute(request)).EntityMetadata.PrimaryIdAttribute;
        }
    }
}
