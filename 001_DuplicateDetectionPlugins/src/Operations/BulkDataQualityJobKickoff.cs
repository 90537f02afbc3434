using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Plugin step on cow_backgroundoperation that starts Initial-data-quality-calculation
    /// (181470003) and Score-recalculation (181470004) jobs which are still pending and have no
    /// continue token. A due job with a rule is moved to "In Progress" and given the first continue
    /// token, so BulkDataQualityJobDriver picks it up. Jobs scheduled for the future are left alone.
    /// </summary>
    public class BulkDataQualityJobKickoff : IPlugin
    {
        private const int TypeInitialCalculation = 181470003;
        private const int TypeScoreRecalculation = 181470004;

        public void Execute(global::System.IServiceProvider serviceProvider)
        {
            var ctx = new PluginContext(serviceProvider);
            if (!ctx.ExecutionContext.InputParameters.Contains("Target")) return;
            var target = ctx.ExecutionContext.InputParameters["Target"] as Entity;
            if (target == null) return;

            cow_backgroundoperation job;
            try
            {
                job = ctx.OrganizationServiceAsSystem.Retrieve(cow_backgroundoperation.EntityLogicalName, target.Id,
                    new ColumnSet("cow_type", "statuscode", "cow_scheduledon", "cow_dataqualityruleid", "cow_continuetoken"))
                    .ToEntity<cow_backgroundoperation>();
            }
            catch { return; }

            int type = job.cow_Type?.Value ?? 0;
            if (type != TypeInitialCalculation && type != TypeScoreRecalculation) return;
            // Only pending (Applied) jobs are started. Rows already in progress or finished are
            // ignored.
            if (job.statuscode == null || job.statuscode.Value != (int)cow_backgroundoperation_statuscode.Queued) return;
            // An existing token means the driver already owns the job. Rewriting it would reset
            // the iteration count.
            if (!string.IsNullOrEmpty(job.GetAttributeValue<string>("cow_continuetoken"))) return; // already running
            // A job without a rule stays pending instead of being started only to finish at once.
            if (job.cow_DataQualityRuleId == null) return;                                          // target not determinable
            // Compared in UTC. A null schedule means the job is due now.
            if (job.cow_ScheduledOn != null && job.cow_ScheduledOn.Value > global::System.DateTime.UtcNow) return; // future-scheduled

            var update = new Entity(cow_backgroundoperation.EntityLogicalName, job.Id);
            update["statecode"] = new OptionSetValue((int)cow_backgroundoperationState.Active);
            update["statuscode"] = new OptionSetValue((int)cow_backgroundoperation_statuscode.InProgress);
            // State, status and the iteration-0 token are set in one update, so the driver never
            // sees In Progress without a token.
            update["cow_continuetoken"] = BulkDataQualityJobDriver.ContinueTokenPrefix + "0";
            ctx.OrganizationServiceAsSystem.Update(update);
        }
    }
}
