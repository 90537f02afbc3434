/*
 * Reacts to a background job's change of state, working from the job row as read back with the
 * system service. It stamps the start and finish dates the row still lacks and clears
 * cow_WorkingOn in one update. It releases the job's progress rows when the job was cancelled or
 * failed. It schedules the next occurrence of a repeated series and queues a health snapshot after
 * a completed data quality calculation. The next time comes from JobQueue.NextOccurrence on the
 * owner's clock, merge-related types are skipped, and a second Ready occurrence of the same series
 * is never stacked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Execute receives only a reference to the job, so every column it needs is read back from the
    /// row rather than taken from the request.
    /// </summary>
    public class BackgroundOperationSetState : BasePlugin
    {
        /// <summary>The data quality calculation job types.</summary>
        private static readonly int[] CalculationTypes =
        {
            Operations.BackgroundJobOperations.TypeDqInitial,
            Operations.BackgroundJobOperations.TypeDqScoreRecalc,
            Operations.BackgroundJobOperations.TypeDqCalculation
        };

        /// <summary>Keep in step with cow_backgroundoperation_Type / BackgroundJobType: "Health snapshot".</summary>
        private const int HealthSnapshotType = 181470006;

        /// <summary>"Merge duplicates".</summary>
        private const int TypeBulkMerge = 181470001;

        /// <summary>
        /// Read once per Execute, so the start and finish stamps, the release time and the
        /// next-occurrence calculation all share one instant; settable so another clock can be
        /// supplied.
        /// </summary>
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

        public override void Execute(PluginContext pluginContext, EntityReference target)
        {
            var orgService = pluginContext.OrganizationServiceAsSystem;
            // Null when no row has this Id; the status then falls back to 0, which matches none of
            // the job statuses.
            var targetBackgroundOperation = this.GetBackgroundOperation(target, orgService);
            var now = Now();

            // cow_WorkingOn is cleared on every state change, whatever the new status.
            var update = new cow_backgroundoperation {Id = target.Id, cow_WorkingOn = null};
            var status = targetBackgroundOperation?.statuscode?.Value ?? 0;

            // Dates already on the row are kept, so each is stamped once, on the first change that
            // reaches its status.
            if (status == JobQueue.StatusInProgress && targetBackgroundOperation.cow_StartedOn == null)
            {
                update.cow_StartedOn = now;
            }
            if (IsFinished(status) && targetBackgroundOperation.cow_FinishedOn == null)
            {
                update.cow_FinishedOn = now;
            }
            // Sent before the null check below; with no row read, status is 0 and only
            // cow_WorkingOn is in the update.
            orgService.Update(update);

            if (targetBackgroundOperation == null)
            {
                return;
            }

            // Cancelled (181470002) or failed (181470000): release the job's progress rows.
            if (status == Operations.BackgroundJobOperations.StatusCanceled ||
                status == Operations.BackgroundJobOperations.StatusError)
            {
                // Only a failure marks the progress rows as abandoned; a cancellation releases
                // them with its own message.
                var abandoned = status == Operations.BackgroundJobOperations.StatusError;
                JobTargetProgress.Release(orgService, targetBackgroundOperation, abandoned,
                    abandoned ? "The job ended with an error - see Jobs." : "Cancelled before it finished.", now);
            }

            // cow_StartedOn is taken from the row fetched above, and the update never stamps it
            // for a cancelled job, so a cancel while still Ready ends the series.
            if (ContinuesSeries(targetBackgroundOperation))
            {
                var backgroundJobRepetitionSettings = this.GetRepetitionSettings(targetBackgroundOperation);
                // A job not marked repeated, or whose repetition type maps to Unknown, gets no
                // occurrence; a zero or negative interval is turned away later, when
                // NextOccurrence returns null.
                if (backgroundJobRepetitionSettings.IsRepeated &&
                    backgroundJobRepetitionSettings.RepetitionType != BackgroundJobRepetitionSettings.RepetitionTypes.Unknown)
                {
                    CreateRepetition(targetBackgroundOperation, orgService, now);
                }
            }

            // Only a completed job can queue a snapshot; failed and cancelled calculations do not.
            if (this.IsDone(targetBackgroundOperation))
            {
                QueueHealthSnapshot(targetBackgroundOperation, orgService);
            }
        }

        /// <summary>Completed (2), failed (181470000) and cancelled (181470002) jobs are finished.</summary>
        private static bool IsFinished(int status)
        {
            return status == Operations.BackgroundJobOperations.StatusDone ||
                status == Operations.BackgroundJobOperations.StatusError ||
                status == Operations.BackgroundJobOperations.StatusCanceled;
        }

        /// <summary>Completed and failed jobs go on to their next occurrence; a cancelled one only
        /// when it had started.</summary>
        private static bool ContinuesSeries(cow_backgroundoperation op)
        {
            var status = op.statuscode?.Value ?? 0;

            return status == Operations.BackgroundJobOperations.StatusDone ||
                status == Operations.BackgroundJobOperations.StatusError ||
                (status == Operations.BackgroundJobOperations.StatusCanceled && op.cow_StartedOn.HasValue);
        }

        /// <summary>Queues a health snapshot when a data calculation finishes. A failure here is swallowed:
        /// it must never turn a completed job into an error for the user.</summary>
        private void QueueHealthSnapshot(cow_backgroundoperation finished, IOrganizationService orgService)
        {
            try
            {
                if (finished == null || finished.cow_Type == null)
                {
                    return;
                }

                // Only the three calculation types trigger a snapshot; any other completed job
                // returns here.
                if (!CalculationTypes.Contains(finished.cow_Type.Value))
                {
                    return;
                }

                // An existing Ready or Started snapshot job already covers this calculation, so no
                // second one is queued.
                if (HealthSnapshotPending(orgService))
                {
                    return;
                }

                var job = new Entity("cow_backgroundoperation");
                // The name's timestamp is read from DateTime.UtcNow, not from the Now property,
                // and formatted to the minute.
                job["cow_name"] = "Data health snapshot " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") + " (automatic)";
                job["cow_type"] = new OptionSetValue(HealthSnapshotType);
                orgService.Create(job);
            }
            catch (Exception)
            {
                // The snapshot is a nice-to-have; never let it fail the job that triggered it.
            }
        }

        /// <summary>One pending snapshot at a time: a ready or started snapshot job is enough.</summary>
        private static bool HealthSnapshotPending(IOrganizationService orgService)
        {
            // TopCount 1 with a single id column makes this an existence test.
            var query = new QueryExpression("cow_backgroundoperation")
            {
                TopCount = 1,
                NoLock = true,
                ColumnSet = new ColumnSet("cow_backgroundoperationid")
            };

            query.Criteria.AddCondition("cow_type", ConditionOperator.Equal, HealthSnapshotType);
            // Combined with the type condition this reads: type is snapshot AND (status is Ready
            // OR status is Started).
            query.Criteria.AddFilter(new FilterExpression(LogicalOperator.Or)
            {
                Conditions = {
                    new ConditionExpression("statuscode", ConditionOperator.Equal,
                        JobQueue.StatusScheduled),
                    new ConditionExpression("statuscode", ConditionOperator.Equal, JobQueue.StatusInProgress)
                }
            });

            return orgService.RetrieveMultiple(query).Entities.Count > 0;
        }

        private cow_backgroundoperation GetBackgroundOperation(EntityReference target, IOrganizationService orgService)
        {
            using (var dataContext = new DataContext(orgService))
            {
                // FirstOrDefault yields null rather than throwing when no row matches.
                return dataContext.cow_backgroundoperationSet.Where(bo => bo.cow_backgroundoperationId == target.Id)
                    .FirstOrDefault();
            }
        }

        private BackgroundJobRepetitionSettings GetRepetitionSettings(cow_backgroundoperation targetBackgroundOperation)
        {
            // A blank cow_Repeated reads as false and a blank cow_RepetitionValue as 0.
            return new BackgroundJobRepetitionSettings
            {
                IsRepeated = targetBackgroundOperation.cow_Repeated.GetValueOrDefault(),
                RepetitionType = this.MapRepetitionType(targetBackgroundOperation.cow_RepetitionType),
                RepetitionValue = targetBackgroundOperation.cow_RepetitionValue.GetValueOrDefault()
            };
        }

        private BackgroundJobRepetitionSettings.RepetitionTypes MapRepetitionType(OptionSetValue repetitionType)
        {
            if (repetitionType == null)
            {
                return BackgroundJobRepetitionSettings.RepetitionTypes.Unknown;
            }

            // Each JobQueue repetition option maps to its enum member; any other value, like null,
            // becomes Unknown, which Execute treats as not repeating.
            switch (repetitionType.Value)
            {
                case JobQueue.RepeatMinutes:
                    return BackgroundJobRepetitionSettings.RepetitionTypes.Minutes;
                case JobQueue.RepeatHours:
                    return BackgroundJobRepetitionSettings.RepetitionTypes.Hours;
                case JobQueue.RepeatDays:
                    return BackgroundJobRepetitionSettings.RepetitionTypes.Days;
                case JobQueue.RepeatMonths:
                    return BackgroundJobRepetitionSettings.RepetitionTypes.Months;
                default:
                    return BackgroundJobRepetitionSettings.RepetitionTypes.Unknown;
            }
        }

        private bool IsDone(cow_backgroundoperation targetBackgroundOperation)
        {
            if (targetBackgroundOperation == null || targetBackgroundOperation.statuscode == null)
            {
                return false;
            }

            return targetBackgroundOperation.statuscode.Value == Operations.BackgroundJobOperations.StatusDone;
        }

        private void CreateRepetition(cow_backgroundoperation previous, IOrganizationService orgService, DateTime now)
        {
            // Jobs of this type and the two merge types below never get a following occurrence,
            // even when marked repeated.
            if (previous.cow_Type != null && previous.cow_Type.Value == TypeBulkMerge)
            {
                return;
            }

            // Keep in step with BackgroundJobType: "Undo merges".
            if (previous.cow_Type != null && previous.cow_Type.Value == Operations.MergeUndoJobDriver.JobType)
            {
                return;
            }

            // "Move rest of merge".
            if (previous.cow_Type != null && previous.cow_Type.Value == Operations.MergeRestJobDriver.JobType)
            {
                return;
            }

            // The next run counts from the schedule of the run that just ended, falling back to
            // its due time, its start, and lastly the current time.
            var anchor = previous.cow_ScheduledOn ?? previous.cow_DueOn ?? previous.cow_StartedOn ?? now;
            var repetitionType = previous.cow_RepetitionType?.Value ?? 0;
            var every = previous.cow_RepetitionValue.GetValueOrDefault();
            // The suffix is added once: "Nightly fill" becomes "Nightly fill (Repetition)" and a
            // repetition of that keeps the same name, so all later occurrences share one name. A
            // blank name yields " (Repetition)".
            var name = (previous.cow_name ?? "").EndsWith("(Repetition)") ? previous.cow_name : previous.cow_name + " (Repetition)";

            // Day and month rules look at the occurrence before this one to keep their time of day
            // and day of month.
            var earlier = repetitionType == JobQueue.RepeatDays || repetitionType == JobQueue.RepeatMonths
                ? EarlierOccurrence(previous, name, anchor, orgService)
                : null;

            // The earlier occurrence lets a month rule recover its day: an anchor on Feb 28 of a
            // non-leap year with an earlier run on Jan 31 gives day 31 again, so the next run
            // falls on Mar 31, not Mar 28.
            DateTime? next;
            try
            {
                // Minute and hour rules step from the anchor by whole intervals past now: every 15
                // minutes from 10:00 with now at 10:40 gives passed = 2 and a next run at 10:45.
                next = JobQueue.NextOccurrence(anchor, repetitionType, every, now, JobClock.For(orgService, previous), earlier);
            }
            catch (Exception)
            {
                // An owner whose time zone cannot be read must not lose his rule.
                next = JobQueue.NextOccurrence(anchor, repetitionType, every, now, JobClock.Utc, earlier);
            }

            // Null means the rule cannot repeat: a non-positive interval, an unknown type, or no
            // time after now found within NextOccurrence's stepping limits.
            if (next == null)
            {
                return;
            }

            // Any Ready job with the same name, type and repeated flag stops this one, whatever
            // rule it names, so a series never holds two waiting occurrences.
            if (SeriesAlreadyPending(previous, name, orgService))
            {
                return;
            }

            // Both scheduled and due time take the next occurrence, and the status is Ready, so
            // JobQueue.DueNow picks the job up once that time arrives.
            var repetition = new cow_backgroundoperation
            {
                cow_name = name,
                cow_Type = previous.cow_Type,
                cow_DuplicateDetectionRuleId = previous.cow_DuplicateDetectionRuleId,
                cow_DataQualityRuleId = previous.cow_DataQualityRuleId,
                cow_DDPhoneticMatchId = previous.cow_DDPhoneticMatchId,
                cow_Parameters = previous.cow_Parameters,
                cow_RecordIdsFilter = previous.cow_RecordIdsFilter,
                cow_FilteringViewId = previous.cow_FilteringViewId,
                cow_RunAsCurrentUser = previous.cow_RunAsCurrentUser,
                cow_Repeated = previous.cow_Repeated,
                cow_RepetitionType = previous.cow_RepetitionType,
                cow_RepetitionValue = previous.cow_RepetitionValue,
                cow_ScheduledOn = next.Value,
                cow_DueOn = next.Value,
                statuscode = new OptionSetValue(JobQueue.StatusScheduled)
            };

            // The repetition keeps the user who owned the job it repeats. Where that owner cannot be
            // set, it is created with the default owner instead.
            var owner = previous.OwnerId;
            // Only a user owner is copied; a team or missing owner leaves ownership to the create.
            if (owner != null && owner.LogicalName == SystemUser.EntityLogicalName)
            {
                repetition.OwnerId = owner;
                // Any failure of the first create leads to a second attempt without ownerid; a
                // failure there propagates out of Execute.
                try
                {
                    orgService.Create(repetition);
                }
                catch (Exception)
                {
                    repetition.Attributes.Remove("ownerid");
                    orgService.Create(repetition);
                }
            }
            else
            {
                orgService.Create(repetition);
            }
        }

        /// <summary>The scheduled time of the latest earlier occurrence of the same rule, searched by name,
        /// type and rule. Null where there is none, and where it cannot be asked.</summary>
        private static DateTime? EarlierOccurrence(cow_backgroundoperation previous, string repetitionName, DateTime anchor, IOrganizationService orgService)
        {
            // Any query error gives null, and NextOccurrence then keeps the anchor's own time of
            // day and day of month.
            try
            {
                // Both names are searched because the first run of a series carries the plain name
                // and later runs the suffixed one.
                var baseName = repetitionName.EndsWith(" (Repetition)")
                    ? repetitionName.Substring(0, repetitionName.Length - " (Repetition)".Length)
                    : repetitionName;
                var query = new QueryExpression("cow_backgroundoperation")
                {
                    TopCount = 1,
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_scheduledon")
                };

                query.Criteria.AddCondition("cow_name", ConditionOperator.In, baseName, repetitionName);
                query.Criteria.AddCondition("cow_type", ConditionOperator.Equal, previous.cow_Type?.Value ?? 0);
                query.Criteria.AddCondition("cow_repeated", ConditionOperator.Equal, true);
                // The run that just ended is excluded and only runs scheduled before the anchor
                // count, so the result is an older run.
                query.Criteria.AddCondition("cow_backgroundoperationid", ConditionOperator.NotEqual, previous.Id);
                query.Criteria.AddCondition("cow_scheduledon", ConditionOperator.LessThan, anchor);
                // Each rule reference is matched only when the ended job has one; without it,
                // earlier runs with any value there match.
                if (previous.cow_DuplicateDetectionRuleId != null)
                {
                    query.Criteria.AddCondition("cow_duplicatedetectionruleid", ConditionOperator.Equal, previous.cow_DuplicateDetectionRuleId.Id);
                }
                if (previous.cow_DataQualityRuleId != null)
                {
                    query.Criteria.AddCondition("cow_dataqualityruleid", ConditionOperator.Equal, previous.cow_DataQualityRuleId.Id);
                }
                if (previous.cow_DDPhoneticMatchId != null)
                {
                    query.Criteria.AddCondition("cow_ddphoneticmatchid", ConditionOperator.Equal, previous.cow_DDPhoneticMatchId.Id);
                }
                // Descending order with TopCount 1 picks the latest earlier run; the loop returns
                // its first row, or null when there is none.
                query.AddOrder("cow_scheduledon", OrderType.Descending);

                foreach (var occurrence in orgService.RetrieveMultiple(query).Entities)
                {
                    return occurrence.GetAttributeValue<DateTime?>("cow_scheduledon");
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Whether a ready occurrence of the same series already waits, so a second one is not
        /// stacked against it.</summary>
        private static bool SeriesAlreadyPending(cow_backgroundoperation previous, string name, IOrganizationService orgService)
        {
            var query = new QueryExpression("cow_backgroundoperation")
            {
                TopCount = 1,
                NoLock = true,
                ColumnSet = new ColumnSet("cow_backgroundoperationid")
            };

            query.Criteria.AddCondition("cow_name", ConditionOperator.Equal, name);
            query.Criteria.AddCondition("cow_type", ConditionOperator.Equal, previous.cow_Type?.Value ?? 0);
            query.Criteria.AddCondition("cow_repeated", ConditionOperator.Equal, true);
            // Only Ready occurrences block; a Started or finished one of the same series does not.
            query.Criteria.AddCondition("statuscode", ConditionOperator.Equal, JobQueue.StatusScheduled);
            query.Criteria.AddCondition("cow_backgroundoperationid", ConditionOperator.NotEqual, previous.Id);

            return orgService.RetrieveMultiple(query).Entities.Count > 0;
        }
    }
}
