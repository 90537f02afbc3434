/*
 * On an associate event, both overloads run the duplicate detection ignore-users operation and
 * then the data quality ignore-users operation, each with ListAction.Add. Neither overload reads
 * its target or collection argument; each operation gets its data from the plugin context.
 */
namespace DuplicateDetection.Plugins
{
    using DuplicateDetection.Plugins.Operations;
    using Microsoft.Xrm.Sdk;

    public class AnyPostAssociate : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, EntityReference target)
        {
            new DuplicateDetectionRuleIgnoreUsersListOperation().Process(pluginContext,
                DuplicateDetectionRuleIgnoreUsersListOperation.ListAction.Add);

            new DataQualitynRuleIgnoreUsersListOperation().Process(pluginContext,
                DataQualitynRuleIgnoreUsersListOperation.ListAction.Add);
        }

        /// <summary>
        /// This overload for several related records does the same work as the single-target one.
        /// </summary>
        public override void Execute(PluginContext pluginContext, EntityReferenceCollection erefColl)
        {
            new DuplicateDetectionRuleIgnoreUsersListOperation().Process(pluginContext,
                DuplicateDetectionRuleIgnoreUsersListOperation.ListAction.Add);

            new DataQualitynRuleIgnoreUsersListOperation().Process(pluginContext,
                DataQualitynRuleIgnoreUsersListOperation.ListAction.Add);
        }
    }
}
