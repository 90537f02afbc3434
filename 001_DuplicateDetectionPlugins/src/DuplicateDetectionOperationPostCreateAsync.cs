/*
 * Purges duplicate detection operation records that are at least a day old, one query and one
 * delete at a time, for up to a minute per run.
 */
using System;
using System.Diagnostics;
using System.Linq;
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins
{
    public class DuplicateDetectionOperationPostCreateAsync : BasePlugin
    {
        /// <summary>
        /// The limit is checked only between passes, so a run can overrun it by one query and one
        /// delete.
        /// </summary>
        private static TimeSpan MaxExecTime = new TimeSpan(0, 1, 0);

        public override void Execute(PluginContext pluginContext, Entity target)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();

            DataContext dataContext = new DataContext(pluginContext.OrganizationServiceAsSystem);

            // The cutoff is fixed once, so records that turn a day old during the run wait for a
            // later run.
            DateTime oneDayAgo = DateTime.UtcNow.AddDays(-1);

            while (timer.Elapsed < MaxExecTime)
            {
                var oldDDOperation =
                        (from ddo in dataContext.cow_duplicatedetectionoperationSet
                         where
                         ddo.CreatedOn <= oneDayAgo
                         select ddo.cow_duplicatedetectionoperationId)
                          .Take(1)
                          .FirstOrDefault();

                if (oldDDOperation == null)
                    break;

                try
                {
                    // Deletes by the triggering record's table name and the found id. The first
                    // failure quietly ends the run.
                    pluginContext.OrganizationServiceAsSystem.Delete(target.LogicalName, oldDDOperation.Value);
                }
                catch { break; }
            }

            timer.Stop();
        }
    }
}
