/*
 * Starts a queued bulk-merge operation once it is due. The record must be a bulk merge in Queued
 * status, with parameters, no continue token, and a scheduled time that is absent or already past.
 * The kickoff moves it to In Progress and seeds the token with cycle 0, which is what
 * BulkMergeJobDriver checks for.
 */
using System;
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Starts a ready, due bulk-merge operation by setting it to Started and seeding the driver's continue token.
    /// </summary>
    public class BulkMergeJobKickoff : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            var ctx = new PluginContext(serviceProvider);
            if (!(ctx.ExecutionContext.InputParameters.Contains("Target") &&
                  ctx.ExecutionContext.InputParameters["Target"] is Entity target))
            {
                return;
            }

            cow_backgroundoperation op;
            try
            {
                op = ctx.OrganizationServiceAsSystem
                    .Retrieve(cow_backgroundoperation.EntityLogicalName, target.Id, new ColumnSet("cow_type", "statuscode", "cow_scheduledon", "cow_parameters", "cow_continuetoken"))
                    .ToEntity<cow_backgroundoperation>();
            }
            catch
            {
                return;
            }

            if (op.cow_Type == null || op.cow_Type.Value != (int)cow_backgroundoperation_Type.BulkMerge)
            {
                return;
            }

            if (op.statuscode == null || op.statuscode.Value != (int)cow_backgroundoperation_statuscode.Queued)
            {
                return;
            }

            // An existing token means the driver has already been seeded, so the job is not
            // restarted.
            if (!string.IsNullOrEmpty(op.GetAttributeValue<string>(BulkMergeJobDriver.ContinueTokenField)))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(op.cow_Parameters))
            {
                return;
            }

            // Both sides are compared in UTC; a record with no scheduled time is due immediately.
            if (op.cow_ScheduledOn.HasValue && op.cow_ScheduledOn.Value > DateTime.UtcNow)
            {
                return;
            }

            var update = new Entity(cow_backgroundoperation.EntityLogicalName, op.Id);
            update["statecode"] = new OptionSetValue((int)cow_backgroundoperationState.Active);
            update["statuscode"] = new OptionSetValue((int)cow_backgroundoperation_statuscode.InProgress);
            // Seeds the cycle count at 0, so a handed-off continuation starts counting again from
            // zero.
            update[BulkMergeJobDriver.ContinueTokenField] = BulkMergeJobDriver.ContinueTokenPrefix + "0";
            ctx.OrganizationServiceAsSystem.Update(update);
        }
    }
}
