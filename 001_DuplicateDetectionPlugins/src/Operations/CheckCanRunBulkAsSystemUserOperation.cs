/*
 * Answers whether the initiating user may run bulk detection as the system user, by checking an
 * admin role through the system service, and writes the answer into the operation's response.
 */
namespace DuplicateDetection.Plugins.Operations
{
    using global::DuplicateDetection.Data;
    using global::DuplicateDetection.Plugins.Helpers;

    public class CheckCanRunBulkAsSystemUserOperation : BaseOperation
    {
        public void CheckCanRunBulkAsSystemUser(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var runAsSystemUser = this.CanRun(pluginContext);
            // The response is the lowercase text "true" or "false", not a serialized boolean.
            operation.cow_Response = runAsSystemUser ? "true" : "false";
        }

        public bool CanRun(PluginContext pluginContext)
        {
            return DqaRoles.IsAdmin(pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId);
        }
    }
}
