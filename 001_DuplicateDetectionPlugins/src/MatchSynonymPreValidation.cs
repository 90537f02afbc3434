/*
 * Validates a match synonym row before it is saved. On Update it takes the stored values from the
 * PreImage, or reads the row when no image is registered, and passes them with the save to
 * SynonymRules.Normalise. Each column comes from the save when present, else from the stored row.
 * Inactive saves are skipped, and an error message from SynonymRules.Validate rejects the save.
 */
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Refuses active match synonym rows that SynonymRules finds invalid, checked
    /// against the other active rows of the same kind.
    /// </summary>
    public class MatchSynonymPreValidation : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            var service = pluginContext.OrganizationServiceAsSystem;

            Entity stored = null;
            // MessageName is compared case-sensitively with "Update"; a Create, or a save with an
            // empty id, has no stored row, so only the saved columns are used.
            if (target.Id != Guid.Empty && pluginContext.ExecutionContext.MessageName == "Update")
            {
                stored = pluginContext.ExecutionContext.PreEntityImages.Contains("PreImage")
                    ? pluginContext.ExecutionContext.PreEntityImages["PreImage"]
                    : Retrieve(service, target.Id);
            }

            SynonymRules.Normalise(target, stored);

            var kind = target.Contains("cow_kind") ? target.GetAttributeValue<OptionSetValue>("cow_kind") : stored?.GetAttributeValue<OptionSetValue>("cow_kind");
            // Kind, from, to and region take the target value whenever present, even null.
            var from = target.Contains("cow_from") ? target.GetAttributeValue<string>("cow_from") : stored?.GetAttributeValue<string>("cow_from");
            var to = target.Contains("cow_to") ? target.GetAttributeValue<string>("cow_to") : stored?.GetAttributeValue<string>("cow_to");
            var region = target.Contains("cow_region") ? target.GetAttributeValue<string>("cow_region") : stored?.GetAttributeValue<string>("cow_region");
            // Only the statecode carried by the save is checked: a non-zero state skips
            // validation, while a save without statecode is validated even if the stored row is
            // inactive.
            var state = target.GetAttributeValue<OptionSetValue>("statecode");
            if (state != null && state.Value != 0)
            {
                return;
            }

            // With no kind, no other rows are fetched and null is passed as the list.
            var others = kind == null ? null : Others(service, kind.Value, target.Id);
            var error = SynonymRules.Validate(kind?.Value, from, to, region, others);
            if (error != null)
            {
                throw new InvalidPluginExecutionException(error);
            }
        }

        private static Entity Retrieve(IOrganizationService service, Guid id)
        {
            try
            {
                return service.Retrieve("cow_matchsynonym", id,
                    new ColumnSet("cow_from", "cow_to", "cow_kind", "cow_region"));
            }
            catch (Exception)
            {
                // A row that cannot be read is validated from the target alone.
                return null;
            }
        }

        private static List<Entity> Others(IOrganizationService service, int kind, Guid self)
        {
            var query = new QueryExpression("cow_matchsynonym")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_name", "cow_from", "cow_to", "cow_region")
            };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.Criteria.AddCondition("cow_kind", ConditionOperator.Equal, kind);
            // On Create the id is empty, so no row is excluded; on Update the row itself is left
            // out so it is not compared with its own stored copy.
            if (self != Guid.Empty)
            {
                query.Criteria.AddCondition("cow_matchsynonymid", ConditionOperator.NotEqual, self);
            }

            return service.RetrieveMultiple(query).Entities.ToList();
        }
    }
}
