using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;

namespace DuplicateDetection.Plugins.Helpers
{
    // How long merge histories are kept, which is the LGPD point: names, emails
    // and telephone numbers that were there only to say what a record was.
    //
    // The bulk service runs one delete at a time and there is one slot, so this is a
    // background job rather than a loop in this plugin — a merge is not made to wait on
    // housekeeping.
    //
    // It is created recurring, daily, and re-checked every few hours rather than on
    // each merge: the check is one query, but a per-merge query adds up over a busy
    // day, and a change of setting should be picked up without anyone touching the
    // job. Zero days means keep forever — the job is taken down.
    public static class MergeHistoryRetention
    {
        // The job's name is how it is told apart. Any other job with this
        // prefix is a leftover, and is kept from deleting.
        public const string JobPrefix = "DQA: merge history older than ";

        // asyncoperation.operationtype, the bulk delete operation.
        private const int BulkDeleteOperationType = 13;

        // A day with a few hundred merges does not need the question asked more than
        // this.
        private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
        /// <summary>
        /// Per process. MinValue makes the first call in a process run the check.
        /// </summary>
        private static DateTime checkedAt = DateTime.MinValue;
        private static readonly object Gate = new object();

        public const int DefaultDays = 90;

        public static string JobName(int days)
        {
            // For example, 90 gives "DQA: merge history older than 90 days". Matching is exact, so
            // a changed setting gives a new name, and the old job is cancelled as a leftover.
            return JobPrefix + days + " days";
        }

        // At most once every few hours. Called as a merge finishes, so the cost — and
        // the risk — of asking is as small as it can be; a failure costs nothing but a
        // log line, because the job is what holds the policy.
        public static void EnsureOccasionally(IOrganizationService system, OptionalLogger logger)
        {
            lock (Gate)
            {
                if (DateTime.UtcNow - checkedAt < CheckEvery)
                {
                    return;
                }
                // Stamped before the check, so concurrent callers do not both run it and a failed
                // check is not retried for another six hours.
                checkedAt = DateTime.UtcNow;
            }

            try
            {
                Ensure(system, DqaSettings.GetInt(system, DqaSettings.MergeHistoryRetentionDays, DefaultDays));
            }
            catch (Exception exc)
            {
                logger?.Log("Merge history retention not checked: " + exc.Message);
            }
        }

        // Brings the job to match the setting, and keeps exactly one of it. Any job
        // with the retention prefix that is not yet completed and not the wanted one
        // is cancelled: doubling up on deletes killed the Dataverse background
        // infrastructure in production.
        public static string Ensure(IOrganizationService system, int days)
        {
            QueryExpression query = new QueryExpression("asyncoperation")
            {
                ColumnSet = new ColumnSet("name", "statecode"),
                NoLock = true
            };
            query.Criteria.AddCondition("operationtype", ConditionOperator.Equal, BulkDeleteOperationType);
            query.Criteria.AddCondition("name", ConditionOperator.BeginsWith, JobPrefix);

            // Anything not yet completed. One that finished has retired by itself.
            query.Criteria.AddCondition("statecode", ConditionOperator.NotEqual, 3);

            System.Collections.Generic.List<Entity> jobs =
                system.RetrieveMultiple(query).Entities.ToList();

            // The first job with the wanted name is kept; every other one is cancelled.
            string wanted = days > 0 ? JobName(days) : null;
            bool kept = false;
            int cancelled = 0;

            foreach (Entity job in jobs)
            {
                // Only the first job with the wanted name survives. A second one with the same
                // name is cancelled too.
                if (!kept && wanted != null
                    && string.Equals(job.GetAttributeValue<string>("name"), wanted, StringComparison.Ordinal))
                {
                    kept = true;
                    continue;
                }

                // Cancelled, not deleted outright: the bulk service's own housekeeping
                // removes the job and its log, and a running sweep is asked to stop
                // through exactly this.
                system.Update(new Entity("asyncoperation", job.Id)
                {
                    ["statecode"] = new OptionSetValue(3),
                    ["statuscode"] = new OptionSetValue(32) // Canceled
                });
                cancelled++;
            }

            // With no job wanted, or the wanted one already present, nothing is created.
            if (wanted == null || kept)
            {
                return kept
                    ? "kept " + wanted
                    : "no retention job (keep history)" + (cancelled > 0 ? ", cancelled " + cancelled : "");
            }

            // A merge record's authoritative clock is Dataverse's createdon, which it
            // sets itself and a divergent plugin cannot change.
            var queryHistory = new QueryExpression(MergeHistoryRecorder.Table) { ColumnSet = new ColumnSet(false) };
            queryHistory.Criteria.AddCondition("createdon", ConditionOperator.OlderThanXDays, days);

            system.Execute(new BulkDeleteRequest
            {
                JobName = wanted,
                QuerySet = new[] { queryHistory },
                StartDateTime = DateTime.UtcNow.AddMinutes(30),
                RecurrencePattern = "FREQ=DAILY;INTERVAL=1;",
                SendEmailNotification = false,
                ToRecipients = new Guid[0],
                CCRecipients = new Guid[0]
            });

            return "created " + wanted + (cancelled > 0 ? ", cancelled " + cancelled : "");
        }
    }
}
