using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Runs on a background operation for the in-CRM detect driver.
    /// If this operation is a "Run Duplicate Detection" job that has not started yet and
    /// is already due, it flips it to In Progress and stamps the driver's first continue token.
    /// Scheduled jobs that are not due yet are left alone.
    /// </summary>
    public class BulkDetectionJobKickoff : IPlugin
    {
        /// <summary>
        /// Fires for any background operation, so each check below returns quietly unless this is a
        /// due, pending detect job.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            PluginContext context = new PluginContext(serviceProvider);

            Entity target;
            if (!context.ExecutionContext.InputParameters.Contains("Target"))
                return;
            target = context.ExecutionContext.InputParameters["Target"] as Entity;
            if (target == null)
                return;

            cow_backgroundoperation job;
            try
            {
                // Reads with the system service; a failed read skips the job and throws nothing
                // back to the caller.
                job = context.OrganizationServiceAsSystem.Retrieve(cow_backgroundoperation.EntityLogicalName, target.Id,
                    new ColumnSet("cow_type", "statuscode", "cow_scheduledon", "cow_duplicatedetectionruleid", "cow_continuetoken")).ToEntity<cow_backgroundoperation>();
            }
            catch { return; }

            // Only the in-CRM detect job (type = "Run Duplicate Detection"), still pending, and no
            // running pass (a running pass sets a continue token).
            if (job.cow_Type == null || job.cow_Type.Value != (int)cow_backgroundoperation_Type.BulkDetection) return;
            if (job.statuscode == null || job.statuscode.Value != (int)cow_backgroundoperation_statuscode.Queued) return;
            // A non-empty token means kickoff already happened, so a second event on the same job
            // starts nothing twice.
            if (!string.IsNullOrEmpty(job.GetAttributeValue<string>("cow_continuetoken"))) return;

            // No rule configured → the driver has nothing to do and would wake up just to fail.
            if (job.cow_DuplicateDetectionRuleId == null) return;

            // A job with no scheduled time is due at once; a later event has to fire for a job
            // still in the future.
            if (job.cow_ScheduledOn.HasValue && job.cow_ScheduledOn.Value > DateTime.UtcNow) return;

            // Mark the job In Progress and stamp the first continue token for the driver.
            Entity update = new Entity(cow_backgroundoperation.EntityLogicalName, job.Id);
            // Sets the state explicitly so the job is active alongside the In Progress status.
            update["statecode"] = new OptionSetValue((int)cow_backgroundoperationState.Active);
            update["statuscode"] = new OptionSetValue((int)cow_backgroundoperation_statuscode.InProgress);
            // Iteration 0 is the first pass.
            update["cow_continuetoken"] = "in-crm-detect:0";
            context.OrganizationServiceAsSystem.Update(update);
        }
    }
}
