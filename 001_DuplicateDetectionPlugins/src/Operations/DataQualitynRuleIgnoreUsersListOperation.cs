using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Keeps the data quality steps in step with the users a data quality rule ignores. Those users are the rule's
    /// cow_cow_dataqualityrule_ignore_systemuser links, which the registration copies into each step's configuration, so a
    /// link made or removed between a user and a rule rebuilds the registration.
    /// </summary>
    public class DataQualitynRuleIgnoreUsersListOperation
    {
        public enum ListAction
        {
            Add = 0,
            Remove = 1
        }

        public void Process(PluginContext pluginContext, ListAction listAction)
        {
            // Returns quietly when the event carries no many-to-many pair.
            ManyToManyEntities manyToManyEntities = BasePlugin.GetManyToManyEntities(pluginContext);
            if (manyToManyEntities == null || manyToManyEntities.Entity1Ref == null || manyToManyEntities.Entity2Ref == null)
            {
                return;
            }

            // Links between any other pair of entity types are ignored.
            bool userAndRule = manyToManyEntities.Entity1Ref.LogicalName == "systemuser" && manyToManyEntities.Entity2Ref.LogicalName == cow_DataQualityRule.EntityLogicalName
                || manyToManyEntities.Entity2Ref.LogicalName == "systemuser" && manyToManyEntities.Entity1Ref.LogicalName == cow_DataQualityRule.EntityLogicalName;
            if (!userAndRule)
            {
                return;
            }

            // After the link is made (Add) or removed (Remove) the intersect rows already say who is ignored, so both actions
            // rebuild the registration from them.
            new DataQualityRulePluginRegistrationUpdater(pluginContext.OrganizationServiceAsSystem).UpdateRegistration();
        }
    }
}
