/*
 * Keeps a semicolon-terminated list of user IDs on a duplicate detection rule in step with a
 * many-to-many link between a system user and that rule. Process reads the two linked references,
 * works out which side is the user and which is the rule in either order, and then adds or removes
 * the user's ID. Both paths read the rule's current list with the system service, edit the string,
 * and write the whole value back.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class DuplicateDetectionRuleIgnoreUsersListOperation
    {
        /// <summary>
        /// Chosen by the caller to say whether the link was made or removed.
        /// </summary>
        public enum ListAction
        {
            Add = 0,
            Remove = 1
        }

        public void Process(PluginContext pluginContext, ListAction listAction)
        {
            ManyToManyEntities manyToManyEntities = BasePlugin.GetManyToManyEntities(pluginContext);
            // Nothing is done when the plugin context carries no many-to-many pair, or when either
            // side of it is missing.
            if (manyToManyEntities == null || manyToManyEntities.Entity1Ref == null || manyToManyEntities.Entity2Ref == null)
            {
                return;
            }

            // Get reference to SystemUser
            EntityReference systemUserReference = manyToManyEntities.Entity1Ref.LogicalName == "systemuser"
                            ? manyToManyEntities.Entity1Ref
                            : manyToManyEntities.Entity2Ref.LogicalName == "systemuser"
                                        ? manyToManyEntities.Entity2Ref
                                        : null;

            // Get reference to cow_duplicatedetectionrule.
            EntityReference ruleReference = manyToManyEntities.Entity1Ref.LogicalName == cow_duplicatedetectionrule.EntityLogicalName
                            ? manyToManyEntities.Entity1Ref
                            : manyToManyEntities.Entity2Ref.LogicalName == cow_duplicatedetectionrule.EntityLogicalName
                                        ? manyToManyEntities.Entity2Ref
                                        : null;

            // A link between any other pair of entity types ends here with no change.
            if (systemUserReference == null || ruleReference == null)
            {
                return;
            }

            if (listAction == ListAction.Add)
            {
                AddToIgnoreUserList(pluginContext, systemUserReference, ruleReference);
            }
            else if (listAction == ListAction.Remove)
            {
                RemoveFromIgnoreUserList(pluginContext, systemUserReference, ruleReference);
            }
        }

        private void AddToIgnoreUserList(PluginContext pluginContext, EntityReference systemUserRef, EntityReference ruleRef)
        {
            // The "N" format gives 32 hex digits with no braces or hyphens, the form stored in the
            // list.
            var IdString = systemUserRef.Id.ToString("N");
            var currentIgnoreUserList = GetIgnoreList(pluginContext, systemUserRef, ruleRef);
            if (!currentIgnoreUserList.Contains(IdString))
            {
                // Each ID is followed by ";", so an empty list plus one user becomes "<32 hex
                // digits>;" and a second user is appended after that separator.
                currentIgnoreUserList = currentIgnoreUserList + IdString + ";";
            }

            // The rule is updated even when the ID was already present, which writes back the same
            // value.
            UpdateRuleWithNewIgnoreList(pluginContext, ruleRef, currentIgnoreUserList);
        }

        private void RemoveFromIgnoreUserList(PluginContext pluginContext, EntityReference systemUserRef, EntityReference ruleRef)
        {
            var IdString = systemUserRef.Id.ToString("N");
            var currentIgnoreUserList = GetIgnoreList(pluginContext, systemUserRef, ruleRef);

            if (currentIgnoreUserList.Contains(IdString))
            {
                // Removing the ID together with its trailing ";" keeps the remaining entries
                // separated, e.g. "A;B;C;" without "B" becomes "A;C;".
                currentIgnoreUserList = currentIgnoreUserList.Replace(IdString + ";", "");
            }

            UpdateRuleWithNewIgnoreList(pluginContext, ruleRef, currentIgnoreUserList);
        }

        /// <summary>
        /// Returns "" when the rule row is not found or its list is null, so callers can
        /// concatenate and search without null checks.
        /// </summary>
        private static string GetIgnoreList(PluginContext pluginContext, EntityReference systemUserRef, EntityReference ruleRef)
        {
            return new DataContext(pluginContext.OrganizationServiceAsSystem).cow_duplicatedetectionruleSet
                        .Where(r => r.Id == ruleRef.Id)
                        .Select(r => r.cow_Ignoreuserslist)
                        .FirstOrDefault() ?? "";
        }

        private static void UpdateRuleWithNewIgnoreList(PluginContext pluginContext, EntityReference ruleRef, string ignoreList)
        {
            // Only the Id and the list column are set, so the update writes that one column and
            // leaves the rule's other fields as they are.
            var ddRule = new cow_duplicatedetectionrule
            {
                Id = ruleRef.Id,
                cow_Ignoreuserslist = ignoreList
            };
            pluginContext.OrganizationServiceAsSystem.Update(ddRule);
        }
    }
}
