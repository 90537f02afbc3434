/*
 * Deletes the created record through the system service thirty seconds after this step starts, and
 * ignores any failure. ManyToManyEntities only pairs two entity references.
 */
using System.Threading;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins
{
    public class ManyToManyEntities
    {
        public EntityReference Entity1Ref { get; set; }
        public EntityReference Entity2Ref { get; set; }
    }

    public class DuplicateDetectionMergePostCreateAsync : BasePlugin
    {
        public override void Execute(PluginContext pluginContext, Entity target)
        {
            try
            {
                Thread.Sleep(30000);
                pluginContext.OrganizationServiceAsSystem.Delete(target.LogicalName, target.Id);
            }
            catch { }
        }
    }
}
