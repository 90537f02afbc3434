/*
 * Builds the detail view for one duplicate-detection result: the anchor record, its stored
 * duplicates and the live rows behind them, returned as a DuplicateSetDetailsResponse. The plugin
 * entry point reads a JSON request from the operation row, runs the main Details method and always
 * writes JSON back, with any exception turned into an Error string. The main Details method reads
 * the stored result, run and rule with the plugin's own service, picks display columns from the
 * rule's layout through Columns, and reads live rows with Live. It then marks records as hidden,
 * dismissed or missing and derives an overall outcome. Formatted, IsActive and Iso turn live
 * values into display strings and flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    public class DuplicateSetDetailsOperation : BaseOperation
    {
        /// <summary>
        /// The cow_status value that counts as active when a record has no live row to take its
        /// statecode from.
        /// </summary>
        private const int RecordActive = 100000000;

        /// <summary>
        /// Entry point for the operation row. Nothing is thrown out of it: a bad request, a missing
        /// result or a licence refusal all end up in response.Error, and cow_Response is always
        /// set.
        /// </summary>
        public void Details(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            DuplicateSetDetailsResponse response;
            try
            {
                // A null cow_Request is read as an empty JSON object, and a null deserialization
                // becomes an empty request, so a missing ResultId is reported by the Guid check
                // below rather than by a null reference.
                DuplicateSetDetailsRequest request = JsonConvert.DeserializeObject<DuplicateSetDetailsRequest>(operation.cow_Request ?? "{}") ?? new DuplicateSetDetailsRequest();
                Guid resultId;
                if (!Guid.TryParse(request.ResultId, out resultId))
                    throw new InvalidPluginExecutionException("resultId is required.");

                LicenseValidation.LicenseValidationResult lic = LicenseValidation.CheckLicenseResultOnly(pluginContext.OrganizationServiceAsSystem);
                // The system service reads the detection tables and the calling user's service
                // reads the live records.
                response = Details(pluginContext.OrganizationServiceAsSystem, pluginContext.OrganizationService, resultId, lic);
            }
            catch (Exception ex)
            {
                response = new DuplicateSetDetailsResponse { Error = ex.Message };
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Passes one service for both roles, so the live read runs under that same identity and no
        /// record is treated as hidden from the user.
        /// </summary>
        public DuplicateSetDetailsResponse Details(IOrganizationService orgService, Guid resultId, LicenseValidation.LicenseValidationResult licence)
        {
            return Details(orgService, orgService, resultId, licence);
        }

        // Two services, and the split is the point. `orgService` is this plugin's own identity, so its
        // reads of the detection bulk tables cannot be blocked by those tables' own permissions.
        // `userService` is the signed-in user's, and the live record read runs through it, so that read
        // is still scoped to what the user may see.
        public DuplicateSetDetailsResponse Details(IOrganizationService orgService, IOrganizationService userService, Guid resultId, LicenseValidation.LicenseValidationResult licence)
        {
            List<string> notes = new List<string>();
            DuplicateSetDetailsResponse response = new DuplicateSetDetailsResponse { ResultId = resultId.ToString() };

            // Retrieve throws if the result row does not exist. Through the entry point this
            // becomes the response's Error; called directly, the exception reaches the caller.
            Entity result = orgService.Retrieve("cow_duplicatedetectionbulkresult", resultId,
                new ColumnSet("cow_id", "cow_name", "cow_typename", "cow_status", "cow_merged", "cow_mergefailed", "cow_duplicatedetectionbulkoperationid"));
            EntityReference opRef = result.GetAttributeValue<EntityReference>("cow_duplicatedetectionbulkoperationid");
            Entity op = opRef == null ? null : orgService.Retrieve("cow_duplicatedetectionbulkoperation", opRef.Id,
                new ColumnSet("cow_name", "cow_typename", "cow_duplicatedetectionruleid"));
            response.RunId = opRef == null ? null : opRef.Id.ToString();
            response.RunName = op == null ? null : op.GetAttributeValue<string>("cow_name");
            // The table name comes from the result row first and falls back to the run's
            // cow_typename.
            response.Entity = result.GetAttributeValue<string>("cow_typename") ?? (op == null ? null : op.GetAttributeValue<string>("cow_typename"));

            // --- the rule's layout and metadata ---
            Entity rule = null;
            EntityReference ruleRef = op == null ? null : op.GetAttributeValue<EntityReference>("cow_duplicatedetectionruleid");
            if (ruleRef != null)
            {
                response.RuleId = ruleRef.Id.ToString();
                try
                {
                    // A failed rule read is not fatal: rule stays null, columns come out empty,
                    // and the primary attributes come from table metadata below.
                    rule = orgService.Retrieve("cow_duplicatedetectionrule", ruleRef.Id,
                        new ColumnSet("cow_name", "cow_layoutxml", "cow_metadataxml", "cow_primaryidattribute", "cow_targetprimaryfield"));
                }
                catch (Exception)
                {
                    notes.Add("The rule this run used could not be read - it may have been deleted. Only the records' names are shown.");
                }
            }
            // With no readable rule, the name carried on the lookup reference is shown instead.
            response.RuleName = rule != null ? rule.GetAttributeValue<string>("cow_name") : (ruleRef == null ? null : ruleRef.Name);

            string entity = response.Entity;
            if (string.IsNullOrWhiteSpace(entity))
                throw new InvalidPluginExecutionException("This result does not say which table its record is in.");

            // --- the duplicates ---
            QueryExpression dupQ = new QueryExpression("cow_duplicatedetectionbulkduplicate") { NoLock = true };
            dupQ.ColumnSet = new ColumnSet("cow_id", "cow_name", "cow_status", "cow_merged", "cow_mergefailed",
                "cow_matchedon", "cow_matchscore");
            dupQ.Criteria.AddCondition("cow_duplicatedetectionresultid", ConditionOperator.Equal, resultId);
            dupQ.AddOrder("cow_name", OrderType.Ascending);
            // Every duplicate row of this result is read across all pages, ordered by cow_name, so
            // the trial cut below keeps the alphabetically first ones.
            List<Entity> dups = Common.GetAllWithPaging(dupQ, orgService);

            // A null licence skips both licence checks. An unusable one throws, and the entry
            // point turns that into the response's Error.
            if (licence != null && !licence.IsUsable)
                throw new InvalidPluginExecutionException("The licence is not valid, so duplicates cannot be shown or merged. Check the licence under Administration.");
            if (licence != null && licence.IsTrial && dups.Count > LicenseValidation.MaxMergeRecordsInTrial)
            {
                notes.Add("Trial licence: only the first " + LicenseValidation.MaxMergeRecordsInTrial + " duplicates are shown.");
                // Example: with a trial limit of 5 and 8 duplicates, the first 5 by cow_name are
                // kept and a note records the cut.
                dups = dups.Take(LicenseValidation.MaxMergeRecordsInTrial).ToList();
            }

            // --- the primary id attribute and the columns chosen ---
            string primaryIdAttribute = rule == null ? null : rule.GetAttributeValue<string>("cow_primaryidattribute");
            string primaryName = rule == null ? null : rule.GetAttributeValue<string>("cow_targetprimaryfield");
            List<DuplicateSetColumn> columns = Columns(rule == null ? null : rule.GetAttributeValue<string>("cow_layoutxml"), rule == null ? null : rule.GetAttributeValue<string>("cow_metadataxml"));

            if (string.IsNullOrWhiteSpace(primaryIdAttribute) || string.IsNullOrWhiteSpace(primaryName))
            {
                // Metadata only fills a value the rule left null. A value the rule did supply is
                // kept as it is.
                var fromMeta = PrimaryAttributes(orgService, entity);
                primaryIdAttribute = primaryIdAttribute ?? fromMeta.Key;
                primaryName = primaryName ?? fromMeta.Value;
            }
            // With no layout columns, the primary name attribute becomes the single column,
            // labelled "Name".
            if (columns.Count == 0 && !string.IsNullOrWhiteSpace(primaryName))
                columns.Add(new DuplicateSetColumn { Name = primaryName, Label = "Name" });

            response.PrimaryIdAttribute = primaryIdAttribute;
            response.PrimaryNameAttribute = primaryName;
            response.Columns = columns.ToArray();

            // --- the live records, in one read ---
            List<Entity> everything = new List<Entity> { result };
            everything.AddRange(dups);
            Dictionary<string, Entity> anchorsByKey = new Dictionary<string, Entity>();
            List<string> keys = new List<string>();
            foreach (Entity d in everything)
            {
                string key = DuplicateResultOperations.Key(d.GetAttributeValue<string>("cow_id"));
                Guid g;
                // Entries whose key is empty or not a GUID are left out, and so are repeats, so
                // the first row seen for a key wins. A duplicate pointing at the same record as
                // the anchor is therefore dropped.
                if (string.IsNullOrEmpty(key) || !Guid.TryParse(key, out g) || anchorsByKey.ContainsKey(key)) continue;
                anchorsByKey[key] = d;
                keys.Add(key);
            }

            // The live read runs as the user, so rows the user cannot see simply do not come back.
            Dictionary<string, Entity> live = Live(userService, entity, primaryIdAttribute, columns.Select(c => c.Name).ToList(), primaryName, keys);
            bool missing = live == null;
            if (missing)
            {
                // The live read failed outright - no permission on the table, the wrong key, or the
                // entity name is wrong. Saying so is the whole point: without it every record reads
                // as merged and the detail page shows nothing, which looks like a broken feature.
                live = new Dictionary<string, Entity>();
                notes.Add("The records themselves could not be read (table '" + entity + "', key '" + primaryIdAttribute + "') - you may not have access to them - so only what detection stored is shown.");
            }
            response.RecordsReadable = !missing;

            // Some records did not come back for the user. Probe them with the plugin's own identity:
            // the ones found there exist but are hidden from the user; the rest are gone.
            HashSet<string> hiddenFromUser = new HashSet<string>();
            if (!missing && live.Count < keys.Count)
            {
                // Only the keys the user's read did not return are probed, using the key attribute
                // alone. A key found here is hidden from the user; a key not found counts as gone.
                Dictionary<string, Entity> probed = Live(orgService, entity, primaryIdAttribute, new List<string>(), primaryIdAttribute, keys.Where(k => !live.ContainsKey(k)).ToList());
                if (probed != null)
                    foreach (string k in probed.Keys) hiddenFromUser.Add(k);
            }

            // --- fuzzy pairs the user chose not to merge ---
            bool unreadable = false;
            HashSet<string> dismissed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only keys after the first that appear in the set returned for the anchor are marked
            // dismissed. A set with fewer than two keys has nothing to compare.
            if (keys.Count > 1)
            {
                NotDuplicateSuppression suppress = new NotDuplicateSuppression(orgService);
                HashSet<string> related = suppress.PartnerIds(entity, keys[0]);
                foreach (string key in keys.Skip(1))
                {
                    Guid g;
                    if (Guid.TryParse(key, out g) && related.Contains(g.ToString("D")))
                        dismissed.Add(key);
                }
            }

            // --- now the records ---
            List<DuplicateSetRecord> records = new List<DuplicateSetRecord>();
            // Maps each non-anchor record id, in hyphenated form, to the id of its stored
            // duplicate row. It matches rec.Id, which uses the same form, and supplies the ids for
            // the breakdown read.
            Dictionary<string, Guid> actualById = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            bool anchor = true;
            foreach (string key in keys)
            {
                Entity a = anchorsByKey[key];
                if (!anchor) actualById[Guid.Parse(key).ToString()] = a.Id;
                Entity l;
                live.TryGetValue(key, out l);
                // Hidden means absent from the user's read but found by the system probe.
                bool hidden = l == null && hiddenFromUser.Contains(key);
                if (hidden) unreadable = true;

                OptionSetValue statusValue = a.GetAttributeValue<OptionSetValue>("cow_status");
                bool merge = a.GetAttributeValue<bool?>("cow_merged") == true;

                // Exists is true when the live row came back, when it is hidden, or when the whole
                // live read failed; in that last case every record is assumed to exist. Active
                // uses statecode when a live row exists; otherwise a merged, status-less or
                // RecordActive record counts as active.
                DuplicateSetRecord rec = new DuplicateSetRecord
                {
                    Id = Guid.Parse(key).ToString(),
                    IsAnchor = anchor,
                    Name = (l == null ? null : Formatted(l, primaryName)) ?? a.GetAttributeValue<string>("cow_name") ?? "",
                    Exists = l != null || missing || hidden,
                    Readable = l != null,
                    Active = l != null ? IsActive(l) : merge || statusValue == null || statusValue.Value == RecordActive,
                    Merged = a.GetAttributeValue<bool?>("cow_merged") == true,
                    Failed = a.GetAttributeValue<bool?>("cow_mergefailed") == true,
                    Values = new DuplicateSetValue[0],
                    CreatedOn = l == null ? null : Iso(l.GetAttributeValue<DateTime?>("createdon")),
                    ModifiedOn = l == null ? null : Iso(l.GetAttributeValue<DateTime?>("modifiedon")),
                    MatchedOn = a.GetAttributeValue<string>("cow_matchedon"),
                    MatchScore = a.GetAttributeValue<int?>("cow_matchscore"),
                    Dismissed = dismissed.Contains(key)
                };
                // Values follow the column order exactly, with an empty string wherever there is
                // no live row or no value, so every record has one entry per column.
                rec.Values = columns.Select(c => new DuplicateSetValue { Name = c.Name, Value = l == null ? "" : (Formatted(l, c.Name) ?? "") }).ToArray();
                records.Add(rec);
                anchor = false;
            }

            // Why each one matched. Done last, and allowed to fail: everything above is the shape the
            // dialog needs; the breakdown only adds to it, so a failure here must not cost the user
            // the whole list of duplicates.
            try
            {
                // The breakdown is keyed by stored duplicate row id. The anchor is not in
                // actualById, so it never gets one.
                Dictionary<Guid, MatchBreakdown> detail = MatchBreakdownBuilder.Read(orgService, actualById.Values);
                if (detail.Count > 0)
                {
                    MatchBreakdownBuilder.ApplyLabels(orgService, response.Entity, detail.Values);
                    foreach (DuplicateSetRecord rec in records)
                    {
                        Guid actualKey;
                        MatchBreakdown b;
                        if (rec.Id != null && actualById.TryGetValue(rec.Id, out actualKey) && detail.TryGetValue(actualKey, out b))
                            rec.Breakdown = b;
                    }
                }
            }
            catch (Exception) { }

            response.Records = records.ToArray();

            if (unreadable)
                notes.Add("Some of these records exist but you do not have permission to read them; they cannot be merged from here.");

            bool anyFailed = records.Any(r => r.Failed);
            // A set counts as merged when the anchor is merged, or when there are at least two
            // records and every non-anchor one is merged. Example: anchor not merged and both
            // duplicates merged gives "merged"; any failed record makes the outcome "failed"
            // regardless.
            bool setMerged = records.Count > 0 && (records[0].Merged || (records.Count > 1 && records.Skip(1).All(r => r.Merged)));
            response.Outcome = anyFailed ? "failed" : setMerged ? "merged" : "open";
            // The note on records that no longer exist is added only for an open set, and the
            // anchor is not checked.
            if (records.Skip(1).Any(r => !r.Exists) && response.Outcome == "open")
                notes.Add("Some of these records no longer exist - they were merged or deleted outside this run.");

            response.Notes = notes.ToArray();
            return response;
        }

        // Which attributes to show, and what each one is called - the rule's own layout. With no
        // layout the list is empty and the caller makes do with the primary name.
        public static List<DuplicateSetColumn> Columns(string layoutXml, string metadataXml)
        {
            List<DuplicateSetColumn> list = new List<DuplicateSetColumn>();
            if (string.IsNullOrWhiteSpace(layoutXml)) return list;

            Dictionary<string, string> labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!string.IsNullOrWhiteSpace(metadataXml))
                {
                    XmlDocument md = new XmlDocument();
                    md.LoadXml(metadataXml);
                    foreach (XmlElement a in md.SelectNodes("//attribute"))
                        labels[a.GetAttribute("name")] = a.GetAttribute("label");
                }
            }
            catch (Exception) { }

            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(layoutXml);
                XmlElement row = xml.SelectSingleNode("//row") as XmlElement;
                string entityAttribute = row == null ? "" : row.GetAttribute("id");
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlNode node in xml.SelectNodes("//cell"))
                {
                    string name = ((XmlElement)node).GetAttribute("name");
                    // Skipped cells are those with a blank name, a dotted name, or the row's id
                    // attribute. Example: cells fullname, contactid, parentcustomerid.name and
                    // FullName, with row id contactid, give one column, fullname.
                    if (string.IsNullOrWhiteSpace(name) || name.Contains(".") || string.Equals(name, entityAttribute, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!seen.Add(name)) continue;
                    string label;
                    // The label falls back to the attribute name when metadata gives none or gives
                    // a blank one.
                    list.Add(new DuplicateSetColumn { Name = name, Label = labels.TryGetValue(name, out label) && !string.IsNullOrWhiteSpace(label) ? label : name });
                }
            }
            catch (Exception) { }
            return list;
        }

        // One read for every record, retried with fewer columns if the full read is refused.
        // Returns null when nothing could be read at all - the caller then says so, rather than showing
        // every record as merged. A record that exists but is not visible to this user simply does not
        // come back, and is not in the dictionary.
        private static Dictionary<string, Entity> Live(IOrganizationService orgService, string entity, string pk, List<string> columns, string nameAttribute, List<string> keys)
        {
            Dictionary<string, Entity> rows = new Dictionary<string, Entity>();
            if (keys.Count == 0) return rows;
            if (string.IsNullOrWhiteSpace(pk)) return null;

            List<string> cols = new List<string>(columns);
            // The name attribute and createdon, modifiedon and statecode are always requested,
            // since the record list reads them for Name, dates and Active.
            if (!string.IsNullOrWhiteSpace(nameAttribute) && !cols.Contains(nameAttribute)) cols.Add(nameAttribute);
            foreach (string extra in new[] { "createdon", "modifiedon", "statecode" })
                if (!cols.Contains(extra)) cols.Add(extra);

            // Each key must parse as a GUID. Callers only pass keys that have already passed
            // Guid.TryParse.
            object[] guids = keys.Select(k => (object)Guid.Parse(k)).ToArray();

            // Full width first, then without statecode, then the name (or the key) alone.
            foreach (string[] attempt in new[]
            {
                cols.ToArray(),
                cols.Where(w => w != "statecode").ToArray(),
                new[] { nameAttribute ?? pk }
            })
            {
                try
                {
                    QueryExpression q = new QueryExpression(entity) { NoLock = true };
                    q.ColumnSet = new ColumnSet(attempt.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToArray());
                    q.Criteria.AddCondition(pk, ConditionOperator.In, guids);
                    foreach (Entity e in Common.GetAllWithPaging(q, orgService))
                        rows[e.Id.ToString("N")] = e;
                    return rows;
                }
                catch (Exception) { rows.Clear(); }
            }
            return null;
        }

        /// <summary>
        /// If the metadata read fails, the names are guessed from the table name: "account" gives
        /// "accountid" and "name".
        /// </summary>
        private static KeyValuePair<string, string> PrimaryAttributes(IOrganizationService orgService, string entity)
        {
            try
            {
                RetrieveEntityRequest req = new RetrieveEntityRequest { LogicalName = entity, EntityFilters = EntityFilters.Entity };
                EntityMetadata md = ((RetrieveEntityResponse)orgService.Execute(req)).EntityMetadata;
                return new KeyValuePair<string, string>(md.PrimaryIdAttribute, md.PrimaryNameAttribute);
            }
            catch (Exception) { return new KeyValuePair<string, string>(entity + "id", "name"); }
        }

        /// <summary>
        /// The platform's formatted value wins when present and non-empty; otherwise the raw value
        /// is rendered by type. Money uses two decimals in the current culture, dates become UTC
        /// round-trip strings, and booleans become "Yes" or "No".
        /// </summary>
        private static string Formatted(Entity e, string attribute)
        {
            if (string.IsNullOrWhiteSpace(attribute) || !e.Contains(attribute)) return null;
            string formatted;
            if (e.FormattedValues != null && e.FormattedValues.TryGetValue(attribute, out formatted) && !string.IsNullOrEmpty(formatted)) return formatted;
            object v = e[attribute];
            if (v == null) return null;
            EntityReference er = v as EntityReference; if (er != null) return er.Name ?? er.Id.ToString();
            OptionSetValue os = v as OptionSetValue; if (os != null) return os.Value.ToString();
            Money m = v as Money; if (m != null) return m.Value.ToString("N2");
            if (v is DateTime) return ((DateTime)v).ToUniversalTime().ToString("o");
            if (v is bool) return (bool)v ? "Yes" : "No";
            AliasedValue aliased = v as AliasedValue; if (aliased != null) return aliased.Value == null ? null : aliased.Value.ToString();
            return v.ToString();
        }

        /// <summary>
        /// A missing statecode counts as active, and so does state 0.
        /// </summary>
        private static bool IsActive(Entity e)
        {
            OptionSetValue state = e.GetAttributeValue<OptionSetValue>("statecode");
            return state == null || state.Value == 0;
        }

        /// <summary>
        /// Converts to UTC and writes the round-trip "o" format; a missing value gives null.
        /// </summary>
        private static string Iso(DateTime? d)
        {
            return d.HasValue ? d.Value.ToUniversalTime().ToString("o") : null;
        }
    }
}
