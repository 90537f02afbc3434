using System;
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.BackgroundProcessor.Operations.MergeUndo
{
    // Loops the budgeted undo driver (MergeUndoJobDriver.RunBudget), bounded by the background processor's time budget,
    // until the driver stops or the job is cancelled.
    public class MergeUndoRun : BaseOperation<MergeUndoRun.ArgsContainer>
    {
        // Per-invocation work budget.
        private static readonly TimeSpan Budget = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Set only when the state check stops the loop; AfterProcessing reads it to log the
        /// cancellation.
        /// </summary>
        private bool cancelled;

        public class ArgsContainer
        {
            // No parameters: the merge id is the operation's BackgroundOperationId, not an arg.
        }

        protected override void BeforeProcessing()
        {
            this.AddLogAndsWorkingOn("Undoing merges...", "Undoing merges.");
        }

        protected override void InternalProcessing()
        {
            while (true)
            {
                // A cancel from the UI (the BackgroundOperation marked Inactive) stops the loop at the next batch boundary.
                var opCheck = this.OrgService.Retrieve("cow_backgroundoperation", BackgroundOperationId, new ColumnSet("statecode"));
                // A record without a statecode also fails this check and is treated as cancelled.
                if (opCheck.GetAttributeValue<OptionSetValue>("statecode")?.Value != (int)cow_backgroundoperationState.Active)
                {
                    this.cancelled = true;
                    return;
                }

                var started = DateTime.UtcNow;
                // Each call is limited to Budget, two minutes. It runs as the current user when
                // that service exists, otherwise as the processor.
                var runAgain = MergeUndoJobDriver.RunBudget(
                    this.OrgServiceAsCurrentUser ?? this.OrgService,
                    this.OrgService,
                    null,
                    null,
                    BackgroundOperationId,
                    MergeUndoRun.Budget);

                // The driver returning false ends the operation; true loops back to the cancel
                // check.
                if (!runAgain) return;

                // Pause briefly when the driver returned instantly, so a short busy spell does not hot-loop the processor.
                if (DateTime.UtcNow - started < TimeSpan.FromSeconds(2))
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
            }
        }

        protected override void AfterProcessing()
        {
            if (this.cancelled)
                this.AddLogAndsWorkingOn("Undo merges stopped: the job was cancelled. Merges undone so far stay undone.", null);
        }
    }
}
