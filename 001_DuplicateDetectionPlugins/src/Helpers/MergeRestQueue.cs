using System;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// Hands a merge's unmoved related records to the background job (MergeRestJobDriver) when the
    /// merge ran out of time. The job is owned by the requesting user.
    /// </summary>
    public static class MergeRestQueue
    {
        /// <summary>Shown when the second pass did not finish but the background job is queued.</summary>
        public const string Queued =
            "Some related records were still on the merged record when the merge ran out of time. " +
            "They are being moved to the kept record in the background (\"Move the rest\" on the Jobs page).";

        /// <summary>Shown when the caller cannot queue the job (no Admin/Bulk role).</summary>
        public const string NeedsRole =
            "Some related records are still on the merged record: the merge ran out of time before " +
            "it had moved them all. A Data Quality App - Admin or Bulk Operations user can move them " +
            "with \"Move the rest\" in Merge History.";

        /// <summary>Shown when the caller may run the job but the background-operation create failed.</summary>
        public const string NotQueuedPrefix =
            "Some related records are still on the merged record: the merge ran out of time before " +
            "it had moved them all, and moving them in the background could not be started (";

        /// <summary>
        /// The user-facing text is NotQueuedPrefix, then the exception message, then this suffix,
        /// which closes the parenthesis the prefix opened.
        /// </summary>
        public const string NotQueuedSuffix = "). Use \"Move the rest\" in Merge History.";

        /// <summary>
        /// Queues the rest-move job for one history row and returns the message to show the user.
        /// </summary>
        public static string AfterMerge(
            IOrganizationService system,
            Guid userId,
            Guid historyId,
            string historyName,
            OptionalLogger logger)
        {
            // Every failure, including one in the role check, becomes a message. This method never
            // throws.
            try
            {
                // The role is checked before creating the job, so a user without the role gets
                // guidance instead of a create error.
                if (!DqaRoles.IsAdminOrBulkOperator(system, userId))
                {
                    logger?.Log("Move the rest: not queued - the user has neither the Admin nor the Bulk Operations role");
                    return NeedsRole;
                }

                var job = new Entity("cow_backgroundoperation")
                {
                    ["cow_name"] =
                        Truncate($"Move the rest of {historyName ?? historyId.ToString()}", 100),
                    ["cow_type"] =
                        new OptionSetValue(MergeRestJobDriver.JobType),
                    ["cow_parameters"] =
                        JsonConvert.SerializeObject(
                            new MergeRestJobDriver.Request { HistoryId = historyId }),
                    // Launched by the user (attribution); the driver acts as the owner.
                    ["ownerid"] =
                        new EntityReference("systemuser", userId)
                };
                // Created through the system service. Setting ownerid explicitly keeps the job
                // owned by the requesting user.
                var jobId = system.Create(job);
                logger?.Log($"Move the rest: queued job {jobId}");
                return Queued;
            }
            catch (Exception exc)
            {
                logger?.Log($"Move the rest: could not be queued: {exc.Message}");
                return NotQueuedPrefix + exc.Message + NotQueuedSuffix;
            }
        }

        /// <summary>
        /// A null value passes through unchanged.
        /// </summary>
        private static string Truncate(string value, int max) =>
            value == null || value.Length <= max ? value : value.Substring(0, max);
    }
}
