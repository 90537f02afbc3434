using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Deletes the key column and its alternate for a phonetic match field. The delete is refused
    /// while an active duplicate rule still matches through either column.
    /// </summary>
    public class PhoneticMatchFieldPreValidationDelete : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, EntityReference target)
        {
            // The delete target is only a reference, so the column names come from the pre-image.
            // A step registered without an image named "PreImage" fails here with a missing-key
            // error.
            var image = pluginContext.ExecutionContext.PreEntityImages["PreImage"];
            var phoneticField = image.ToEntity<cow_PhoneticMatchField>();

            // A match key cannot be deleted while an active duplicate rule still matches through it.
            var referencingRules = RulesMatchingOn(pluginContext.OrganizationServiceAsSystem,
                phoneticField.cow_PhoneticFieldSchemaName,
                phoneticField.cow_AlternateFieldSchemaName);

            if (referencingRules.Length > 0)
            {
                // Picks singular or plural wording. For example, two rules named A and B give "2
                // active duplicate rules match through it: "A", "B"".
                var one = referencingRules.Length == 1;
                throw new InvalidPluginExecutionException(
                    "This match key cannot be deleted while " +
                    (one ? "an active duplicate rule matches" : referencingRules.Length + " active duplicate rules match") +
                    " through it: \"" + string.Join("\", \"", referencingRules) + "\". Remove the field from " +
                    (one ? "that rule or deactivate it" : "those rules or deactivate them") + ", then delete the key.");
            }

            try
            {
                // The key column goes first. If it fails, the alternate is never attempted and the
                // failure is handled by the catches below.
                DeleteField(pluginContext.OrganizationServiceAsSystem, phoneticField.cow_EntitySchemaName, phoneticField.cow_PhoneticFieldSchemaName);

                if (!string.IsNullOrWhiteSpace(phoneticField.cow_AlternateFieldSchemaName))
                {
                    // A failed delete of the alternate column does not fail the delete of the key itself.
                    try
                    {
                        DeleteField(pluginContext.OrganizationServiceAsSystem, phoneticField.cow_EntitySchemaName, phoneticField.cow_AlternateFieldSchemaName);
                    }
                    catch (Exception e)
                    {
                        pluginContext.TracingService?.Trace("Alternate phonetic column could not be removed: " + e.Message);
                    }
                }
            }
            catch (InvalidPluginExecutionException)
            {
                // Rethrown unchanged; never rewrapped into the generic message.
                throw;
            }
            catch (Exception ex)
            {
                // A column still used elsewhere in the organisation - a view, a form, a chart or a
                // process - cannot be deleted, so say what it means and what to do next.
                var message = ex.Message ?? "";
                // This matches the platform's error text, ignoring case. If that wording differs,
                // the error falls through to the plain rethrow below.
                if (message.IndexOf("cannot be deleted because it is referenced", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    throw new InvalidPluginExecutionException(
                        "The key column '" + phoneticField.cow_PhoneticFieldSchemaName + "' is still used by something else in this organisation - a view, a form, a chart or a process. " +
                        "Remove it from those first, then delete the key. Technical detail: " + message);
                }

                // Only the message is kept; the original exception type and stack are not carried
                // on.
                throw new InvalidPluginExecutionException(message);
            }
        }

        /// <summary>
        /// The names of the active duplicate rules with an active field row whose source or target field
        /// is one of the given columns.
        /// </summary>
        private static string[] RulesMatchingOn(IOrganizationService orgService, string keyColumn, string alternateColumn)
        {
            // Blank names are dropped. A key with no alternate is checked on its own column only;
            // if both names are blank, no rule is reported.
            var columns = new[] { keyColumn, alternateColumn }
                .Where(c => !string.IsNullOrWhiteSpace(c)).ToArray();

            if (columns.Length == 0)
                return Array.Empty<string>();

            try
            {
                var query = new QueryExpression("cow_duplicatedetectionfield")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_duplicatedetectionruleid")
                };

                // statecode 0 is the active state, both here for the field row and on the linked
                // rule.
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

                // A single OR group covers source and target for every column. Two columns give
                // four conditions.
                var either = query.Criteria.AddFilter(LogicalOperator.Or);
                foreach (var column in columns)
                {
                    either.AddCondition("cow_sourcefield", ConditionOperator.Equal, column);
                    either.AddCondition("cow_targetfield", ConditionOperator.Equal, column);
                }

                var link = query.AddLink("cow_duplicatedetectionrule",
                    "cow_duplicatedetectionruleid",
                    "cow_duplicatedetectionruleid");

                link.EntityAlias = "r";
                link.Columns = new ColumnSet("cow_name");
                link.LinkCriteria.AddCondition("statecode", ConditionOperator.Equal, 0);

                // A rule with several matching field rows comes back more than once. Distinct
                // collapses these, and OrderBy fixes the order in the message. Rows without the
                // aliased name are skipped.
                return orgService.RetrieveMultiple(query).Entities
                    .Select(e => e.Contains("r.cow_name")
                        ? ((AliasedValue)e["r.cow_name"]).Value as string
                        : null)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .OrderBy(n => n)
                    .ToArray();
            }
            catch (Exception)
            {
                // The reference check is a guard; if it cannot run, the column delete proceeds.
                return Array.Empty<string>();
            }
        }

        private void DeleteField(IOrganizationService orgService, string entity, string field)
        {
            var request = new DeleteAttributeRequest
            {
                EntityLogicalName = entity,
                LogicalName = field
            };

            orgService.Execute(request);
        }
    }
}
