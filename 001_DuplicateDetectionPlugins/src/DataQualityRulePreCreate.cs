/*
 * Fills in and checks a data quality rule before it is created. It checks the required fields
 * first, then runs the shared validator, then reads table metadata for the primary id column and
 * the ownership type. Ownership decides whether business unit or team limits are allowed. The
 * primary id column is stored on the rule and reused to ask whether the table already holds rows,
 * which sets the existing-data update flag.
 */
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace DuplicateDetection.Plugins
{
    public class DataQualityRulePreCreate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            cow_DataQualityRule rule = target.ToEntity<cow_DataQualityRule>();
            
            if (rule.cow_EntitySchemaName == null)
            {
                throw new InvalidPluginExecutionException("Missing entity.");
            }
            if (rule.cow_RuleType == null)
            {
                throw new InvalidPluginExecutionException("Missing rule.");
            }
            if (rule.cow_Severity == null)
            {
                throw new InvalidPluginExecutionException("Missing severity.");
            }

            // The three null checks come first so each missing field gets its own message.
            DataQualityRuleValidator.Validate(pluginContext.OrganizationServiceAsSystem, rule);

            var result = GetPrimaryIdAttributeAndOrgOwned(pluginContext.OrganizationServiceAsSystem, rule.cow_EntitySchemaName);
            // Either limit set on an organization-owned table rejects the create; on any other
            // ownership type both limits pass.
            if (rule.cow_OnlyForBusinessUnitId != null || rule.cow_OnlyForTeamId != null)
            {
                if (result.Item2) // Org owned
                {
                    throw new InvalidPluginExecutionException("\"Only for Business Unit\" and \"Only for Team\" cannot be used on Organization owned entities");
                }
            }
            rule.cow_PrimaryIdAttribute = result.Item1;

            // Flow rules never need the update, and the && skips the record query for them; for
            // other types the flag is true only if at least one row exists.
            rule.cow_ExistingDataUpdateRequired = rule.cow_RuleType.Value != (int)DuplicateDetection.Data.Models.Configuration.DataQualityRuleConfig.RuleTypes.Flow
                && TargetEntityHasAnyRecords(pluginContext.OrganizationServiceAsSystem, rule.cow_EntitySchemaName, rule.cow_PrimaryIdAttribute);
        }

        private bool TargetEntityHasAnyRecords(IOrganizationService organizationServiceAsSystem, string entity, string field)
        {
            var query = new QueryExpression(entity);

            query.Criteria.AddCondition(field, ConditionOperator.NotNull);

            query.ColumnSet = new ColumnSet(field);
            // A page of one row is enough to tell whether any row exists, and the NotNull test on
            // the primary id matches every stored row.
            query.PageInfo = new PagingInfo { Count = 1, PageNumber = 1 };

            var result = organizationServiceAsSystem.RetrieveMultiple(query);

            return result.Entities.Count > 0;
        }

        private Tuple<string, bool> GetPrimaryIdAttributeAndOrgOwned(IOrganizationService organizationServiceAsSystem, string entity)
        {
            var request = new RetrieveEntityRequest
            {
                LogicalName = entity,
                EntityFilters = EntityFilters.Entity
            };
            var response = (RetrieveEntityResponse)organizationServiceAsSystem.Execute(request);
            // A missing ownership type becomes the enum default, which is not OrganizationOwned,
            // so the table counts as not organization owned.
            var org = response.EntityMetadata.OwnershipType.GetValueOrDefault() == OwnershipTypes.OrganizationOwned;


            return new Tuple<string, bool>(response.EntityMetadata.PrimaryIdAttribute, org);
        }
    }
}
