using DuplicateDetection.Data;
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Runs on a background operation for the phonetic-fill driver.
    /// If this operation is a "Fill In Phonetic Fields" job that has not started yet and
    /// is already due, it flips it to In Progress and stamps the driver's first continue token.
    /// Scheduled jobs that are not due yet are left alone.
    /// </summary>
    public class BulkPhoneticFillJobKickoff : IPlugin
    {
        /// <summary>
        /// Fires for any background operation, so each check below returns quietly unless this is a
        /// due, pending phonetic fill job.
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
                // Reads with the system service; a failed read skips the job without throwing.
                job = context.OrganizationServiceAsSystem.Retrieve(cow_backgroundoperation.EntityLogicalName, target.Id,
                    new ColumnSet("cow_type", "statuscode", "cow_scheduledon", "cow_ddphoneticmatchid", "cow_continuetoken")).ToEntity<cow_backgroundoperation>();
            }
            catch { return; }

            // Only the phonetic fill job (type = "Fill In Phonetic Fields"), still pending, and no
            // running pass (a running pass sets a continue token).
            if (job.cow_Type == null || job.cow_Type.Value != (int)cow_backgroundoperation_Type.FillPhoneticField) return;
            // Status 1 is the pending status this kickoff moves to In Progress.
            if (job.statuscode == null || job.statuscode.Value != (int)cow_backgroundoperation_statuscode.Queued) return;
            // A token already present means kickoff happened, so a repeated event does not restart
            // the driver's counter.
            if (!string.IsNullOrEmpty(job.GetAttributeValue<string>(BulkPhoneticFillJobDriver.ContinueTokenField))) return;

            // No phonetic match field configured → the driver has nothing to do and would wake up
            // just to fail.
            if (job.cow_DDPhoneticMatchId == null) return;

            // A job with no scheduled time is due at once; a job still in the future waits for a
            // later event.
            if (job.cow_ScheduledOn.HasValue && job.cow_ScheduledOn.Value > DateTime.UtcNow) return;

            // Mark the job In Progress and stamp the first continue token for the driver.
            Entity update = new Entity(cow_backgroundoperation.EntityLogicalName, job.Id);
            update["statecode"] = new OptionSetValue((int)cow_backgroundoperationState.Active);
            // The driver only acts on this status together with a prefixed token, so both are set
            // in one update.
            update["statuscode"] = new OptionSetValue((int)cow_backgroundoperation_statuscode.InProgress);
            // Builds "in-crm-phonetic:0" from the driver's own constants, so the driver parses it
            // as iteration 0.
            update[BulkPhoneticFillJobDriver.ContinueTokenField] = BulkPhoneticFillJobDriver.ContinueTokenPrefix + "0";
            context.OrganizationServiceAsSystem.Update(update);
        }
    }
}
