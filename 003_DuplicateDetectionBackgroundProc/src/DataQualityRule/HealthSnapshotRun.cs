/*
 * Measures data health once through HealthMeasurement, which reports whether it recorded a
 * snapshot. The operation then logs a summary of the outcome and deactivates itself, whatever that
 * outcome was.
 */
using DuplicateDetection.Plugins.Operations;

namespace DuplicateDetection.BackgroundProcessor.Operations.DataQualityRule
{
    /// <summary>
    /// Records a data health snapshot.
    /// </summary>
    public class HealthSnapshotRun : BaseOperation<HealthSnapshotRun.ArgsContainer>
    {
        /// <summary>
        /// Arguments of the health snapshot operation.
        /// </summary>
        public class ArgsContainer
        {
            /// <summary>
            /// Minimum minutes between two snapshots. 0 uses the default.
            /// </summary>
            public int MinimumGapMinutes { get; set; }
        }

        private HealthMeasurement.Result result;

        protected override void BeforeProcessing()
        {
            this.AddLogAndsWorkingOn("Measuring data health...", "Counting rule results.");
        }

        protected override void InternalProcessing()
        {
            // Missing args or a gap of 0 or less fall back to 60 minutes, while a value of 15, for
            // example, gives a 15-minute gap.
            var gap = System.TimeSpan.FromMinutes(this.Args != null && this.Args.MinimumGapMinutes > 0 ? this.Args.MinimumGapMinutes : 60);
            this.result = new HealthMeasurement().MeasureAndRecord(this.OrgService, gap);
        }

        protected override void AfterProcessing()
        {
            string note;
            if (this.result == null)
            {
                note = "Data health was not measured.";
            }
            else if (!this.result.Recorded)
            {
                // When the result carries its own note, that note explains why nothing was
                // recorded and is used in place of the default text.
                note = this.result.Note ?? "Unchanged since the last measurement; nothing recorded.";
            }
            else
            {
                // Open duplicate pairs appear only when that count was measured, and all counts
                // use N0 digit grouping.
                note = $"Data health measured: score {this.result.Score}, {this.result.Checks:N0} checks across {this.result.Detail.Basis.Rules} rules{(this.result.OpenDuplicates.HasValue ? $", {this.result.OpenDuplicates.Value:N0} open duplicate pairs" : "")}.";
            }
            this.AddLogAndsWorkingOn(note, null);
            // Deactivate(false) runs on every branch, including the one for a null result.
            this.Deactivate(false);
        }
    }
}
