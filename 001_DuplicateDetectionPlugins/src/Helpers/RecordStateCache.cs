using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    // Resolves the active state of a whole batch of record ids with one query
    // ("in" filter) per chunk of up to 500 ids and remembers the result, so ids
    // already known cost no further request.
    public class RecordStateCache
    {
        /// <summary>
        /// For example, 1,200 unknown ids cost three retrieves of 500, 500 and 200 ids.
        /// </summary>
        private const int ChunkSize = 500;

        private readonly IOrganizationService orgService;
        /// <summary>
        /// Entity names are keyed case-insensitively, so "Account" and "account" share one state
        /// map. Cached states never expire for the lifetime of this instance.
        /// </summary>
        private readonly Dictionary<string, Dictionary<Guid, bool>> states = new Dictionary<string, Dictionary<Guid, bool>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> primaryIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public RecordStateCache(IOrganizationService orgService)
        {
            this.orgService = orgService;
        }

        // Resolve all ids not already known in as few requests as possible
        // (primary-id lookup + one retrieve per chunk of ids).
        public void Prefetch(string entityLogicalName, IEnumerable<Guid> ids)
        {
            if (string.IsNullOrWhiteSpace(entityLogicalName) || ids == null)
            {
                return;
            }

            var known = StateMap(entityLogicalName);
            // Empty ids are skipped, and duplicates or already-known ids are never queried again.
            var unknown = ids.Where(id => id != Guid.Empty && !known.ContainsKey(id)).Distinct().ToArray();
            if (unknown.Length == 0)
            {
                return;
            }

            var primaryIdAttr = PrimaryIdAttribute(entityLogicalName);
            if (primaryIdAttr == null)
            {
                // Primary id attribute unknown - treat the ids as active.
                foreach (var id in unknown)
                {
                    known[id] = true;
                }
                return;
            }

            // Chunks are handled independently, so a failing chunk does not affect the states
            // resolved by the others.
            for (int i = 0; i < unknown.Length; i += ChunkSize)
            {
                var chunk = unknown.Skip(i).Take(ChunkSize).ToArray();
                try
                {
                    var query = new QueryExpression(entityLogicalName) { NoLock = true, ColumnSet = new ColumnSet("statecode") };
                    query.Criteria.AddCondition(primaryIdAttr, ConditionOperator.In, chunk.Cast<object>().ToArray());

                    foreach (var entity in orgService.RetrieveMultiple(query).Entities)
                    {
                        var stateCode = entity.GetAttributeValue<OptionSetValue>("statecode");
                        known[entity.Id] = stateCode == null || stateCode.Value == 0; // 0 = Active
                    }

                    // ids the query did not return (deleted or otherwise invisible)
                    // are remembered as inactive.
                    foreach (var id in chunk)
                    {
                        if (!known.ContainsKey(id))
                        {
                            known[id] = false;
                        }
                    }
                }
                catch
                {
                    // Access problem on the whole chunk - treat the ids as active.
                    foreach (var id in chunk)
                    {
                        known[id] = true;
                    }
                }
            }
        }

        // True = active, false = inactive. Null when the entity name or id is empty.
        public bool? IsActive(string entityLogicalName, Guid id)
        {
            if (string.IsNullOrWhiteSpace(entityLogicalName) || id == Guid.Empty)
            {
                return null;
            }

            var known = StateMap(entityLogicalName);
            bool state;
            if (known.TryGetValue(id, out state))
            {
                return state;
            }

            Prefetch(entityLogicalName, new[] { id });
            // Prefetch records a state for every non-empty id it is given, so the lookup after it
            // finds the id.
            return known.TryGetValue(id, out state) ? state : (bool?)false;
        }

        private Dictionary<Guid, bool> StateMap(string entityLogicalName)
        {
            Dictionary<Guid, bool> map;
            if (!states.TryGetValue(entityLogicalName, out map))
            {
                map = new Dictionary<Guid, bool>();
                states[entityLogicalName] = map;
            }
            return map;
        }

        private string PrimaryIdAttribute(string entityLogicalName)
        {
            string attribute;
            if (primaryIds.TryGetValue(entityLogicalName, out attribute))
            {
                return attribute;
            }

            attribute = null;
            try
            {
                var request = new RetrieveEntityRequest { LogicalName = entityLogicalName.ToLowerInvariant(), EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity };
                attribute = ((RetrieveEntityResponse)orgService.Execute(request)).EntityMetadata.PrimaryIdAttribute;
            }
            catch
            {
                // leave null -> caller uses the safe fallback
            }

            // A failed metadata lookup is cached as null too. Later ids of that entity are then
            // marked active without any further request.
            primaryIds[entityLogicalName] = attribute;
            return attribute;
        }
    }
}
