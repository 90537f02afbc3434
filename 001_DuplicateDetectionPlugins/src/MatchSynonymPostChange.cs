using DuplicateDetection.Plugins.Helpers.MatchKeys;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Marks the active phonetic match fields whose key types read the changed
    /// match synonym kind for a full refill of their stored data.
    /// </summary>
    public class MatchSynonymPostChange : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            // A save that does not carry the kind falls back to the pre-image.
            var previousKind = pluginContext.ExecutionContext.PreEntityImages.Contains("PreImage")
                ? pluginContext.ExecutionContext.PreEntityImages["PreImage"].GetAttributeValue<OptionSetValue>("cow_kind")
                : null;
            var kind = target.GetAttributeValue<OptionSetValue>("cow_kind") ?? previousKind;

            MarkStale(pluginContext.OrganizationServiceAsSystem, kind?.Value);

            // When the kind moves, fields reading the previous kind are flagged as well.
            if (previousKind != null && kind != null && previousKind.Value != kind.Value)
            {
                MarkStale(pluginContext.OrganizationServiceAsSystem, previousKind.Value);
            }
        }

        /// <summary>
        /// Delete overload. The kind can come only from the pre-image; without one it stays null.
        /// </summary>
        public override void Execute(PluginContext pluginContext, EntityReference target)
        {
            var kind = pluginContext.ExecutionContext.PreEntityImages.Contains("PreImage")
                ? pluginContext.ExecutionContext.PreEntityImages["PreImage"].GetAttributeValue<OptionSetValue>("cow_kind")
                : null;

            MarkStale(pluginContext.OrganizationServiceAsSystem, kind?.Value);
        }

        /// <summary>
        /// Flags every active phonetic match field whose key type is affected by
        /// <paramref name="kind"/> for a refill. <paramref name="kind"/> is null when
        /// the change cannot be pinned to one kind. Returns the number of fields flagged.
        /// </summary>
        public static int MarkStale(IOrganizationService service, int? kind)
        {
            var keyTypes = SynonymRules.KeyTypesAffected(kind);

            var query = new QueryExpression("cow_phoneticmatchfield")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_keytype",
                    "cow_existingdataupdaterequired",
                    "cow_refillall")
            };
            // Only active fields (statecode 0) are flagged.
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.Criteria.AddCondition("cow_keytype", ConditionOperator.In,
                keyTypes.Cast<object>().ToArray());

            var count = 0;
            foreach (var field in service.RetrieveMultiple(query).Entities)
            {
                // One already flagged for the refill is left alone.
                if (field.GetAttributeValue<bool?>("cow_existingdataupdaterequired") == true
                    && field.GetAttributeValue<bool?>("cow_refillall") == true)
                {
                    continue;
                }

                // Only the two flag columns are written, so the field's other columns are left as
                // they are.
                var update = new Entity("cow_phoneticmatchfield", field.Id);
                update["cow_existingdataupdaterequired"] = true;
                update["cow_refillall"] = true;
                service.Update(update);
                // The count covers only fields updated here, not those already flagged.
                count++;
            }

            return count;
        }
    }
}
