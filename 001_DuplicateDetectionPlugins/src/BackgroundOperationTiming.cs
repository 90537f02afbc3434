using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Stamps <c>cow_DueOn</c> from the scheduled time and the start and finish dates on
    /// <c>cow_backgroundoperation</c> as jobs are created and change state.
    /// </summary>
    public class BackgroundOperationTiming : BasePlugin
    {
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

        public override void Execute(PluginContext pluginContext, Entity target)
        {
            if (target == null || target.LogicalName != "cow_backgroundoperation")
            {
                return;
            }

            // On create no row exists yet, so there are no earlier dates to read.
            var isCreate = string.Equals(pluginContext.ExecutionContext.MessageName, "Create", StringComparison.OrdinalIgnoreCase);
            Entity current = null;

            if (!isCreate)
            {
                // Only a transition needs the dates already stamped on the row.
                var transition = target.Contains("statuscode") || target.Contains("statecode");
                // Only an update that changes status or state reads the stored start and finish
                // times, so they are stamped once and not overwritten.
                if (transition && target.Id != Guid.Empty)
                {
                    try
                    {
                        current = pluginContext.OrganizationServiceAsSystem.Retrieve(
                            target.LogicalName, target.Id,
                            new ColumnSet(JobQueue.StartedOn, JobQueue.FinishedOn));
                    }
                    catch (Exception)
                    {
                        return; // a missing row is the update's problem, not the stamper's
                    }
                }
            }

            // On create, and on updates without a transition, current stays null.
            JobQueue.Stamp(target, current, isCreate, Now());
        }
    }
}
