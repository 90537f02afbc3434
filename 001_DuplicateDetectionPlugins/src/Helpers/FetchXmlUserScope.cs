using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// FetchXml filters that resolve to the executing user (the *-userid and my-records operators),
    /// and their re-pointing to another user. The executing user of a query from plugin code is
    /// not the job's owner, so scope-critical queries run on behalf of a user the caller names.
    /// </summary>
    public static class FetchXmlUserScope
    {
        // The *-userid* operators resolve to the executing user with no value attribute; they are
        // rewritten to the plain operator and given the scope user's own id.
        private static readonly Dictionary<string, string> UserOperators =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "eq-userid", "eq" }, { "ne-userid", "ne" },
                { "eq-useroruserteams", "eq" }, { "eq-useroruserhierarchy", "eq" },
                { "eq-useroruserhierarchyandteams", "eq" }, { "eq-currentusersid", "eq" }
            };

        /// <summary>
        /// Returns true when a condition at any depth uses a user operator. Empty or unparsable XML
        /// gives false.
        /// </summary>
        public static bool IsUserScoped(string fetchXml)
        {
            if (string.IsNullOrWhiteSpace(fetchXml)) return false;
            var document = TryParse(fetchXml);
            if (document == null) return false;
            var conditions = document.SelectNodes("//condition");
            for (var i = 0; i < conditions.Count; i++)
            {
                var attributes = conditions[i].Attributes;
                var op = attributes == null ? null : attributes["operator"];
                // The operator name matches regardless of case, because the dictionary uses a
                // case-insensitive comparer.
                if (op != null && UserOperators.ContainsKey(op.Value)) return true;
            }
            return false;
        }

        /// <summary>Re-points user-scoped filters at <paramref name="userId"/> (unchanged for other XML).</summary>
        public static string ResolveToUser(string fetchXml, Guid userId)
        {
            // With an empty user id the XML comes back unchanged, so its filters still resolve to
            // the executing user.
            if (string.IsNullOrWhiteSpace(fetchXml) || userId == Guid.Empty) return fetchXml;
            var document = TryParse(fetchXml);
            if (document == null) return fetchXml;

            var changed = false;
            // "D" gives the hyphenated form without braces.
            var userIdText = userId.ToString("D");
            var conditions = document.SelectNodes("//condition");
            foreach (XmlNode node in conditions)
            {
                if (!(node is XmlElement condition)) continue;
                // GetAttribute returns an empty string when the attribute is absent, and that is
                // no key, so such conditions are skipped.
                var op = condition.GetAttribute("operator");
                if (op == null || !UserOperators.TryGetValue(op, out var replacement)) continue;

                condition.SetAttribute("operator", replacement);
                condition.SetAttribute("value", userIdText);
                // The value now sits on the attribute; drop any stale <value> children.
                for (var i = condition.ChildNodes.Count - 1; i >= 0; i--)
                {
                    if (string.Equals(condition.ChildNodes[i].Name, "value", StringComparison.OrdinalIgnoreCase))
                        condition.RemoveChild(condition.ChildNodes[i]);
                }
                changed = true;
            }
            // Input that needed no change is returned as given, so its formatting stays intact.
            return changed ? document.OuterXml : fetchXml;
        }

        /// <summary>
        /// The running user of a background job: its owner when that is a user, else the supplied
        /// fallback (also when the job cannot be read).
        /// </summary>
        public static Guid ScopeUserForRun(IOrganizationService orgService, Guid bulkOperationId, Guid initiatingUserId)
        {
            try
            {
                var job = orgService.Retrieve("cow_duplicatedetectionbulkoperation", bulkOperationId,
                    new ColumnSet("ownerid"));
                var owner = job.GetAttributeValue<EntityReference>("ownerid");
                // A team-owned job falls through to the initiating user.
                if (owner != null && string.Equals(owner.LogicalName, "systemuser", StringComparison.OrdinalIgnoreCase))
                    return owner.Id;
            }
            catch
            {
                // The job row could not be read (deleted mid-flight); the launcher's user is the
                // best remaining answer.
            }
            return initiatingUserId;
        }

        /// <summary>
        /// Only XmlException is treated as unparsable. Any other exception propagates to the
        /// caller.
        /// </summary>
        private static XmlDocument TryParse(string fetchXml)
        {
            try
            {
                var document = new XmlDocument();
                document.LoadXml(fetchXml);
                return document;
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
