using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Writes the outcome of a bulk job's run onto its target record.
    ///
    /// <para>The target is named by the job's type (<c>cow_phoneticmatchfield</c> for
    /// <c>cow_type = 181470002</c>, <c>cow_dataqualityrule</c> for <c>cow_type = 181470003</c> and
    /// <c>181470004</c>, <c>cow_dataqualityscoreconfig</c> for <c>cow_type = 181470005</c>); a job of any
    /// other type leaves all targets untouched. Every failure is swallowed, so a target that no longer
    /// exists is a silent no-op rather than an error.</para>
    /// </summary>
    public static class JobTargetProgress
    {
        // cow_bulkupdatestatus values.
        public const int Foreground = 181470000;
        public const int Running = 181470001;
        public const int Done = 181470002;
        public const int Failed = 181470003;
        public const int Queued = 181470004;

        // cow_type values of cow_backgroundoperation.
        private const int TypeFillPhonetic = 181470002;
        private const int TypeDqInitial = 181470003;
        private const int TypeDqScoreRecalc = 181470004;
        private const int TypeDqCalculation = 181470005;

        private static readonly System.Text.RegularExpressions.Regex ParametersEntity =
            new System.Text.RegularExpressions.Regex("\"entity\"\\s*:\\s*\"([^\"]+)\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Releases a job's target when its run ends: the target's status is set to failed when
        /// <paramref name="failed"/> is on and cleared otherwise, and its progress text is written when
        /// <paramref name="progress"/> is given (cut to 1000 characters).
        ///
        /// <para>Only a target whose status is running or queued is touched, and nothing is written while
        /// another open job for the same target is still running or due (see <see cref="AnotherJobOpen"/>).
        /// <paramref name="utcNow"/> defaults to the current UTC time.</para>
        /// </summary>
        public static void Release(IOrganizationService service, Entity job, bool failed, string progress,
            DateTime? utcNow = null)
        {
            try {
                if (service == null || job == null) return;
                // A job without cow_type reads as 0 and returns through the default branch.
                var type = job.GetAttributeValue<OptionSetValue>("cow_type")?.Value ?? 0;
                string targetEntity;
                string jobColumn;
                Guid targetId;
                switch (type) {
                    case TypeFillPhonetic:
                        targetEntity = "cow_phoneticmatchfield"; jobColumn = "cow_ddphoneticmatchid";
                        var phonetic = job.GetAttributeValue<EntityReference>(jobColumn);
                        if (phonetic == null) return;
                        targetId = phonetic.Id; break;
                    case TypeDqInitial:
                    case TypeDqScoreRecalc:
                        targetEntity = "cow_dataqualityrule"; jobColumn = "cow_dataqualityruleid";
                        var target = job.GetAttributeValue<EntityReference>(jobColumn);
                        if (target == null) return;   // no target
                        targetId = target.Id; break;
                    case TypeDqCalculation:
                        // the target is the entity's score configuration; the job names only its entity schema
                        targetEntity = "cow_dataqualityscoreconfig"; jobColumn = null;
                        // This takes the first "entity": "..." pair in the parameters text, with
                        // the key matched case-insensitively. The captured value is used exactly
                        // as written, with no JSON unescaping.
                        var entityMatch = ParametersEntity.Match(job.GetAttributeValue<string>("cow_parameters") ?? "");
                        if (!entityMatch.Success) return;
                        var configQuery = new QueryExpression(targetEntity) {
                            TopCount = 1, NoLock = true, ColumnSet = new ColumnSet(false)
                        };
                        configQuery.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, entityMatch.Groups[1].Value);
                        var config = service.RetrieveMultiple(configQuery).Entities;
                        Entity configEntity = null;
                        // This keeps the last row, and with TopCount 1 there is at most one.
                        foreach (var e in config) configEntity = e;
                        if (configEntity == null) return;  // no config for the entity, nothing to clear or report
                        targetId = configEntity.Id; break;
                    default:
                        // duplicate detection or an unknown type — no target
                        return;
                }

                var currentQuery = new QueryExpression(targetEntity) {
                    TopCount = 1, NoLock = true, ColumnSet = new ColumnSet("cow_bulkupdatestatus")
                };
                // The key column is the target's logical name followed by id.
                currentQuery.Criteria.AddCondition(targetEntity + "id", ConditionOperator.Equal, targetId);
                var current = service.RetrieveMultiple(currentQuery).Entities;
                Entity existing = null;
                foreach (var e in current) existing = e;
                // A target that was not found gives a null status and returns below.
                var currentStatus = existing?.GetAttributeValue<OptionSetValue>("cow_bulkupdatestatus")?.Value;
                // A Foreground, Done or Failed status, or no status at all, is left as is. A
                // release only takes back a status that a run set.
                if (currentStatus != Running && currentStatus != JobTargetProgress.Queued) return;

                // This is checked before writing so the shared status is not cleared while another
                // job still works on the same target.
                if (AnotherJobOpen(service, job, type, jobColumn, targetId, utcNow ?? DateTime.UtcNow)) return;

                var update = new Entity(targetEntity, targetId);
                // Null clears the status. Done is never written here.
                update["cow_bulkupdatestatus"] = failed ? new OptionSetValue(Failed) : null;
                // Null progress leaves the column unchanged. Longer text keeps its first 1000
                // characters.
                if (progress != null) update["cow_bulkupdateprogress"] = progress.Length > 1000 ? progress.Substring(0, 1000) : progress;
                var req = new UpdateRequest { Target = update };
                // This skips custom plugins on the target update, which needs a privilege the
                // caller may lack. If the request fails for any reason, a plain Update retries
                // with plugins running. A failure there is swallowed by the outer catch.
                req.Parameters["BypassCustomPluginExecution"] = true;
                try { service.Execute(req); }
                catch (Exception) { service.Update(update); }
            }
            catch (Exception) {
                // Progress reporting never fails a job.
            }
        }

        /// <summary>
        /// True when another background job than <paramref name="job"/>, of a type that sets the same
        /// target status, is running or due now. Matches on the target lookup when
        /// <paramref name="jobColumn"/> is given, otherwise on the entity named in the job's parameters.
        /// </summary>
        private static bool AnotherJobOpen(IOrganizationService service, Entity job, int type, string jobColumn,
            Guid targetId, DateTime utcNow)
        {
            var query = new QueryExpression("cow_backgroundoperation") { TopCount = 1, NoLock = true, ColumnSet = new ColumnSet(false) };
            // The job being released is excluded so it cannot hold itself open.
            query.Criteria.AddCondition("cow_backgroundoperationid", ConditionOperator.NotEqual, job.Id);
            query.Criteria.AddCondition("cow_type", ConditionOperator.In, TypesSettingTheSameFlag(type));
            var live = new FilterExpression(LogicalOperator.Or);
            // A job is open when its statuscode equals 181470001 or JobQueue.DueNow matches it at
            // utcNow.
            live.AddCondition("statuscode", ConditionOperator.Equal, JobQueue.StatusInProgress);
            live.AddFilter(JobQueue.DueNow(utcNow));
            query.Criteria.AddFilter(live);
            if (jobColumn != null) query.Criteria.AddCondition(jobColumn, ConditionOperator.Equal, targetId);
            else {
                // This is reached only for the score calculation type, which has already returned
                // when no entity matched, so the group is filled. The condition matches any job
                // whose parameters contain the quoted name anywhere, not only under the entity
                // key.
                var entity = ParametersEntity.Match(job.GetAttributeValue<string>("cow_parameters") ?? "").Groups[1].Value;
                query.Criteria.AddCondition("cow_parameters", ConditionOperator.Like, "%\"" + entity + "\"%");
            }
            // TopCount 1 is enough, since any single row means an open job.
            return service.RetrieveMultiple(query).Entities.Count > 0;
        }

        /// <summary>
        /// The job types that write the same target status as <paramref name="type"/>: the two data
        /// quality rule runs share one; other types keep their own.
        /// </summary>
        private static object[] TypesSettingTheSameFlag(int type)
        {
            // This returns object[] so AddCondition spreads it into separate In values; an int[]
            // would arrive as one value. Both rule runs write the status of cow_dataqualityrule.
            return type == TypeDqInitial || type == TypeDqScoreRecalc
                ? new object[] { TypeDqInitial, TypeDqScoreRecalc }
                : new object[] { type };
        }
    }
}
