using System;
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// The job queue's columns and values, its order, the dates stamped on jobs and the schedule
    /// of repeated jobs.
    /// </summary>
    public static class JobQueue
    {
        public const string StartedOn = "cow_startedon";

        public const string FinishedOn = "cow_finishedon";

        public const string DueOn = "cow_dueon";

        public const string Priority = "cow_priority";

        public const int RunNext = 1;

        /// <summary>Keep in step with cow_backgroundoperation_statuscode: "Ready" is the runnable
        /// status of a job; "Started" is the status of one that runs.</summary>
        public const int StatusScheduled = 1;

        public const int StatusInProgress = 181470001;

        /// <summary>Keep in step with cow_backgroundoperationState: "Inactive" is the state of a finished job.</summary>
        public const int StateInactive = 1;

        /// <summary>Keep in step with cow_backgroundoperation_cow_RepetitionType.</summary>
        public const int RepeatMinutes = 181470000;
        public const int RepeatHours = 181470001;
        public const int RepeatDays = 181470002;
        public const int RepeatMonths = 181470003;

        /// <summary>How long a running job may go without a change before it no longer counts as live.</summary>
        public const int StalledAfterMinutes = 60;

        public const int AbandonedAfterMinutes = 180;

        /// <summary>The queue order: highest priority first, then the earliest due time, then the oldest job.</summary>
        public static void ApplyOrder(QueryExpression query)
        {
            // Any order already on the query is removed, so the queue order is always exactly
            // these three keys.
            query.Orders.Clear();
            query.AddOrder(Priority, OrderType.Descending);
            query.AddOrder(DueOn, OrderType.Ascending);
            query.AddOrder("createdon", OrderType.Ascending);
        }

        /// <summary>Ready rows whose scheduled time is blank or has arrived.</summary>
        public static FilterExpression DueNow(DateTime utcNow)
        {
            var filter = new FilterExpression(LogicalOperator.And);
            filter.AddCondition("statuscode", ConditionOperator.Equal, StatusScheduled);

            var due = new FilterExpression(LogicalOperator.Or);
            due.AddCondition("cow_scheduledon", ConditionOperator.Null);
            // A job scheduled for exactly now is already due.
            due.AddCondition("cow_scheduledon", ConditionOperator.LessEqual, utcNow);
            filter.AddFilter(due);

            return filter;
        }

        /// <summary>Fills the due time from the scheduled time and stamps the start and finish dates
        /// once, unless the caller named them.</summary>
        public static void Stamp(Entity target, Entity current, bool isCreate, DateTime utcNow)
        {
            // A job is due when it is scheduled, else now; one moved to a later time gives up its priority.
            if (!target.Contains(DueOn) && (isCreate || target.Contains("cow_scheduledon")))
            {
                var scheduled = target.GetAttributeValue<DateTime?>("cow_scheduledon");
                // An update that clears the scheduled time makes the job due now.
                target[DueOn] = scheduled ?? utcNow;
                // Only an update that moves the job into the future resets its priority to 0, and
                // only when the caller sets no priority itself.
                if (!isCreate && scheduled.HasValue && scheduled.Value > utcNow && !target.Contains(Priority))
                {
                    target[Priority] = 0;
                }
            }

            var status = target.GetAttributeValue<OptionSetValue>("statuscode")?.Value;
            var state = target.GetAttributeValue<OptionSetValue>("statecode")?.Value;

            // The start is stamped on entering "Started" only when neither the stored row nor the
            // caller has one.
            if (status == StatusInProgress && !Has(current, StartedOn) && !target.Contains(StartedOn))
            {
                target[StartedOn] = utcNow;
            }

            if (state == StateInactive && !Has(current, FinishedOn) && !target.Contains(FinishedOn))
            {
                // The finish is stamped on becoming inactive under the same once-only rule.
                target[FinishedOn] = utcNow;
            }
        }

        /// <summary>The system user a job belongs to: the owner, else whoever queued it. Null when neither
        /// is known.</summary>
        public static string ScopeUserId(Entity job)
        {
            var owner = job?.GetAttributeValue<EntityReference>("ownerid");
            // A team owner is skipped, and the job falls back to whoever created it.
            if (owner != null && owner.LogicalName == SystemUser.EntityLogicalName)
            {
                return owner.Id.ToString("D");
            }

            var queuedBy = job?.GetAttributeValue<EntityReference>("createdby");
            return queuedBy?.Id.ToString("D");
        }

        private static bool Has(Entity row, string column)
        {
            return row != null && row.GetAttributeValue<DateTime?>(column).HasValue;
        }

        public static DateTime? NextOccurrence(DateTime anchor, int repetitionType, int every, DateTime utcNow)
        {
            return NextOccurrence(anchor, repetitionType, every, utcNow, JobClock.Utc);
        }

        public static DateTime? NextOccurrence(DateTime anchor, int repetitionType, int every, DateTime utcNow, JobClock clock)
        {
            return NextOccurrence(anchor, repetitionType, every, utcNow, clock, null);
        }

        /// <summary>The first run of a repeated job after <paramref name="utcNow"/>, or null when the rule
        /// cannot repeat. Day and month rules step on the clock's local time and may take their time of day
        /// and day of month from an earlier occurrence.</summary>
        public static DateTime? NextOccurrence(DateTime anchor, int repetitionType, int every, DateTime utcNow, JobClock clock, DateTime? earlierOccurrence)
        {
            // A step of zero or less never repeats.
            if (every <= 0)
            {
                return null;
            }

            if (clock == null)
            {
                clock = JobClock.Utc;
            }

            if (repetitionType == RepeatDays || repetitionType == RepeatMonths)
            {
                var localAnchor = clock.ToLocal(anchor);
                var timeOfDay = localAnchor.TimeOfDay;
                var dayOfMonth = localAnchor.Day;

                // An earlier occurrence counts only when it lies before the anchor.
                if (earlierOccurrence.HasValue && earlierOccurrence.Value < anchor)
                {
                    var localEarlier = clock.ToLocal(earlierOccurrence.Value);

                    // The earlier time of day wins where it names the same instant as the anchor.
                    if (localEarlier.TimeOfDay != timeOfDay &&
                        Math.Abs((clock.ToUtc(localAnchor.Date + localEarlier.TimeOfDay) - anchor).TotalSeconds) < 1)
                    {
                        timeOfDay = localEarlier.TimeOfDay;
                    }

                    // A month rule cut short to the last day of a month goes back to its own day.
                    if (repetitionType == RepeatMonths && localEarlier.Day > dayOfMonth &&
                        dayOfMonth == DateTime.DaysInMonth(localAnchor.Year, localAnchor.Month))
                    {
                        dayOfMonth = localEarlier.Day;
                    }
                }

                var anchorDate = localAnchor.Date;
                var anchorMonth = new DateTime(localAnchor.Year, localAnchor.Month, 1);
                long step = 1;

                if (anchor < utcNow)
                {
                    if (repetitionType == RepeatDays)
                    {
                        // Skips ahead in whole steps: with an anchor ten days back and a step of
                        // three days, the first try is day 9, then day 12.
                        step = Math.Max(1L, (long)((utcNow - anchor).TotalDays / every));
                    }
                    else
                    {
                        var monthsBehind = (utcNow.Year - anchor.Year) * 12 + utcNow.Month - anchor.Month;
                        // Starts two steps short so month lengths cannot jump past the first run
                        // after now: fourteen months behind with a monthly step starts at step 12.
                        // The step is never below 1.
                        step = Math.Max(1, monthsBehind / every - 2);
                    }
                }

                // At most 1000 tries; null when none of them lands after now.
                for (var attempt = 0; attempt < 1000; attempt++, step++)
                {
                    var offset = step * every;
                    // These caps hold the offset at about ten thousand years, which also keeps the
                    // cast to int below safe.
                    if (repetitionType == RepeatMonths && offset > 120000L)
                    {
                        return null;
                    }

                    if (repetitionType == RepeatDays && offset > 3650000L)
                    {
                        return null;
                    }

                    DateTime local;
                    if (repetitionType == RepeatDays)
                    {
                        local = anchorDate.AddDays(offset) + timeOfDay;
                    }
                    else
                    {
                        var month = anchorMonth.AddMonths((int)offset);
                        local = new DateTime(month.Year, month.Month,
                            Math.Min(dayOfMonth, DateTime.DaysInMonth(month.Year, month.Month))) + timeOfDay;
                    }

                    // Marked UTC so the value is stored as a UTC instant.
                    var candidate = DateTime.SpecifyKind(clock.ToUtc(local), DateTimeKind.Utc);
                    if (candidate > utcNow)
                    {
                        return candidate;
                    }
                }

                return null;
            }

            TimeSpan interval;
            switch (repetitionType)
            {
                case RepeatMinutes:
                    interval = TimeSpan.FromMinutes(every);
                    break;
                case RepeatHours:
                    interval = TimeSpan.FromHours(every);
                    break;
                default:
                    return null;
            }

            // An anchor at or after now gives one interval past the anchor.
            if (anchor >= utcNow)
            {
                return anchor + interval;
            }

            // Whole intervals already passed: with an anchor at 10:00, now at 10:25 and a step of
            // 10 minutes, two have passed and the next run is 10:30.
            var passed = (utcNow - anchor).Ticks / interval.Ticks;
            var next = anchor + TimeSpan.FromTicks(interval.Ticks * (passed + 1L));
            return next > utcNow ? next : next + interval;
        }

        /// <summary>Whether a job changed recently enough to count as still running.</summary>
        public static bool IsLive(DateTime? lastChangeUtc, DateTime utcNow)
        {
            // A job with no recorded change never counts as live; one changed less than 60 minutes
            // ago does.
            return lastChangeUtc.HasValue && utcNow - lastChangeUtc.Value < TimeSpan.FromMinutes(StalledAfterMinutes);
        }

        public static string AbandonedMessage(int quietMinutes)
        {
            // Whole hours, rounded down and at least one: 180 quiet minutes give "3 hours", 59
            // give "an hour".
            var hours = Math.Max(1, quietMinutes / StalledAfterMinutes);
            return "The background service stopped while this job was running - nothing happened on it for "
                + (hours == 1 ? "an hour" : hours + " hours")
                + ", and no service has its saved progress, so it was marked failed. Retry it to run it again.";
        }
    }
}
