using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Runs before a rule is deleted. Unless another rule on the same table still uses the rule's
    /// result column, it removes the step images that watch that column, then the column itself.
    /// Any failure cancels the delete.
    /// </summary>
    public class DataQualityRulePreValidationDelete : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, EntityReference target)
        {
            try
            {
                cow_DataQualityRule preImage = pluginContext.ExecutionContext.PreEntityImages["PreImage"].ToEntity<cow_DataQualityRule>();
                // A column another rule still uses keeps the images that watch it, so that rule
                // still blocks saves.
                if (IsResultFieldUsedByAnotherRule(pluginContext.OrganizationServiceAsSystem, preImage))
                {
                    return;
                }
                DeletePreImageUsingField(pluginContext.OrganizationServiceAsSystem, preImage.cow_RuleResultFieldSchemaName);
                DeleteField(pluginContext.OrganizationServiceAsSystem, preImage.cow_EntitySchemaName, preImage.cow_RuleResultFieldSchemaName);
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        /// <summary>
        /// Answers true, so the column is kept, when the result column name is empty or the lookup
        /// fails.
        /// </summary>
        private bool IsResultFieldUsedByAnotherRule(IOrganizationService orgService, cow_DataQualityRule rule)
        {
            if (string.IsNullOrWhiteSpace(rule.cow_RuleResultFieldSchemaName))
            {
                return true;
            }
            try
            {
                var query = new QueryExpression("cow_dataqualityrule")
                {
                    ColumnSet = new ColumnSet("cow_dataqualityruleid"),
                    NoLock = true,
                    TopCount = 1
                };
                query.Criteria.AddCondition("cow_ruleresultfieldschemaname", ConditionOperator.Equal, rule.cow_RuleResultFieldSchemaName);
                query.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, rule.cow_EntitySchemaName);
                // The rule being deleted still exists at this stage, so it is excluded from the
                // search.
                query.Criteria.AddCondition("cow_dataqualityruleid", ConditionOperator.NotEqual, rule.Id);
                return orgService.RetrieveMultiple(query).Entities.Count > 0;
            }
            catch (Exception)
            {
                // When in doubt, keep the field
                return true;
            }
        }

        private void DeletePreImageUsingField(IOrganizationService orgService, string field)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                return;
            }
            // This is a substring match on the image's column list, so a longer column name
            // containing this one also matches. The step-name check below limits which matches are
            // deleted.
            var query = new QueryExpression("sdkmessageprocessingstepimage")
            {
                ColumnSet = new ColumnSet("sdkmessageprocessingstepimageid", "sdkmessageprocessingstepid"),
                Criteria = new FilterExpression
                {
                    Conditions =
                        {
                            new ConditionExpression("attributes",ConditionOperator.Like, $"%{field}%")
                        }
                }
            };
            var results = orgService.RetrieveMultiple(query);

            foreach (var result in results.Entities)
            {
                var tgtStep = result.GetAttributeValue<EntityReference>("sdkmessageprocessingstepid");
                // Images with no step reference are deleted. The others are deleted only when
                // their step belongs to the save blocker's pre-update registration.
                if (tgtStep == null
                    || orgService.Retrieve("sdkmessageprocessingstep",
                        tgtStep.Id,
                        new ColumnSet("name"))
                        .GetAttributeValue<string>("name").StartsWith("DuplicateDetection.Plugins.DataQualityRuleSaveBlocker: Pre-Update of"))
                {
                    orgService.Delete("sdkmessageprocessingstepimage", result.Id);
                }
            }
        }

        /// <summary>
        /// Deletes the field and first checks it's there.
        /// </summary>
        /// <param name="orgService"></param>
        /// <param name="entity">Table schema name</param>
        /// <param name="field">Column schema name</param>
        private void DeleteField(IOrganizationService orgService, string entity, string field)
        {
            // If either name is empty, nothing is deleted.
            if (string.IsNullOrWhiteSpace(entity) || string.IsNullOrWhiteSpace(field))
            {
                return;
            }
            var request = new DeleteAttributeRequest
            {
                EntityLogicalName = entity,
                LogicalName = field
            };
            try
            {
                var retreiveRequest = new RetrieveAttributeRequest
                {
                    EntityLogicalName = entity,
                    LogicalName = field,
                    RetrieveAsIfPublished = true
                };
                // For some reason, attempting to delete a nonexistent attribute does not throw an exception
                // so retrieve existing attribute first - this will throw an exception if not found
                var response = orgService.Execute(retreiveRequest) as RetrieveAttributeResponse;
            }
            catch (Exception)
            {
                // A missing column, or a failed lookup, ends here quietly without deleting
                // anything.
                return;
            }
            orgService.Execute(request);
        }
    }
}
