using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Text.RegularExpressions;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Who may merge a whole detection run (OperationType.MergeBulk), and what that merge is allowed to run.
    ///
    /// An administrator, or anyone holding the Data Quality App - Admin or Data Quality App - Bulk
    /// Operations role, may merge the run. Anyone else may only when the request names a bulk merge
    /// job of that very run which the caller owns (or the caller is an application user), and which is
    /// still active or whose run still has an active bulk merge; or when it names the run's rule and
    /// the caller owns or created the run, in which case the rule's saved auto-merge settings are run.
    /// </summary>
    public static class BulkMergeAccess
    {
        public const string Refusal = "Merging a whole detection run needs the Data Quality App - Admin or Data Quality App - Bulk Operations role.";

        /// <summary>The background operation type of a bulk merge job.</summary>
        const int BulkMergeJobType = 181470001;

        /// <summary>The request, when the caller may run it; otherwise Refusal is thrown.</summary>
        public static MergeBulkRequest Authorize(IOrganizationService system, Guid userId, MergeBulkRequest request)
        {
            // Refusal is checked last, so any route that grants access returns before the
            // exception is reached.
            if (request == null) return null;          // the endpoint's own validation reports it
            // Admins and bulk operators get their own request back unchanged, with every setting
            // they sent.
            if (DqaRoles.IsAdminOrBulkOperator(system, userId)) return request;
            // The job route also returns the caller's own request unchanged. An empty job id never
            // reaches the lookup.
            if (request.MergeJobId.HasValue && request.MergeJobId.Value != Guid.Empty
                && RunsForJob(system, userId, request.MergeJobId.Value, request.BulkOperationId)) return request;
            // The rule route never returns the caller's settings. It returns the rule's saved
            // ones, so a caller without a role cannot choose what the merge does.
            if (request.AutoMergeRuleId.HasValue && request.AutoMergeRuleId.Value != Guid.Empty)
            {
                var ruled = RuleAutoMerge(system, userId, request);
                if (ruled != null) return ruled;
            }
            throw new InvalidPluginExecutionException(Refusal);
        }

        /// <summary>
        /// Whether the job is a bulk merge job of this very run, owned by the caller (or the caller is an
        /// application user), and either still active itself or its run still has an active bulk merge job.
        /// </summary>
        static bool RunsForJob(IOrganizationService system, Guid userId, Guid jobId, Guid bulkOperationId)
        {
            var job = TryRetrieve(system, "cow_backgroundoperation", jobId,
                new ColumnSet("cow_type", "ownerid", "cow_bulkoperationid", "cow_parameters", "statecode"));
            // A job that is missing or unreadable comes back null here, so it is refused like a
            // job of another type.
            if (job == null || job.GetAttributeValue<OptionSetValue>("cow_type")?.Value != BulkMergeJobType) return false;
            // An empty run id never matches, even when the job names no run and JobRun also yields
            // empty.
            if (bulkOperationId == Guid.Empty || JobRun(job) != bulkOperationId) return false;
            var owner = job.GetAttributeValue<EntityReference>("ownerid")?.Id ?? Guid.Empty;
            if (userId != owner && !IsApplicationUser(system, userId)) return false;
            if (job.GetAttributeValue<OptionSetValue>("statecode")?.Value == 0) return true; // the job is still active
            // Only whether a match exists matters, so at most one row is read and it has no
            // columns.
            var merges = new QueryExpression("cow_backgroundoperation")                                                                                               // the job has ended - is a bulk merge of the run still active?
            {
                ColumnSet = new ColumnSet(false),
                TopCount = 1,
                NoLock = true
            };
            merges.Criteria.AddCondition("cow_type", ConditionOperator.Equal, BulkMergeJobType);
            merges.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            merges.Criteria.AddCondition("cow_bulkoperationid", ConditionOperator.Equal, bulkOperationId);
            return system.RetrieveMultiple(merges).Entities.Count > 0;
        }

        /// <summary>
        /// The run a merge job belongs to - the job's cow_bulkoperationid, else the BulkOperationId
        /// printed in the job's parameters.
        /// </summary>
        static Guid JobRun(Entity job)
        {
            var run = job.GetAttributeValue<EntityReference>("cow_bulkoperationid")?.Id ?? Guid.Empty;
            if (run != Guid.Empty) return run;
            // Used only when the lookup column is empty. The 36-character group must still pass
            // Guid.TryParse, so a string of 36 dashes falls through to empty.
            var match = Regex.Match(job.GetAttributeValue<string>("cow_parameters") ?? "", "\"BulkOperationId\"\\s*:\\s*\"([0-9a-fA-F-]{36})\"");
            return match.Success && Guid.TryParse(match.Groups[1].Value, out var id) ? id : Guid.Empty;
        }

        /// <summary>
        /// The request a rule's own merge of the run would send, else null (the run is not the rule's
        /// run, or the rule has no saved auto-merge settings or the caller neither owns nor created the run).
        /// </summary>
        static MergeBulkRequest RuleAutoMerge(IOrganizationService system, Guid userId, MergeBulkRequest request)
        {
            var run = TryRetrieve(system, "cow_duplicatedetectionbulkoperation", request.BulkOperationId, new ColumnSet("cow_duplicatedetectionruleid", "ownerid", "createdby"));
            // A run that has no rule gives a null id here, which never equals the requested rule.
            if (run == null || run.GetAttributeValue<EntityReference>("cow_duplicatedetectionruleid")?.Id != request.AutoMergeRuleId) return null;
            var createdBy = run.GetAttributeValue<EntityReference>("createdby");
            // Either the run's owner or its creator qualifies. Holding neither ends this route.
            if (run.GetAttributeValue<EntityReference>("ownerid")?.Id != userId && createdBy?.Id != userId) return null;
            var rule = TryRetrieve(system, "cow_duplicatedetectionrule", request.AutoMergeRuleId.Value, new ColumnSet("cow_automergeconfigured", "cow_automergesettings"));
            var stored = rule?.GetAttributeValue<string>("cow_automergesettings");
            // Both the configured flag and non-blank settings text are needed. A null flag counts
            // as not configured.
            return rule == null || !(rule.GetAttributeValue<bool?>("cow_automergeconfigured") ?? false) || string.IsNullOrWhiteSpace(stored) ? null : FromRuleSettings(stored, request);
        }

        /// <summary>
        /// The rule's settings exactly as the rule's own merge sends them - the run (BulkOperationId),
        /// the cache and the rule (taken from the caller, since the settings may not name them), and
        /// with no merge job.
        /// </summary>
        public static MergeBulkRequest FromRuleSettings(string stored, MergeBulkRequest call)
        {
            var settings = JsonConvert.DeserializeObject<MergeBulkRequest>(
                Regex.Replace(stored, "\"BulkOperationId\"\\s*:\\s*\"[^\"]*\"", "\"BulkOperationId\":\"" + call.BulkOperationId.ToString("D") + "\""));
            // Set again because the replace only rewrites a key that is present. Settings without
            // BulkOperationId would otherwise keep the default value.
            settings.BulkOperationId = call.BulkOperationId;
            settings.Cache = call.Cache;
            settings.AutoMergeRuleId = call.AutoMergeRuleId;
            // The rule's merge is never tied to a job the caller named.
            settings.MergeJobId = null;
            if (string.IsNullOrEmpty(settings.TargetPrimaryIdAttribute)) settings.TargetPrimaryIdAttribute = call.TargetPrimaryIdAttribute;
            return settings;
        }

        /// <summary>Whether the caller is an application user (a plug-in or flow running as one).</summary>
        static bool IsApplicationUser(IOrganizationService system, Guid userId)
        {
            var user = TryRetrieve(system, "systemuser", userId, new ColumnSet("applicationid"));
            // Only a non-empty applicationid counts. A missing column or Guid.Empty means an
            // ordinary user.
            return user?.Contains("applicationid") == true && user["applicationid"] is Guid id && id != Guid.Empty;
        }

        /// <summary>The record, or null when it cannot be read (the endpoint's own checks report a real problem).</summary>
        static Entity TryRetrieve(IOrganizationService system, string table, Guid id, ColumnSet columns)
        {
            // An empty id returns null without a service call.
            if (id == Guid.Empty) return null;
            // Not found, no access and every other failure all become null, which every caller
            // treats as a refusal.
            try { return system.Retrieve(table, id, columns); }
            catch (Exception) { return null; }
        }
    }
}
