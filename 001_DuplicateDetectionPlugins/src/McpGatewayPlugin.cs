/*
 * Exposes one Dataverse custom action that takes a string Action, plus optional Payload, Operation
 * and Request inputs, and writes its result to the Response output parameter. Execute looks up the
 * caller's assistant roles once and then dispatches on Action. Each branch parses its own input,
 * checks the role it needs with Require, and only then writes to Dataverse. Op calls go through
 * the duplicate detection operation pipeline; delete, update and job write directly through
 * ctx.OrganizationService. The role lookup and the job-type probe use the system service.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using DqaRoles = DuplicateDetection.Plugins.Helpers.DqaRoles;
using JsonConvert = DuplicateDetection.Plugins.Helpers.JsonConvert;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// cow_McpExecute - the gateway backing DQA's MCP assistant over Dataverse
    /// (Action, Payload?, Operation?, Request? -> Response?). Four actions:
    ///  - op: a duplicate operation through the cow_duplicatedetectionoperation pipeline;
    ///  - delete: removal of an administration record of the types listed in DeletableEntities;
    ///  - update: a small set of allowed state and status updates;
    ///  - job: creation of a background job.
    /// Gated by the DQA AI Assistant roles: reads take any tier, writes need Create, merges and record removal need Delete.
    /// </summary>
    public class McpGatewayPlugin : IPlugin
    {
        /// <summary>
        /// These names are matched case-insensitively against the set built by GetDqaRoles and are
        /// quoted in denial messages.
        /// </summary>
        private const string ReadRole = "Data Quality App - AI Assistant Read";
        private const string CreateRole = "Data Quality App - AI Assistant Create";
        private const string DeleteRole = "Data Quality App - AI Assistant Delete";

        /// <summary>
        /// Operations in this set, and any operation whose name starts with "get_", need only some
        /// assistant role. Operations found in no set default to the Create role.
        /// </summary>
        private static readonly HashSet<string> ReadOps = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "get_license_status", "licence_status", "can_run_bulk_as_system_user", "duplicate_rule_health",
            "duplicate_rule_estimate", "duplicate_rule_outcomes", "data_quality_rule_health", "data_quality_rule_preview",
            "duplicate_result_summary", "duplicate_result_sets", "duplicate_set_details", "duplicate_match_alternatives",
            "duplicate_run_list", "job_list", "job_details", "phonetic_field_list", "translation_list",
            "rule_bundle_starters", "get_labels_for_area", "get_localized_attribute_names",
        };

        /// <summary>
        /// Operations in this set need the Delete role. Membership is checked before the read
        /// rules, so a name here always needs Delete.
        /// </summary>
        private static readonly HashSet<string> DeleteOps = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "merge", "merge_bulk", "records_delete", "delete_record", "licence_apply",
            "mark_result_merged", "manual_merge_finalize", "update_license_code",
        };

        /// <summary>
        /// For these operations the needed role depends on the target job: a job whose type is
        /// BulkMergeJobType needs Delete.
        /// </summary>
        private static readonly HashSet<string> JobRunOps = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "job_retry", "job_start",
        };

        /// <summary>
        /// Maps each entity that the delete action accepts to the role it requires. The field entry
        /// is handled separately in ExecuteDelete, which accepts either Create or Delete for it.
        /// </summary>
        private static readonly Dictionary<string, string> DeletableEntities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "cow_duplicatedetectionfield", CreateRole },
            { "cow_duplicatedetectionrule", DeleteRole },
            { "cow_dataqualityrule", DeleteRole },
            { "cow_phoneticmatchfield", DeleteRole },
        };

        // cow_backgroundoperation.cow_Type OptionSet value for cow_BackgroundOperationTypes.Merge.
        public const int BulkMergeJobType = 181470001;

        public void Execute(IServiceProvider serviceProvider)
        {
            // The context is built once and shared by every branch for input, services and
            // outputs.
            var ctx = new PluginContext(serviceProvider);

            var action = GetInput(ctx, "Action");
            if (string.IsNullOrWhiteSpace(action))
            {
                throw new InvalidPluginExecutionException("cow_McpExecute: the Action parameter is required (op | delete | job).");
            }

            // the assistant roles held by the initiating user
            var roles = GetDqaRoles(ctx);

            // Action is trimmed and lowercased, so " OP " dispatches as "op". The roles are
            // fetched before this switch, even for an unknown action.
            switch (action.Trim().ToLowerInvariant())
            {
                case "op":
                    ExecuteOperation(ctx, roles);
                    break;

                case "delete":
                    ExecuteDelete(ctx, roles);
                    break;

                case "update":
                    ExecuteUpdate(ctx, roles);
                    break;

                case "job":
                    ExecuteJob(ctx, roles);
                    break;

                default:
                    throw new InvalidPluginExecutionException($"cow_McpExecute: unknown Action '{action}'.");
            }
        }

        /// <summary>
        /// Works out the needed role from the operation name, builds an operation record, and
        /// either creates it (for merges) or runs it inline and returns its response. For example,
        /// "job_list" needs Read, "merge" needs Delete, and an unlisted "rule_save" needs Create.
        /// </summary>
        private void ExecuteOperation(PluginContext ctx, HashSet<string> roles)
        {
            var operation = GetInput(ctx, "Operation");
            if (string.IsNullOrWhiteSpace(operation))
            {
                throw new InvalidPluginExecutionException("cow_McpExecute op: the Operation parameter is required.");
            }

            string neededRole = DeleteOps.Contains(operation) ? DeleteRole
                : (ReadOps.Contains(operation) || operation.StartsWith("get_", StringComparison.OrdinalIgnoreCase)) ? ReadRole
                : CreateRole;
            // Request is parsed here only to find the job's type. When JobType cannot resolve it,
            // the result is null, the comparison fails, and the role stays Create.
            if (JobRunOps.Contains(operation) && JobType(ctx, GetInput(ctx, "Request")) == BulkMergeJobType)
            {
                neededRole = DeleteRole; // retrying/starting a merge job is the same merge as running one
            }
            Require(roles, neededRole);

            // The same entity serves both paths. The Guid is assigned here because the inline path
            // never saves the record and still needs an id.
            var entity = new cow_duplicatedetectionoperation
            {
                cow_duplicatedetectionoperationId = Guid.NewGuid(),
                cow_operation = operation,
                cow_Request = GetInput(ctx, "Request"),
            };

            // merges are created as operation records instead of being processed inline
            if (DeleteOps.Contains(operation) && (operation == "merge" || operation == "merge_bulk"))
            {
                ctx.OrganizationService.Create(entity);
                // The response is a fixed "OK"; any merge outcome ends up on the created record,
                // not in this output.
                ctx.ExecutionContext.OutputParameters["Response"] = "OK";
                return;
            }

            // other operations run inline through the operation pipeline
            var flow = new DuplicateDetectionOperationPreCreate { ForcePreOperationsProcessing = true };
            flow.Execute(ctx, entity);

            ctx.ExecutionContext.OutputParameters["Response"] = entity.cow_Response;
        }

        // Deletes an administration record of a type listed in DeletableEntities, gated by the role listed for it.
        private void ExecuteDelete(PluginContext ctx, HashSet<string> roles)
        {
            // The payload must split on '|' into exactly two parts with a parsable Guid second,
            // for example "cow_dataqualityrule|<guid>". A missing payload becomes "" and fails
            // this check.
            var payload = (GetInput(ctx, "Payload") ?? "").Split('|');
            if (payload.Length != 2 || !Guid.TryParse(payload[1], out Guid id))
            {
                throw new InvalidPluginExecutionException("cow_McpExecute delete: Payload must be 'entity|id'.");
            }
            // The name is lowercased so that the dictionary lookup and the field comparison below
            // both match the exact keys.
            var entityName = payload[0].Trim().ToLowerInvariant();
            if (!DeletableEntities.TryGetValue(entityName, out var neededRole))
            {
                throw new InvalidPluginExecutionException($"cow_McpExecute delete: '{entityName}' is not deletable through the gateway.");
            }
            // a rule field comparison needs the Create or the Delete role
            if (entityName == "cow_duplicatedetectionfield")
            {
                // With this rule, a user holding only the Delete role can still remove a field
                // comparison.
                if (!roles.Contains(CreateRole) && !roles.Contains(DeleteRole))
                    throw new InvalidPluginExecutionException($"DQA access denied: deleting a rule field comparison requires the '{CreateRole}' or '{DeleteRole}' security role.");
            }
            else
            {
                Require(roles, neededRole);
            }
            ctx.OrganizationService.Delete(entityName, id);
            ctx.ExecutionContext.OutputParameters["Response"] = "OK";
        }

        // Targeted updates: cancel a background job | activate/deactivate a duplicate rule | mark a bulk result
        // or bulk duplicate merged | put a data quality rule back to waiting for the background service. Anything else is refused.
        private void ExecuteUpdate(PluginContext ctx, HashSet<string> roles)
        {
            // Expects exactly three '|'-separated parts: entity, Guid id, and an operation that is
            // trimmed and lowercased. Only the listed attributes are set on the new Entity, so the
            // update leaves every other column unchanged.
            var payload = (GetInput(ctx, "Payload") ?? "").Split('|');
            if (payload.Length != 3 || !Guid.TryParse(payload[1], out Guid id))
            {
                throw new InvalidPluginExecutionException("cow_McpExecute update: Payload must be 'entity|id|operation'.");
            }
            var entityName = payload[0].Trim().ToLowerInvariant();
            var operation = payload[2].Trim().ToLowerInvariant();
            var entity = new Entity(entityName) { Id = id };
            // Each case is guarded by an entity name. For example, "activate" on
            // cow_dataqualityrule matches no case and reaches the refusal in default.
            switch (operation)
            {
                case "cancel" when entityName == "cow_backgroundoperation":
                    Require(roles, CreateRole);
                    // State and status are always set together so that the job record gets a
                    // consistent pair.
                    entity["statecode"] = new OptionSetValue(JobQueue.StateInactive);
                    entity["statuscode"] = new OptionSetValue(Operations.BackgroundJobOperations.StatusCanceled);
                    break;

                case "activate" when entityName == "cow_duplicatedetectionrule":
                    Require(roles, CreateRole);
                    entity["statecode"] = new OptionSetValue((int)cow_duplicatedetectionruleState.Active);
                    // The status value is paired with the Active state set on the line above;
                    // deactivate uses 2 with Inactive.
                    entity["statuscode"] = new OptionSetValue(1);
                    break;

                case "deactivate" when entityName == "cow_duplicatedetectionrule":
                    Require(roles, CreateRole);
                    entity["statecode"] = new OptionSetValue((int)cow_duplicatedetectionruleState.Inactive);
                    entity["statuscode"] = new OptionSetValue(2);
                    break;

                case "mark_merged" when entityName == "cow_duplicatedetectionbulkresult" || entityName == "cow_duplicatedetectionbulkduplicate":
                    Require(roles, DeleteRole); // a merge is as destructive as the merge action itself
                    entity["cow_merged"] = true;
                    break;

                // the bulk update status returns to waiting so the background service picks the rule up again
                case "dq_waiting" when entityName == "cow_dataqualityrule":
                    Require(roles, CreateRole);
                    // Both the status and the human-readable progress text are reset, so the rule
                    // shows as queued again.
                    entity["cow_bulkupdatestatus"] = new OptionSetValue(JobTargetProgress.Queued); // waiting for the background service
                    entity["cow_bulkupdateprogress"] = "Waiting for the background service to pick up the job";
                    break;

                default:
                    throw new InvalidPluginExecutionException($"cow_McpExecute update: '{operation}' on '{entityName}' is not an allowed update.");
            }
            // The update runs only after a case has matched and its role check has passed; default
            // throws before reaching here.
            ctx.OrganizationService.Update(entity);
            ctx.ExecutionContext.OutputParameters["Response"] = "OK";
        }

        // Creates a cow_BackgroundOperation from a '###'-separated payload. Repeating a Merge job is refused.
        private void ExecuteJob(PluginContext ctx, HashSet<string> roles)
        {
            // The count of 12 caps the split: p[11] keeps any further "###". Fewer than 12 parts
            // is rejected, so empty fields must still be delimited, which takes eleven separators.
            // The layout is type, name, scheduled-on, repetition value, repetition type, four
            // lookup ids, record ids filter, view id, and parameters.
            var p = (GetInput(ctx, "Payload") ?? "").Split(new[] { "###" }, 12, StringSplitOptions.None);
            if (p.Length < 12 || !int.TryParse(p[0], out int type))
            {
                throw new InvalidPluginExecutionException("cow_McpExecute job: invalid Payload.");
            }
            // The role depends only on the numeric type in p[0], checked before any other field is
            // read.
            Require(roles, type == BulkMergeJobType ? DeleteRole : CreateRole); // a merge is as destructive as the merge action

            var job = new Entity("cow_backgroundoperation");
            // A blank name falls back to a fixed label, so the job always has a name.
            job["cow_name"] = string.IsNullOrWhiteSpace(p[1]) ? "Background job (via MCP)" : p[1];
            job["cow_type"] = new OptionSetValue(type);
            if (!string.IsNullOrWhiteSpace(p[2]))
            {
                // A time with no offset is taken as UTC, and one with an offset is converted to
                // UTC. A malformed date throws from DateTime.Parse.
                job["cow_scheduledon"] = DateTime.Parse(p[2], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
            }
            // Repetition is set only when both numbers parse and the value is positive. For
            // example, "15" and a repetition type value make the job repeat, while "0" or "" leave
            // it one-shot; the repetition type value is stored as given.
            if (int.TryParse(p[3], out int repValue) && int.TryParse(p[4], out int repType) && repValue > 0)
            {
                if (type == BulkMergeJobType) throw new InvalidPluginExecutionException("cow_McpExecute job: a merge cannot repeat - repeat the detection and let its automatic merge follow it.");
                job["cow_repeated"] = true;
                job["cow_repetitionvalue"] = repValue;
                job["cow_repetitiontype"] = new OptionSetValue(repType);
            }
            // A blank or non-Guid id in any of these four slots leaves that lookup unset instead
            // of failing.
            AddLookup(job, "cow_duplicatedetectionruleid", cow_duplicatedetectionrule.EntityLogicalName, p[5]);
            AddLookup(job, "cow_dataqualityruleid", cow_DataQualityRule.EntityLogicalName, p[6]);
            AddLookup(job, "cow_ddphoneticmatchid", cow_PhoneticMatchField.EntityLogicalName, p[7]);
            AddLookup(job, "cow_bulkoperationid", cow_duplicatedetectionbulkoperation.EntityLogicalName, p[8]);
            if (!string.IsNullOrWhiteSpace(p[9])) job["cow_recordidsfilter"] = p[9];
            if (!string.IsNullOrWhiteSpace(p[10])) job["cow_filteringviewid"] = p[10];
            if (!string.IsNullOrWhiteSpace(p[11])) job["cow_parameters"] = p[11];

            var id = ctx.OrganizationService.Create(job);
            // The new job id is returned as a string in Response.
            ctx.ExecutionContext.OutputParameters["Response"] = id.ToString();
        }

        // the names of the assistant roles the initiating user holds
        private HashSet<string> GetDqaRoles(PluginContext ctx)
        {
            // Translates each assistant tier reported by DqaRoles into the matching role name, for
            // use by Require.
            var names = new Dictionary<DqaRoles.AssistantTier, string>
            {
                { DqaRoles.AssistantTier.Read, ReadRole }, { DqaRoles.AssistantTier.Create, CreateRole }, { DqaRoles.AssistantTier.Delete, DeleteRole },
            };
            // The roles assigned to the initiating user are read through the system service, so
            // the lookup works whatever the caller's own read rights.
            return new HashSet<string>(
                DqaRoles.AssistantTiers(DqaRoles.AssignedRootRoles(ctx.OrganizationServiceAsSystem, ctx.ExecutionContext.InitiatingUserId)).Select(t => names[t]),
                StringComparer.OrdinalIgnoreCase);
        }

        private static void Require(HashSet<string> roles, string neededRole)
        {
            // An empty set is refused first, so even read-only operations need some assistant
            // role.
            if (roles.Count == 0)
            {
                throw new InvalidPluginExecutionException($"DQA access denied: this action requires a DQA security role ('{ReadRole}', '{CreateRole}', or '{DeleteRole}') and the user has none. An administrator assigns roles in the Power Platform admin center.");
            }
            // ReadRole is met by any role at all, so {Create} can run reads. Other roles must be
            // held exactly: {Read, Create} asking for Delete is refused with "'Read' and 'Create'"
            // listed.
            if (neededRole != ReadRole && !roles.Contains(neededRole))
            {
                throw new InvalidPluginExecutionException($"DQA access denied: this action requires the '{neededRole}' security role; the user holds {string.Join(" and ", roles.Select(r => $"'{r}'"))}.");
            }
        }

        /// <summary>
        /// Returns the cow_type of the job named by Request's JobId, or null when the JSON fails to
        /// parse, JobId is not a Guid, the retrieve fails, or the type is empty.
        /// </summary>
        private static int? JobType(PluginContext ctx, string request)
        {
            BackgroundJobActionRequest parsed = null;
            try
            {
                parsed = JsonConvert.DeserializeObject<BackgroundJobActionRequest>(request ?? "{}");
            }
            catch (Exception) { }
            if (parsed == null || !Guid.TryParse(parsed.JobId, out Guid id)) return null;
            try
            {
                // The system service is used so that the role decision does not depend on whether
                // the caller can read the job.
                return ctx.OrganizationServiceAsSystem.Retrieve(cow_backgroundoperation.EntityLogicalName, id, new ColumnSet("cow_type"))
                    .GetAttributeValue<OptionSetValue>("cow_type")?.Value;
            }
            catch (Exception) { return null; }
        }

        private static void AddLookup(Entity job, string attribute, string targetEntity, string rawId)
        {
            // IsNullOrWhiteSpace already rules out blanks, and TryParse drops anything that is not
            // a Guid.
            if (!string.IsNullOrWhiteSpace(rawId) && Guid.TryParse(rawId, out Guid id))
            {
                job[attribute] = new EntityReference(targetEntity, id);
            }
        }

        private string GetInput(PluginContext ctx, string key)
        {
            // Returns null when the key is absent or its value is not a string, which callers
            // treat as a missing input.
            return ctx.ExecutionContext.InputParameters.Contains(key) ? ctx.ExecutionContext.InputParameters[key] as string : null;
        }
    }
}
