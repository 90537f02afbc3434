using System;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Converts job date/time values between UTC and a local time domain, typically the
    /// <c>timezonecode</c> of the user a job is scoped to.
    ///
    /// <para>UTC results are returned as <see cref="DateTimeKind.Utc"/>, local results as
    /// <see cref="DateTimeKind.Unspecified"/> (never <see cref="DateTimeKind.Local"/>, so the machine's own
    /// time zone never takes part in a conversion).</para>
    /// </summary>
    public class JobClock
    {
        /// <summary>
        /// A clock whose local domain is UTC itself: both directions only tag the value as UTC.
        /// </summary>
        public static readonly JobClock Utc = new JobClock(
            d => DateTime.SpecifyKind(d, DateTimeKind.Utc), d => DateTime.SpecifyKind(d, DateTimeKind.Utc));

        private readonly Func<DateTime, DateTime> toLocal;
        private readonly Func<DateTime, DateTime> toUtc;

        public JobClock(Func<DateTime, DateTime> toLocal, Func<DateTime, DateTime> toUtc)
        {
            this.toLocal = toLocal ?? throw new ArgumentNullException(nameof(toLocal));
            this.toUtc = toUtc ?? throw new ArgumentNullException(nameof(toUtc));
        }

        /// <summary>UTC &rarr; this clock's local domain.</summary>
        public DateTime ToLocal(DateTime utc)
        {
            // The input is tagged UTC whatever its kind, because TimeZoneInfo.ConvertTimeFromUtc
            // rejects a Local value. The result is tagged Unspecified so it is never read in the
            // machine's zone.
            return DateTime.SpecifyKind(toLocal(DateTime.SpecifyKind(utc, DateTimeKind.Utc)), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// This clock's local domain &rarr; UTC.
        ///
        /// <para>Except for <see cref="Utc"/>, the result is converted back to local time; when that lands
        /// earlier than <paramref name="local"/> by less than a day, the difference is added to the result,
        /// so the returned instant never lies before the requested local time.</para>
        /// </summary>
        public DateTime ToUtc(DateTime local)
        {
            // The caller's kind is dropped and the value is read as a wall time in this clock's
            // domain. An Unspecified kind is accepted by TimeZoneInfo.ConvertTimeToUtc for any
            // zone.
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            var utc = DateTime.SpecifyKind(toUtc(local), DateTimeKind.Utc);
            // This is a reference check, so only the shared Utc instance skips the round trip.
            if (this == Utc) return utc;
            // This check costs a second conversion. Example: 02:30 is requested and the result
            // reads back as 01:30, so one hour is lost and added. A negative or day-long
            // difference is left as is.
            var lost = local - ToLocal(utc);
            if (lost > TimeSpan.Zero && lost < TimeSpan.FromDays(1)) utc += lost;
            return utc;
        }

        /// <summary>
        /// A clock over the given .NET time zone. A local time that does not exist in the zone is moved
        /// one hour forward before it is converted to UTC.
        /// </summary>
        public static JobClock From(TimeZoneInfo zone)
        {
            return new JobClock(
                utc => TimeZoneInfo.ConvertTimeFromUtc(utc, zone),
                local =>
                {
                    // ConvertTimeToUtc throws on a time inside a skipped gap, so such a time is
                    // moved a fixed hour. For example, 02:30 becomes 03:30.
                    if (zone.IsInvalidTime(local)) local = local.AddHours(1);
                    return TimeZoneInfo.ConvertTimeToUtc(local, zone);
                });
        }

        /// <summary>
        /// The clock for a job: conversions through the platform's
        /// <see cref="LocalTimeFromUtcTimeRequest"/> / <see cref="UtcTimeFromLocalTimeRequest"/>, bound to
        /// the <c>timezonecode</c> of the user the job is scoped to; <see cref="Utc"/> when there is no
        /// service or scoped user, the user has no <c>timezonecode</c>, or the lookup fails.
        /// </summary>
        public static JobClock For(IOrganizationService service, Entity job)
        {
            try {
                var userId = JobQueue.ScopeUserId(job);
                if (service == null || userId == null) return Utc;
                var query = new QueryExpression("usersettings") {
                    TopCount = 1, NoLock = true, ColumnSet = new ColumnSet("timezonecode")
                };
                query.Criteria.AddCondition("systemuserid", ConditionOperator.Equal, new Guid(userId));
                var user = service.RetrieveMultiple(query).Entities.FirstOrDefault();
                var zone = user?.GetAttributeValue<int?>("timezonecode");
                if (zone == null) return Utc;
                // Each conversion is a later service call made outside this try. Its failures
                // reach the caller of ToLocal or ToUtc instead of falling back to Utc.
                return new JobClock(
                    utc => (service.Execute(new LocalTimeFromUtcTimeRequest { TimeZoneCode = zone.Value, UtcTime = utc }) as LocalTimeFromUtcTimeResponse).LocalTime,
                    local => (service.Execute(new UtcTimeFromLocalTimeRequest { TimeZoneCode = zone.Value, LocalTime = local }) as UtcTimeFromLocalTimeResponse).UtcTime);
            }
            catch (Exception) { return Utc; }
        }
    }
}
