/*
 * Builds the match-key listing that the Duplicate Detection settings page reads as JSON. The
 * plugin entry point calls the service-level List. List reads every cow_phoneticmatchfield row
 * once and collects every column named by a duplicate rule. For each key it then checks the key's
 * columns against the table metadata, works out its fill state, and audits stored keys only when
 * the structure and the fill allow it. The two settable delegates replace the metadata lookup and
 * the audit, and the table column cache lives only for one List call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Lists the match keys - the sounds-alike fields the service keeps up to date for
    /// duplicate detection - for the Duplicate Detection admin settings page. For each key it
    /// shows where filling stands and what has gone wrong: a key naming a table or column that
    /// was deleted, a fill that ended with an error, records whose key is out of date or
    /// missing, or a key no duplicate rule matches on.
    /// </summary>
    public class PhoneticFieldListOperation : BaseOperation
    {
        // Option values of cow_phoneticmatchfield's cow_bulkupdatestatus.
        private const int FillDone = 181470002;
        private const int FillError = 181470003;

        // Seam so the tests can supply the table's columns without SDK metadata.
        public Func<IOrganizationService, string, HashSet<string>> AttributeLookup { get; set; } = RetrieveAttributes;

        // Seam so the tests can supply the key audit.
        public Func<IOrganizationService, string, string, string, string, string, int, string, string, int,
                MatchKeyAuditResult> KeyAudit { get; set; } = MatchKeyAudit.Audit;

        /// <summary>Entry point for the plugin.</summary>
        public void List(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Any exception from the listing is folded into the response instead of being
            // rethrown. The page always gets a JSON object with an Error text and empty Fields and
            // Notes arrays rather than a failed operation.
            PhoneticFieldListResponse result;
            try
            {
                // Runs with the system service, so the metadata, key and rule reads do not depend
                // on the calling user's privileges.
                result = List(pluginContext.OrganizationServiceAsSystem);
            }
            catch (Exception ex)
            {
                result = new PhoneticFieldListResponse
                {
                    Error = ex.Message,
                    Fields = new PhoneticFieldItem[0],
                    Notes = new string[0]
                };
            }

            // The result is returned by writing it onto the operation record, not through a return
            // value.
            operation.cow_Response = JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Reads the match keys and works out what each one is doing.
        /// </summary>
        public PhoneticFieldListResponse List(IOrganizationService orgService)
        {
            // Notes collect failures that are not tied to one key's issues, such as an audit that
            // threw; they do not stop the listing.
            var notes = new List<string>();

            var query = new QueryExpression("cow_phoneticmatchfield")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(
                    "cow_name",
                    "cow_entityschemaname",
                    "cow_entitydisplayname",
                    "cow_fieldschemaname",
                    "cow_fielddisplayname",
                    "cow_phoneticfieldschemaname",
                    "cow_phoneticfielddisplayname",
                    "cow_alternatefieldschemaname",
                    "cow_language",
                    "cow_existingdataupdaterequired",
                    "cow_refillall",
                    "cow_bulkupdatestatus",
                    "cow_bulkupdateprogress",
                    "statecode",
                    "cow_primaryidattribute",
                    "cow_keytype",
                    "cow_keyregion",
                    "cow_keyoptions")
            };
            // All key definitions are read in one pass, including inactive ones, so deactivated
            // keys still appear in the list.
            var keys = Common.GetAllWithPaging(query, orgService);

            // Built once for the whole listing. It holds every source and target column from every
            // rule row, and no table is checked. A sounds-alike column name that any rule mentions
            // counts as used.
            var matched = MatchedColumns(orgService);

            // Case-insensitive, so keys stored as "Contact" and "contact" share one metadata
            // lookup.
            var attributeCache = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var items = new List<PhoneticFieldItem>();
            foreach (var key in keys)
            {
                var entity = key.GetAttributeValue<string>("cow_entityschemaname");
                var field = key.GetAttributeValue<string>("cow_fieldschemaname");
                var phonetic = key.GetAttributeValue<string>("cow_phoneticfieldschemaname");
                var alternate = key.GetAttributeValue<string>("cow_alternatefieldschemaname");
                var state = key.GetAttributeValue<OptionSetValue>("statecode");

                // A missing statecode counts as active, so only a value other than 0 marks a key
                // inactive. UsedBy is only ever 0 or 1, not a count of rules.
                var item = new PhoneticFieldItem
                {
                    Id = key.Id.ToString(),
                    Name = key.GetAttributeValue<string>("cow_name") ?? "(unnamed)",
                    Active = state == null || state.Value == 0,
                    Entity = entity,
                    EntityLabel = key.GetAttributeValue<string>("cow_entitydisplayname"),
                    Field = field,
                    FieldLabel = key.GetAttributeValue<string>("cow_fielddisplayname"),
                    PhoneticField = phonetic,
                    PhoneticFieldLabel = key.GetAttributeValue<string>("cow_phoneticfielddisplayname"),
                    AlternateField = alternate,
                    Language = LanguageOf(key.GetAttributeValue<OptionSetValue>("cow_language")),
                    UsedBy = !string.IsNullOrWhiteSpace(phonetic) && matched.Contains(phonetic) ? 1 : 0
                };

                var issues = new List<PhoneticFieldIssue>();

                // A blank table name returns null without a lookup, so it is reported as "Table
                // missing" with empty quotes in the text.
                var columns = Columns(orgService, attributeCache, entity);
                if (columns == null)
                {
                    issues.Add(Issue("Table missing",
                        "The table '" + entity + "' could not be read. It may have been deleted."));
                }
                else
                {
                    // A blank field or sounds-alike name raises no column issue here, but it still
                    // keeps the audit from running below.
                    if (!string.IsNullOrWhiteSpace(field) && !columns.Contains(field))
                        issues.Add(Issue("Column deleted",
                            "It listens to '" + field + "', which no longer exists on this table, so nothing " +
                            "keeps the key column up to date."));

                    if (!string.IsNullOrWhiteSpace(phonetic) && !columns.Contains(phonetic))
                        issues.Add(Issue("Sounds-alike column missing",
                            "The column '" + phonetic + "' it fills is not on this table. Any rule matching on " +
                            "it finds nothing. Delete this match key and set it up again to recreate the column."));

                    // A blank alternate name means an older single-pronunciation key. A named
                    // alternate that is absent from the table is reported separately as a deleted
                    // column.
                    if (string.IsNullOrWhiteSpace(alternate))
                        issues.Add(Issue("Second pronunciation not stored",
                            "This was set up before the product stored a second pronunciation, so it keeps only " +
                            "one. Names that sound two ways - Jorgensen and Yorgenson are the same surname - are " +
                            "matched on one of them, and pairs that agree only on the other are not found. Use " +
                            "'Complete setup' to add the column, then run the fill."));
                    else if (!columns.Contains(alternate))
                        issues.Add(Issue("Second pronunciation column deleted",
                            "This expects a column '" + alternate + "' that is not on this table. Every rule " +
                            "matching on this field will now fail rather than simply find less. Use 'Complete " +
                            "setup' to recreate it."));
                }

                // Must run before the audit gate below, because that gate reads item.Fill, which
                // this call sets.
                Fill(key, item, issues);

                // True only when the table was read, the field and sounds-alike column are both
                // named and present, and the alternate is either blank or present. A blank
                // alternate does not block the audit.
                var trusted = columns != null
                               && !string.IsNullOrWhiteSpace(field) && columns.Contains(field)
                               && !string.IsNullOrWhiteSpace(phonetic) && columns.Contains(phonetic)
                               && (string.IsNullOrWhiteSpace(alternate) || columns.Contains(alternate));

                // Only when the structure is sound and the fill has finished; otherwise the audit
                // would report keys the fill has not reached yet.
                if (item.Active && item.Fill == "filled" && trusted)
                    Audit(orgService, key, item, issues, notes);

                // Checked after every other issue has been added, so a key that already shows a
                // problem is never also flagged as unused. Inactive keys are never flagged at all.
                if (item.Active && item.UsedBy == 0 && issues.Count == 0)
                    issues.Add(Issue("Not used by any rule",
                        "No duplicate rule matches on this column, so it is kept up to date on every save for " +
                        "nothing. Use it in a rule, or deactivate it."));

                item.Issues = issues.ToArray();
                items.Add(item);
            }

            // Keys without a table display name sort by their table name instead, then by key name
            // within each table.
            return new PhoneticFieldListResponse
            {
                Fields = items.OrderBy(i => i.EntityLabel ?? i.Entity).ThenBy(i => i.Name).ToArray(),
                Notes = notes.ToArray()
            };
        }

        /// <summary>
        /// Reads the existing records this key's columns are derived from, and reports the ones
        /// whose key does not match their value or that have no key. A failure here is noted
        /// rather than fatal: the listing still returns the keys.
        /// </summary>
        private void Audit(IOrganizationService orgService, Entity row, PhoneticFieldItem item,
            List<PhoneticFieldIssue> issues, List<string> notes)
        {
            MatchKeyAuditResult audit;
            try
            {
                // A missing key type or language option is passed as 0 rather than null.
                var keyType = row.GetAttributeValue<OptionSetValue>("cow_keytype");
                var language = row.GetAttributeValue<OptionSetValue>("cow_language");
                // When cow_primaryidattribute is empty, the id column is derived from the table
                // name, for example "contact" becomes "contactid".
                audit = KeyAudit(orgService, item.Entity,
                    row.GetAttributeValue<string>("cow_primaryidattribute")
                        ?? item.Entity + "id",
                    item.Field, item.PhoneticField, item.AlternateField,
                    keyType == null ? 0 : keyType.Value,
                    row.GetAttributeValue<string>("cow_keyregion"),
                    row.GetAttributeValue<string>("cow_keyoptions"),
                    language == null ? 0 : language.Value);
            }
            catch (Exception ex)
            {
                notes.Add("The keys of '" + item.Name + "' could not be audited: " + ex.Message);
                return;
            }

            // A null audit result leaves Sampled, Stale and Missing unset and adds no issues.
            if (audit == null) return;

            item.Sampled = audit.Sampled;
            item.Stale = audit.Stale;
            item.Missing = audit.Missing;

            // Stale is counted only among the sampled records, so the message gives it as a share,
            // for example 3 of the 200 sampled.
            if (audit.Stale > 0)
                issues.Add(Issue("Keys out of date", audit.Stale + " of the " + audit.Sampled + " most recently " +
                    "changed records carry a key that no longer matches their value. That happens when records " +
                    "are loaded or updated by a route that bypasses the plug-in - an import or an integration " +
                    "with plug-ins switched off - and a rule matching on this column then finds those records " +
                    "by the value they used to have. The fill does not repair them, because it only looks for " +
                    "empty keys: use 'Rewrite all keys'."));

            // Missing uses "N0", so 12345 shows with group separators in the current culture, for
            // example "12,345" under an English culture.
            if (audit.Missing > 0)
                issues.Add(Issue("Records without a key", audit.Missing.ToString("N0") + " record(s) have a " +
                    "value and no key, so a rule matching on this column cannot find them. They were most likely " +
                    "created by a route that bypasses the plug-in. 'Fill existing records' adds the missing " +
                    "keys."));
        }

        /// <summary>
        /// Works out where filling stands from the definition's own columns. The bulk update
        /// writes a status and a line of progress onto each row.
        /// </summary>
        private static void Fill(Entity key, PhoneticFieldItem item, List<PhoneticFieldIssue> issues)
        {
            // The checks below run in a fixed order, and the first match decides the state. The
            // order is error, then filling, then outOfDate, then needsFilling, with filled as the
            // fallback.
            var status = key.GetAttributeValue<OptionSetValue>("cow_bulkupdatestatus");
            var pending = key.GetAttributeValue<bool?>("cow_existingdataupdaterequired") == true;
            var progress = key.GetAttributeValue<string>("cow_bulkupdateprogress");

            // An error status wins over every flag. A row with the error status and
            // cow_existingdataupdaterequired set still shows "error". The stored progress line,
            // when present, replaces the generic detail.
            if (status != null && status.Value == FillError)
            {
                item.Fill = "error";
                item.FillDetail = string.IsNullOrWhiteSpace(progress) ? "The last fill ended with an error." : progress;
                issues.Add(Issue("Fill failed",
                    "Filling the existing records ended with an error, so the older records have no key value " +
                    "and rules will not match them."));
                return;
            }

            var refilling = key.GetAttributeValue<bool?>("cow_refillall") == true;

            // A null status never counts as filling. For example, a null status with pending and
            // refill both set falls through to "outOfDate".
            if (status != null && status.Value != FillDone && pending)
            {
                item.Fill = "filling";
                item.FillDetail = string.IsNullOrWhiteSpace(progress)
                    ? (refilling ? "Rewriting every key." : "Filling the existing records.")
                    : progress;
                return;
            }

            // This is reached with the done status or no status, so a finished run that left both
            // flags set still reads as out of date.
            if (pending && refilling)
            {
                item.Fill = "outOfDate";
                item.FillDetail = "The key's definition changed, so the values already stored were " +
                    "produced by the old one.";
                issues.Add(Issue("Keys out of date",
                    "This key's definition changed - its language, country, options or a synonym it reads - " +
                    "so every stored value was produced by the old definition and rules matching on it " +
                    "compare old keys with new ones. Open it and run \"Rewrite all keys\"."));
                return;
            }

            // A pending fill without refill, and not in progress, means the records created before
            // the key was set up have no key.
            if (pending)
            {
                item.Fill = "needsFilling";
                item.FillDetail = "Records saved from now on are filled; the ones already there are not.";
                issues.Add(Issue("Existing records not filled",
                    "Only records saved since this was set up have a key value. Until the rest are filled, a " +
                    "rule matching on it will miss them. Open it and run the fill."));
                return;
            }

            // Any row without pending set is treated as filled whatever its status, except the
            // error status. Only this state lets the audit run.
            item.Fill = "filled";
        }

        /// <summary>
        /// Which columns a duplicate detection rule reads, as source or target.
        /// </summary>
        private static HashSet<string> MatchedColumns(IOrganizationService orgService)
        {
            // Case-insensitive, so a rule naming "cow_LastName_Ph" matches a key whose column is
            // "cow_lastname_ph".
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var query = new QueryExpression("cow_duplicatedetectionfield")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(
                    "cow_sourcefield",
                    "cow_targetfield")
            };

            foreach (var ruleField in Common.GetAllWithPaging(query, orgService))
            {
                var source = ruleField.GetAttributeValue<string>("cow_sourcefield");
                var target = ruleField.GetAttributeValue<string>("cow_targetfield");
                // Blank source or target values are skipped, so a half-filled rule row adds only
                // the side it names.
                if (!string.IsNullOrWhiteSpace(source)) columns.Add(source);
                if (!string.IsNullOrWhiteSpace(target)) columns.Add(target);
            }

            return columns;
        }

        private static PhoneticFieldIssue Issue(string problem, string detail)
        {
            return new PhoneticFieldIssue { Problem = problem, Detail = detail };
        }

        private static string LanguageOf(OptionSetValue language)
        {
            // Both a missing option and any value other than the three encoder constants give a
            // null language.
            if (language == null) return null;

            switch (language.Value)
            {
                case Helpers.Metaphone.PhoneticEncoder.English: return "English";
                case Helpers.Metaphone.PhoneticEncoder.German: return "German";
                case Helpers.Metaphone.PhoneticEncoder.Spanish: return "Spanish";
                default: return null;
            }
        }

        // The table's columns, cached per table; null when the table cannot be read.
        private HashSet<string> Columns(IOrganizationService orgService, Dictionary<string, HashSet<string>> cache,
            string entity)
        {
            // Blank names are not cached, so each such key repeats this check, which is cheap.
            if (string.IsNullOrWhiteSpace(entity)) return null;

            HashSet<string> columns;
            // A cached null counts as a hit, so a table that failed once is not looked up again
            // during the same listing.
            if (cache.TryGetValue(entity, out columns)) return columns;

            columns = AttributeLookup(orgService, entity);
            cache[entity] = columns;
            return columns;
        }

        /// <summary>null when the table cannot be read.</summary>
        private static HashSet<string> RetrieveAttributes(IOrganizationService orgService, string entity)
        {
            try
            {
                // The name is lowercased because the key may hold a schema name with capitals,
                // while metadata is requested by logical name.
                var response = (RetrieveEntityResponse)orgService.Execute(new RetrieveEntityRequest
                {
                    LogicalName = entity.ToLowerInvariant(),
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes
                });
                // Only the logical names are kept, in a case-insensitive set, so schema-cased
                // names stored on the key still match.
                return new HashSet<string>(
                    response.EntityMetadata.Attributes.Select(a => a.LogicalName),
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Every failure maps to null, whether the table is missing, access is denied or
                // the service errors. That makes all of them read as "Table missing" in the
                // listing.
                return null;
            }
        }
    }
}
