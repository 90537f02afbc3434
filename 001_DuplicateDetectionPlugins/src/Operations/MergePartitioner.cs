/*
 * Splits a bulk merge into independent units of work. BuildClusters reads one bulk operation's
 * unmerged, unfailed duplicate rows and joins each row's cow_id with its linked result's cow_id
 * using union-find. It then weighs each cluster by its row count. GreedyBuckets spreads those
 * clusters over a requested number of buckets by weight, and BuildInFilterFetchXml turns a set of
 * ids into a query naming exactly those records. The union-find helpers share one parent
 * dictionary that Find both reads and extends.
 */
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>One connected set of record ids from the duplicate graph.</summary>
    internal class MergeCluster
    {
        /// <summary>
        /// Every id in the component, in no guaranteed order.
        /// </summary>
        public List<System.Guid> RecordIds { get; set; }
        /// <summary>Not-yet-merged duplicate rows in this cluster — the cluster's work weight.</summary>
        public int UnmergedDuplicateCount { get; set; }
    }

    internal static class MergePartitioner
    {
        /// <summary>
        /// Clusters = connected components of the merge graph, built from the bulk operation's
        /// unmerged duplicate rows (record id + duplicate record id). Two ids share a component
        /// only through a direct or transitive edge, so no recorded duplicate pair spans two
        /// components.
        /// </summary>
        public static List<MergeCluster> BuildClusters(IOrganizationService svc, System.Guid bulkOperationId)
        {
            var query = new QueryExpression("cow_duplicatedetectionbulkduplicate")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_id")
            };

            // Only rows that are neither merged nor failed.
            var notMerged = new FilterExpression(LogicalOperator.Or);
            notMerged.AddCondition("cow_merged", ConditionOperator.Null);
            notMerged.AddCondition("cow_merged", ConditionOperator.Equal, false);
            var notMergeFailed = new FilterExpression(LogicalOperator.Or);
            notMergeFailed.AddCondition("cow_mergefailed", ConditionOperator.Null);
            notMergeFailed.AddCondition("cow_mergefailed", ConditionOperator.Equal, false);

            // A null flag counts as not set, for both cow_merged and cow_mergefailed.
            query.Criteria.FilterOperator = LogicalOperator.And;
            query.Criteria.AddFilter(notMerged);
            query.Criteria.AddFilter(notMergeFailed);

            // The inner link keeps only rows whose parent result belongs to bulkOperationId. It
            // brings in that result's cow_id under alias r, which is later read as "r.cow_id".
            var results = query.AddLink("cow_duplicatedetectionbulkresult", "cow_duplicatedetectionresultid", "cow_duplicatedetectionbulkresultid");
            results.EntityAlias = "r";
            results.Columns = new ColumnSet("cow_id");
            results.LinkCriteria.AddCondition("cow_duplicatedetectionbulkoperationid", ConditionOperator.Equal, bulkOperationId);

            var rows = Common.GetAllWithPaging(query, svc);

            // ---- union-find over record ids --------------------------------------------------
            var parent = new Dictionary<System.Guid, System.Guid>();
            int edges = 0;
            // Each row is one edge between its own cow_id and its result's cow_id. A row missing
            // either id adds no edge.
            foreach (var row in rows)
            {
                if (!TryGetGuid(row, "cow_id", out var recordId) ||
                    !TryGetAliasedGuid(row, "r.cow_id", out var duplicateId))
                    continue;
                Union(parent, recordId, duplicateId);
                edges++;
            }

            var componentMembers = new Dictionary<System.Guid, HashSet<System.Guid>>();
            // Keys are copied first because Find rewrites parent entries while it walks.
            foreach (var id in parent.Keys.ToList())
            {
                var root = Find(parent, id);
                if (!componentMembers.TryGetValue(root, out var set))
                {
                    set = new HashSet<System.Guid>();
                    componentMembers[root] = set;
                }
                set.Add(id);
            }

            // ---- weigh each cluster ----------------------------------------------------------
            // Count the not-yet-merged rows that fall into each component.
            var perComponent = new Dictionary<System.Guid, int>();
            // Each row with a readable cow_id adds one to its component's weight. Example: rows
            // A→R1, B→R1 and C→R2 give clusters {A, B, R1} of weight 2 and {C, R2} of weight 1.
            foreach (var row in rows)
            {
                if (!TryGetGuid(row, "cow_id", out var recordId)) continue;
                var root = Find(parent, recordId);
                perComponent.TryGetValue(root, out var c);
                perComponent[root] = c + 1;
            }

            var clusters = new List<MergeCluster>();
            foreach (var kv in componentMembers)
            {
                perComponent.TryGetValue(kv.Key, out var weight);
                if (weight <= 0) continue; // no processable rows in this component
                clusters.Add(new MergeCluster
                {
                    RecordIds = kv.Value.ToList(),
                    UnmergedDuplicateCount = weight
                });
            }

            return clusters;
        }

        /// <summary>LPT assignment: largest cluster first, each onto the currently-lightest bucket.</summary>
        public static List<List<MergeCluster>> GreedyBuckets(List<MergeCluster> clusters, int count)
        {
            // Creates at most one bucket per cluster, and at least one even when count is zero or
            // negative. Example: weights 5, 4, 3, 3 into two buckets go 5→0, 4→1, 3→1 (load 7),
            // 3→0 (load 8). Ties go to the lowest index.
            int bucketCount = System.Math.Max(1, System.Math.Min(count, clusters.Count));
            var buckets = new List<List<MergeCluster>>();
            var loadByBucket = new long[bucketCount];
            for (int i = 0; i < bucketCount; i++) buckets.Add(new List<MergeCluster>());

            // OrderByDescending is stable, so clusters of equal weight keep their input order.
            foreach (var cluster in clusters.OrderByDescending(c => c.UnmergedDuplicateCount))
            {
                int lightest = 0;
                for (int i = 1; i < bucketCount; i++)
                    if (loadByBucket[i] < loadByBucket[lightest]) lightest = i;

                buckets[lightest].Add(cluster);
                loadByBucket[lightest] += cluster.UnmergedDuplicateCount;
            }
            // Buckets that received nothing are dropped; this happens only with no clusters or
            // with zero-weight ones.
            return buckets.Where(b => b.Count > 0).ToList();
        }

        /// <summary>
        /// FetchXML with an in-filter over an explicit id list, so the query names the exact rows.
        /// </summary>
        public static string BuildInFilterFetchXml(string sourceEntity, string sourcePrimaryIdAttribute, System.Collections.Generic.IEnumerable<System.Guid> recordIds)
        {
            // Entity and attribute names are appended exactly as given, and ids use the default
            // hyphenated Guid form. An empty id sequence yields an in-condition with no values.
            var sb = new System.Text.StringBuilder();
            sb.Append("<fetch><entity name='").Append(sourceEntity).Append("'><filter type='and'>");
            sb.Append("<condition attribute='").Append(sourcePrimaryIdAttribute).Append("' operator='in'>");
            foreach (var id in recordIds)
                sb.Append("<value>").Append(id.ToString()).Append("</value>");
            sb.Append("</condition></filter></entity></fetch>");
            return sb.ToString();
        }

        /// <summary>
        /// Accepts any value whose string form parses as a Guid. A missing, null or unparsable
        /// attribute returns false with Guid.Empty.
        /// </summary>
        private static bool TryGetGuid(Entity entity, string attribute, out System.Guid value)
        {
            value = System.Guid.Empty;
            return entity.Contains(attribute) && entity[attribute] != null &&
                   System.Guid.TryParse(entity[attribute].ToString(), out value);
        }

        /// <summary>
        /// Columns from the linked result arrive wrapped in AliasedValue under "alias.column". The
        /// wrapped value is parsed the same way as a direct column.
        /// </summary>
        private static bool TryGetAliasedGuid(Entity entity, string aliasedAttribute, out System.Guid value)
        {
            value = System.Guid.Empty;
            if (!entity.Contains(aliasedAttribute) || !(entity[aliasedAttribute] is AliasedValue alias) || alias.Value == null)
                return false;
            return System.Guid.TryParse(alias.Value.ToString(), out value);
        }

        private static System.Guid Find(Dictionary<System.Guid, System.Guid> parent, System.Guid x)
        {
            // An id not seen before becomes its own root, so Find also registers new ids.
            if (!parent.ContainsKey(x)) parent[x] = x;
            // Path halving.
            while (parent[x] != x)
            {
                // Each visited node is pointed at its grandparent, which shortens the path for
                // later calls without recursion.
                parent[x] = parent[parent[x]];
                x = parent[x];
            }
            return x;
        }

        private static void Union(Dictionary<System.Guid, System.Guid> parent, System.Guid a, System.Guid b)
        {
            var ra = Find(parent, a);
            var rb = Find(parent, b);
            // Attaches a's root under b's root with no rank or size check. Equal roots mean the
            // ids are already joined, so nothing changes.
            if (ra != rb) parent[ra] = rb;
        }
    }
}
