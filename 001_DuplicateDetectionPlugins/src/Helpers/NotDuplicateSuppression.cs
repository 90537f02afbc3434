/*
 * Answers whether record pairs carry a durable not-duplicate exclusion row, either by pair key in
 * bulk or, for one record, by matching either side of the pair. Suppressed is the batch entry
 * point. It filters out blank keys, sends only keys this instance has not yet asked about to Load,
 * and answers from the cached suppressed set, so later calls on the same instance cost no further
 * queries for known keys. IsSuppressed builds one pair key and goes through that path. PartnerIds
 * queries directly, without caching. Both queries swallow read failures, so a missing answer reads
 * as "not excluded".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data.Models;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// Pair-level reads of the durable not-duplicate exclusion (cow_notduplicate). Every read runs
    /// as the system user: the rows are organization-wide.
    /// </summary>
    public class NotDuplicateSuppression
    {
        public const string EntityName = "cow_notduplicate";
        public const string KeyField = "cow_pairkey";

        private readonly IOrganizationService orgServiceAsSystem;

        // Keys already asked for stay out of the query on later calls.
        private readonly HashSet<string> suppressed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> asked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public NotDuplicateSuppression(IOrganizationService orgServiceAsSystem)
        {
            this.orgServiceAsSystem = orgServiceAsSystem;
        }

        /// <summary>The subset of <paramref name="pairKeys"/> carrying a durable exclusion row.</summary>
        public HashSet<string> Suppressed(IEnumerable<string> pairKeys)
        {
            // Blank and whitespace keys are dropped, and keys differing only in case collapse into
            // one. A null or empty input therefore yields an empty result without any query.
            var keys = new HashSet<string>((pairKeys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)),
                StringComparer.OrdinalIgnoreCase);
            // Only keys never passed to Load before are queried. A key answered earlier, whether
            // or not a row was found, is served from the cached sets.
            var unasked = keys.Where(k => !asked.Contains(k)).ToArray();
            if (unasked.Length > 0)
                Load(unasked);
            return new HashSet<string>(keys.Where(k => suppressed.Contains(k)), StringComparer.OrdinalIgnoreCase);
        }

        public bool IsSuppressed(string entityA, string recordA, string entityB, string recordB)
        {
            var key = NotDuplicateKey.For(entityA, recordA, entityB, recordB);
            // A null key from NotDuplicateKey.For counts as not suppressed and never reaches the
            // store.
            return key != null && Suppressed(new[] { key }).Count > 0;
        }

        /// <summary>
        /// Record ids (in "D" and braced "B" renderings) the given record holds a durable
        /// exclusion with.
        /// </summary>
        public HashSet<string> PartnerIds(string entity, string recordId)
        {
            var partners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(entity) || !Guid.TryParse(recordId, out var id)) return partners;
            var entityNormalized = entity.Trim().ToLowerInvariant();
            // Stored sides are compared in lowercase "D" form, so a braced or uppercase input id
            // is rewritten to hyphenated lowercase digits first.
            var idNormalized = id.ToString("D").ToLowerInvariant();
            try
            {
                var query = new QueryExpression(EntityName)
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_entitya", "cow_recorda", "cow_entityb", "cow_recordb")
                };
                var either = query.Criteria.AddFilter(LogicalOperator.Or);
                var asA = either.AddFilter(LogicalOperator.And);
                asA.AddCondition("cow_entitya", ConditionOperator.Equal, entityNormalized);
                asA.AddCondition("cow_recorda", ConditionOperator.Equal, idNormalized);
                var asB = either.AddFilter(LogicalOperator.And);
                asB.AddCondition("cow_entityb", ConditionOperator.Equal, entityNormalized);
                asB.AddCondition("cow_recordb", ConditionOperator.Equal, idNormalized);
                foreach (var row in orgServiceAsSystem.RetrieveMultiple(query).Entities)
                {
                    // The partner is whichever side is not the given record: if cow_recorda equals
                    // the id, cow_recordb is taken, otherwise cow_recorda.
                    var partnerText =
                        string.Equals(row.GetAttributeValue<string>("cow_recorda"), idNormalized, StringComparison.OrdinalIgnoreCase)
                            ? row.GetAttributeValue<string>("cow_recordb")
                            : row.GetAttributeValue<string>("cow_recorda");
                    if (!Guid.TryParse(partnerText, out var partnerId)) continue;
                    // Both renderings are added so callers can match ids written with or without
                    // braces.
                    partners.Add(partnerId.ToString("D"));
                    partners.Add(partnerId.ToString("B"));
                }
            }
            catch (Exception)
            {
                // An unreadable exclusion store must not block a merge or trip an approval.
                partners.Clear();
            }
            return partners;
        }

        private void Load(string[] keys)
        {
            // Keys are marked as asked before the query runs. If a chunk fails, its keys and those
            // of any later chunk stay unsuppressed and are not retried by this instance.
            foreach (var key in keys) asked.Add(key);
            try
            {
                // Conditions stay well under Dataverse's per-query limits.
                for (var skip = 0; skip < keys.Length; skip += 200)
                {
                    // Keys go out in chunks of 200; for example, 450 keys make chunks of 200, 200
                    // and 50.
                    var chunk = keys.Skip(skip).Take(200).Cast<object>().ToArray();
                    var query = new QueryExpression(EntityName)
                    {
                        NoLock = true,
                        ColumnSet = new ColumnSet(KeyField)
                    };
                    query.Criteria.AddCondition(KeyField, ConditionOperator.In, chunk);
                    foreach (var row in orgServiceAsSystem.RetrieveMultiple(query).Entities)
                    {
                        var key = row.GetAttributeValue<string>(KeyField);
                        if (!string.IsNullOrWhiteSpace(key)) suppressed.Add(key);
                    }
                }
            }
            catch (Exception)
            {
                // Same convention: an unreadable store never blocks a merge or trips an approval.
            }
        }
    }
}
