/*
 * On a disassociate event, both overloads run the same two ignore-users list operations as on
 * associate, but with ListAction.Remove. The target arguments are not read; the operations work
 * from the plugin context.
 */
namespace DuplicateDetection.Plugins
{
    using DuplicateDetection.Plugins.Operations;
    using Microsoft.Xrm.Sdk;

    public class AnyPostDisassociate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, EntityReference target)
        {
            new DuplicateDetectionRuleIgnoreUsersListOperation().Process(pluginContext,
                DuplicateDetectionRuleIgnoreUsersListOperation.ListAction.Remove);
            new DataQualitynRuleIgnoreUsersListOperation().Process(pluginContext,
                DataQualitynRuleIgnoreUsersListOperation.ListAction.Remove);
        }

        /// <summary>
        /// The order matches the single-target overload: duplicate detection list first, then data
        /// quality.
        /// </summary>
        public override void Execute(PluginContext pluginContext, EntityReferenceCollection erefColl)
        {
            new DuplicateDetectionRuleIgnoreUsersListOperation().Process(pluginContext,
                DuplicateDetectionRuleIgnoreUsersListOperation.ListAction.Remove);
            new DataQualitynRuleIgnoreUsersListOperation().Process(pluginContext,
                DataQualitynRuleIgnoreUsersListOperation.ListAction.Remove);
        }
    }
}
