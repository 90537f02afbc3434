/*
 * Reads the active name/value rows of the settings table into a case-insensitive dictionary and
 * shares that copy across callers for a minute. Values come back as strings, flags or numbers,
 * each with a fallback the caller supplies. Get, GetBool and GetInt all go through All, which
 * reads the table again once the copy is a minute old or after Reset.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;

namespace DuplicateDetection.Plugins.Helpers
{
    // Feature switches read from the settings table and kept for a minute. A table that cannot be
    // read behaves as though it had no rows, so every lookup falls back to its default.
    public static class DqaSettings
    {
        public const string Table = "cow_dqasetting";
        public const string MergeHistory = "merge.history";
        public const string MergeHistoryStrict = "merge.history.strict";
        public const string MergeHistoryRetentionDays = "merge.history.retentiondays";
        public const string MergePlatformMerge = "merge.platformmerge";

        private static readonly TimeSpan KeepFor = TimeSpan.FromMinutes(1);
        private static readonly object Gate = new object();
        private static Dictionary<string, string> values;
        private static DateTime readAt = DateTime.MinValue;

        /// <summary>
        /// A missing or blank value gives the fallback; any other value is trimmed, so " 30 " comes
        /// back as "30".
        /// </summary>
        public static string Get(IOrganizationService orgServiceAsSystem, string key, string fallback)
        {
            return All(orgServiceAsSystem).TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : fallback;
        }

        public static bool GetBool(IOrganizationService orgServiceAsSystem, string key, bool fallback)
        {
            var value = Get(orgServiceAsSystem, key, null);
            if (value == null) return fallback;
            // Words are matched ignoring case, so "YES" is true; anything else, such as "enabled",
            // gives the fallback.
            switch (value.ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1": return true;
                case "false": case "no": case "off": case "0": return false;
                default: return fallback;
            }
        }

        public static int GetInt(IOrganizationService orgServiceAsSystem, string key, int fallback)
        {
            // "7" gives 7; "7.5", a blank, or a number beyond int range gives the fallback.
            return int.TryParse(Get(orgServiceAsSystem, key, null), out var value) ? value : fallback;
        }

        public static void Reset()
        {
            lock (Gate) { values = null; readAt = DateTime.MinValue; }
        }

        /// <summary>
        /// The lock is held only to check and to store, not during the query, so two callers at the
        /// same moment may both read the table, and the later store wins. A failed read is stored
        /// too, so defaults hold for a minute before the next try.
        /// </summary>
        private static Dictionary<string, string> All(IOrganizationService service)
        {
            lock (Gate)
            {
                if (values != null && DateTime.UtcNow - readAt < KeepFor) return values;
            }

            var read = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var query = new QueryExpression(Table) { ColumnSet = new ColumnSet("cow_name", "cow_value"), NoLock = true };
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
                foreach (var row in service.RetrieveMultiple(query).Entities)
                {
                    var key = row.GetAttributeValue<string>("cow_name");
                    // Names are trimmed and compared ignoring case; when two active rows share a
                    // name, the one returned later wins.
                    if (!string.IsNullOrWhiteSpace(key)) read[key.Trim()] = row.GetAttributeValue<string>("cow_value");
                }
            }
            catch (Exception)
            {
                // "cannot read this right now" has to mean what "there is no row" means.
            }

            lock (Gate) { values = read; readAt = DateTime.UtcNow; return values; }
        }
    }
}
