using System;
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.BackgroundProcessor.Operations.MergeRest
{
    // Loops the budgeted move-the-rest driver (MergeRestJobDriver.RunBudget), bounded by the background processor's time budget,
    // until the driver stops or the job is cancelled.
    public class MergeRestRun : BaseOperation<MergeRestRun.ArgsContainer>
    {
        // Per-invocation work budget.
        private static readonly TimeSpan Budget = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Set only when the state check stops the loop; AfterProcessing reads it to log why the
        /// job stopped.
        /// </summary>
        private bool cancelled;

        public class ArgsContainer
        {
            // No parameters: the merge-rest job id is the operation's BackgroundOperationId, not an arg.
        }

        protected override void BeforeProcessing()
        {
            this.AddLogAndsWorkingOn("Moving the rest of a merge...", "Moving the rest of a merge.");
        }

        protected override void InternalProcessing()
        {
            while (true)
            {
                // A cancel from the UI (the BackgroundOperation marked Inactive) stops the loop at the next batch boundary.
                var opCheck = this.OrgService.Retrieve("cow_backgroundoperation", BackgroundOperationId, new ColumnSet("statecode"));
                // A missing statecode also counts as not Active and stops the job.
                if (opCheck.GetAttributeValue<OptionSetValue>("statecode")?.Value != (int)cow_backgroundoperationState.Active)
                {
                    this.cancelled = true;
                    return;
                }

                var started = DateTime.UtcNow;
                // Each call gets at most Budget, two minutes, of work. The current user's service
                // is used when present, otherwise the processor's own.
                var runAgain = MergeRestJobDriver.RunBudget(
                    this.OrgServiceAsCurrentUser ?? this.OrgService,
                    this.OrgService,
                    null,
                    null,
                    BackgroundOperationId,
                    MergeRestRun.Budget,
                    false);

                // A false return from the driver ends this operation. A true return runs another
                // pass, starting with the cancel check.
                if (!runAgain) return;

                // Pause briefly when the driver returned instantly, so a short busy spell does not hot-loop the processor.
                if (DateTime.UtcNow - started < TimeSpan.FromSeconds(2))
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }

        protected override void AfterProcessing()
        {
            if (this.cancelled)
                this.AddLogAndsWorkingOn("Move the rest stopped: the job was cancelled. Records moved so far stay on the kept record.", null);
        }
    }
}
