using System;
using System.Collections.Concurrent;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace DuplicateDetection.Plugins.Helpers
{
    // Whether an attribute exists on an entity, asked once per (entity, attribute) rather than once per
    // record.
    //
    // A "yes" is remembered for good. A "no" is remembered only for a while, so that a column added
    // later starts being used without a restart.
    public static class ColumnProbe
    {
        /// <summary>
        /// Keys have the form "table.column" and are compared ignoring case. Both dictionaries are
        /// static and shared by every caller in the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> Present = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, DateTime> AbsentUntil = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public static readonly TimeSpan RecheckAbsentAfter = TimeSpan.FromMinutes(5);

        public static bool Exists(IOrganizationService orgService, string table, string column)
        {
            return Exists(orgService, table, column, RecheckAbsentAfter);
        }

        // How long a "no" is remembered can be passed in; the overload above uses the default.
        public static bool Exists(IOrganizationService orgService, string table, string column, TimeSpan recheckAbsentAfter)
        {
            if (orgService == null || string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(column))
            {
                return false;
            }

            var key = table + "." + column;

            // Once present, a column is never asked about again until Reset.
            if (Present.ContainsKey(key)) return true;

            // A remembered "no" is used only until its recheck time has passed.
            if (AbsentUntil.TryGetValue(key, out var recheckAt) && DateTime.UtcNow < recheckAt)
            {
                return false;
            }

            bool found;
            // Any failure of the request counts as absent, not only a missing column. The result
            // is then cached for the recheck interval.
            try
            {
                // RetrieveAsIfPublished also finds a column that exists but is not yet published.
                orgService.Execute(new RetrieveAttributeRequest { EntityLogicalName = table, LogicalName = column, RetrieveAsIfPublished = true });
                found = true;
            }
            catch (Exception)
            {
                found = false;
            }

            if (found)
            {
                Present[key] = DateTime.UtcNow;
                AbsentUntil.TryRemove(key, out _);
            }
            else
            {
                // With the default of five minutes, a miss is asked again five minutes later.
                AbsentUntil[key] = DateTime.UtcNow.Add(recheckAbsentAfter);
            }

            return found;
        }

        /// <summary>
        /// Marks the column present without a request, and drops any remembered "no".
        /// </summary>
        public static void Remember(string table, string column)
        {
            if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(column)) return;
            var key = table + "." + column;
            Present[key] = DateTime.UtcNow;
            AbsentUntil.TryRemove(key, out _);
        }

        /// <summary>
        /// Clears both caches, so the next call asks the service again.
        /// </summary>
        public static void Reset()
        {
            Present.Clear();
            AbsentUntil.Clear();
        }
    }
}
