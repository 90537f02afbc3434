using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// The Data Quality App roles and the privilege checks that decide whether a user may run
    /// admin or bulk actions.
    /// </summary>
    public static class DqaRoles
    {
        public const string AdminName = "Data Quality App - Admin";
        public const string AssistantReadName = "Data Quality App - AI Assistant Read";
        public const string AssistantCreateName = "Data Quality App - AI Assistant Create";
        public const string AssistantDeleteName = "Data Quality App - AI Assistant Delete";

        // Ids of the template roles the solution ships.
        public static readonly Guid Basic = new Guid("27490e41-efd7-e411-a03b-000c29cfba78");
        public static readonly Guid BulkOperations = new Guid("dd578adc-0b10-e711-a3af-000c29f5defe");
        public static readonly Guid Admin = new Guid("7e0c7d77-4ef9-e411-a315-000c29cfba78");

        // The AI Assistant roles, one per tier.
        public static readonly Guid AssistantRead = new Guid("a1075bd1-41a6-f111-b8de-70a8a52ed4ab");
        public static readonly Guid AssistantCreate = new Guid("b0075bd1-41a6-f111-b8de-70a8a52ed4ab");
        public static readonly Guid AssistantDelete = new Guid("bc075bd1-41a6-f111-b8de-70a8a52ed4ab");

        // Both must be held for the user to count as an admin.
        public static readonly string[] AdminPrivileges =
            { "prvCreatecow_dqasetting", "prvWritecow_dqasetting" };

        /// <summary>
        /// Whether the user holds every admin privilege through at least one role.
        /// </summary>
        public static bool IsAdmin(IOrganizationService system, Guid userId)
        {
            try
            {
                // Each privilege is checked on its own, so the two may come from different roles.
                // Missing either one fails.
                return AdminPrivileges.All(name =>
                {
                    var response = system.Execute(new OrganizationRequest("RetrieveUserPrivilegeByPrivilegeName")
                    {
                        ["PrivilegeName"] = name,
                        ["UserId"] = userId
                    });
                    var rolePrivileges = response.Results.Contains("RolePrivileges")
                        ? response.Results["RolePrivileges"] as Microsoft.Crm.Sdk.Messages.RolePrivilege[]
                        : null;
                    // Any role that grants the privilege counts, whatever its depth.
                    return rolePrivileges != null && rolePrivileges.Length > 0;
                });
            }
            catch (Exception)
            {
                // Any failure of the privilege request reads as "not admin" instead of surfacing
                // as an error.
                return false;
            }
        }

        /// <summary>
        /// Admins pass; otherwise the Bulk Operations role must be among the user's root roles,
        /// assigned directly or through a team.
        /// </summary>
        public static bool IsAdminOrBulkOperator(IOrganizationService system, Guid userId)
        {
            // An empty user id is refused before any query runs.
            if (userId == Guid.Empty) return false;
            if (IsAdmin(system, userId)) return true;
            try
            {
                // AssignedRootRoles maps each role to its root, so a business-unit copy of the
                // template role matches this id.
                return AssignedRootRoles(system, userId).Contains(BulkOperations);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void RequireAdmin(IOrganizationService system, Guid userId, string what)
        {
            // The empty-id check happens here because IsAdmin itself does not test for it.
            if (userId == Guid.Empty || !IsAdmin(system, userId))
                throw new InvalidPluginExecutionException(
                    $"{what} needs the Data Quality App - Admin role.");
        }

        public static void RequireAdminOrBulkOperator(IOrganizationService system, Guid userId, string what)
        {
            if (!IsAdminOrBulkOperator(system, userId))
                throw new InvalidPluginExecutionException(
                    $"{what} needs the Data Quality App - Admin or Data Quality App - Bulk Operations role.");
        }

        public enum AssistantTier { Read, Create, Delete }

        /// <summary>
        /// The assistant tiers the given root role ids grant.
        /// </summary>
        public static HashSet<AssistantTier> AssistantTiers(IEnumerable<Guid> rootRoleIds)
        {
            var tiers = new HashSet<AssistantTier>();
            // Null input gives an empty set, unknown ids are ignored, and each id grants at most
            // one tier.
            foreach (var id in rootRoleIds ?? Enumerable.Empty<Guid>())
            {
                if (id == AssistantRead) tiers.Add(AssistantTier.Read);
                else if (id == AssistantCreate) tiers.Add(AssistantTier.Create);
                else if (id == AssistantDelete) tiers.Add(AssistantTier.Delete);
            }
            return tiers;
        }

        /// <summary>
        /// The user's roles as root role ids — direct assignments and team-assigned roles
        /// alike, mapping each to its parentrootroleid when it has one.
        /// </summary>
        public static List<Guid> AssignedRootRoles(IOrganizationService system, Guid userId)
        {
            var direct = new QueryExpression("role")
            {
                ColumnSet = new ColumnSet("roleid", "parentrootroleid")
            };
            direct.AddLink("systemuserroles", "roleid", "roleid")
                .LinkCriteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);
            var viaTeams = new QueryExpression("role")
            {
                ColumnSet = new ColumnSet("roleid", "parentrootroleid")
            };
            // Team path: role to teamroles to teammembership, filtered on the user's membership.
            viaTeams.AddLink("teamroles", "roleid", "roleid")
                .AddLink("teammembership", "teamid", "teamid")
                .LinkCriteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);
            var rows = system.RetrieveMultiple(direct).Entities
                .Concat(system.RetrieveMultiple(viaTeams).Entities);
            // A role without a parent root is its own root. Distinct merges a role reached
            // directly and through teams, or through several teams.
            return rows
                .Select(r => r.GetAttributeValue<EntityReference>("parentrootroleid")?.Id ?? r.Id)
                .Distinct().ToList();
        }
    }
}
