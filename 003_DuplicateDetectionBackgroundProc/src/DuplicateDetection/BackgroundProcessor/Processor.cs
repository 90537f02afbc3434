/*
 * Runs a chain of operations one after another on the calling thread. Setup sets the first step,
 * and Start keeps processing until the chain ends, a stop is detected, or a step throws. Before
 * each step it asks that step's StoppedHandler whether the background operation was stopped; if
 * so, it releases the job's target instead of running the step. The saved state is cleared at the
 * normal end and on a stop.
 */
using System;
using DuplicateDetection.BackgroundProcessor.Operations;
using DuplicateDetection.BackgroundProcessor.Operations.BulkMerge;
using DuplicateDetection.Data;
using NLog;

namespace DuplicateDetection.BackgroundProcessor
{
    public class Processor
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        private IOperation operation;

        public bool IsRunning { get; private set; }

        public void Setup(IOperation operation)
        {
            this.operation = operation;
        }

        public void Start()
        {
            // Each Process call either moves to Next or sets operation to null. An exception is
            // rethrown, which ends this loop.
            while (operation != null)
            {
                Process();
            }
        }

        private void Process()
        {
            try
            {
                if (operation == null)
                {
                    return;
                }

                // A missing StoppedHandler yields null, which is not true, so the step runs as if
                // not stopped.
                if (operation?.StoppedHandler?.IsStopped(operation.BackgroundOperationId) != true)
                {
                    IsRunning = true;
                    logger.Info("Executing operation " + operation.GetType().Name);
                    operation.Process();

                    // The next step keeps its own fields. The shared services are not copied here.
                    if (operation.Next != null)
                    {
                        operation = operation.Next;
                    }
                    else
                    {
                        IsRunning = false;

                        operation.SavedStateHandler?.ClearSavedState();
                        operation = null;
                    }
                }
                else
                {
                    IsRunning = false;

                    // Runs before the state is cleared, while the stopped operation's service and
                    // id are still available.
                    ReleaseTarget(operation);

                    operation.SavedStateHandler?.ClearSavedState();
                    operation = null;
                }
            }
            catch (Exception ex)
            {
                // Saved state is not cleared on this path. The operation is dropped and the
                // exception goes back to the caller of Start.
                logger.Error(ex, "Error processing task");
                IsRunning = false;
                operation = null;
                throw;
            }
        }

        /// <summary>
        /// Once a job has been stopped, the match key / data quality rule it was processing is released.
        /// A job that had already ended with an error is reported as such; anything else is reported as cancelled.
        /// </summary>
        private void ReleaseTarget(IOperation stopped)
        {
            try
            {
                // Without a service, nothing can be read or released.
                if (stopped?.OrgService == null)
                {
                    return;
                }

                var backgroundOp = stopped.OrgService.Retrieve(cow_backgroundoperation.EntityLogicalName, stopped.BackgroundOperationId,
                    new Microsoft.Xrm.Sdk.Query.ColumnSet("statuscode", "cow_type", "cow_ddphoneticmatchid", "cow_dataqualityruleid", "cow_parameters"));

                // A missing statuscode counts as not an error, so the job is reported as
                // cancelled.
                var endedWithError = backgroundOp.GetAttributeValue<Microsoft.Xrm.Sdk.OptionSetValue>("statuscode")?.Value == (int)cow_backgroundoperation_statuscode.Error;

                Plugins.JobTargetProgress.Release(stopped.OrgService, backgroundOp, endedWithError,
                    endedWithError ? "The job ended with an error - see Jobs." : "Cancelled before it finished.");
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so a stop still completes and clears the saved
                // state.
                logger.Warn(ex, "Could not release the job's match key / rule after it was stopped");
            }
        }
    }
}
