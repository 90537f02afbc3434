/*
 * Serves the merge history screens and their undo and settings actions. For one recorded merge,
 * Detail turns the stored field changes and the log of moved records into readable lines, and it
 * reports whether the caller may undo. Undo and UndoBulk reverse one merge or a filtered set
 * within a time budget, and UndoCount reports how many are left. GetSettings and SaveSettings read
 * and write the history settings. Each public operation reads its JSON request from the
 * operation's cow_Request and writes its JSON response to cow_Response. NameReader resolves labels
 * and record names, and SecuredColumns decides which secured column values the initiating user may
 * see.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Operation handlers share one pattern. They build a response object and fill it or set its
    /// Error, and then they serialize it as the operation's response. Detail, UndoCount and both
    /// settings handlers wrap their work in a try block. Undo and UndoBulk report only some
    /// failures through Error.
    /// </summary>
    public class MergeHistoryOperation : BaseOperation
    {
        /// <summary>
        /// Caps how many records in each moved group are looked up by name. The full count is still
        /// reported, so 1,284 moved contacts give a Count of 1284 and 50 named lines.
        /// </summary>
        public const int NamesPerGroup = 50;
        /// <summary>
        /// Added to DateTime.UtcNow as the undo deadline, and passed to the bulk run as its budget.
        /// </summary>
        static readonly TimeSpan ForegroundBudget = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Request body shared by Detail and Undo. Id must parse as a Guid, or the call is refused
        /// with "id is required."
        /// </summary>
        [DataContract] public class DetailRequest { [DataMember(Name = "id")] public string Id { get; set; } }

        /// <summary>
        /// One changed column of the surviving record, with its values already made readable.
        /// </summary>
        [DataContract] public class FieldLine
        {
            [DataMember(Name = "column")] public string Column { get; set; }
            [DataMember(Name = "label")] public string Label { get; set; }
            [DataMember(Name = "before")] public string Before { get; set; }
            [DataMember(Name = "after")] public string After { get; set; }
            /// <summary>
            /// These two flags are marked so that a false value is left out of the serialized
            /// output. Hidden means the viewer may not read the secured column, so Before and After
            /// are empty. Unrecorded means the values were never stored.
            /// </summary>
            [DataMember(Name = "hidden", EmitDefaultValue = false)] public bool Hidden { get; set; }
            [DataMember(Name = "unrecorded", EmitDefaultValue = false)] public bool Unrecorded { get; set; }
        }

        /// <summary>
        /// A record that was moved. Name stays null when the record can't be read by the viewer or
        /// no longer exists.
        /// </summary>
        [DataContract] public class RecordLine
        {
            [DataMember(Name = "id")] public string Id { get; set; }
            [DataMember(Name = "name")] public string Name { get; set; }
        }

        /// <summary>
        /// Records of one kind that the merge moved off the losing record, grouped for one heading.
        /// </summary>
        [DataContract] public class MovedGroup
        {
            [DataMember(Name = "kind")] public string Kind { get; set; }   // "children", "activity parties", "links" or "lists"
            [DataMember(Name = "table")] public string Table { get; set; }
            [DataMember(Name = "tableLabel")] public string TableLabel { get; set; }
            [DataMember(Name = "tableSingular")] public string TableSingular { get; set; }
            [DataMember(Name = "via")] public string Via { get; set; }      // the lookup / relationship it filed under
            [DataMember(Name = "count")] public int Count { get; set; }     // how many there were; only the first NamesPerGroup are named
            [DataMember(Name = "records")] public List<RecordLine> Records { get; set; } = new List<RecordLine>();
        }

        /// <summary>
        /// Everything the detail view needs for one merge history row. Error is set instead of the
        /// other fields when anything fails.
        /// </summary>
        [DataContract] public class DetailResponse
        {
            /// <summary>
            /// True only when the history row holds field changes. A summary-level row has none, so
            /// Fields stays empty.
            /// </summary>
            [DataMember(Name = "full")] public bool Full { get; set; }
            [DataMember(Name = "fields")] public List<FieldLine> Fields { get; set; } = new List<FieldLine>();
            [DataMember(Name = "moved")] public List<MovedGroup> Moved { get; set; } = new List<MovedGroup>();
            /// <summary>
            /// Merged from the history row's newline-separated list and the undo log's list. Blank
            /// entries and duplicates are dropped.
            /// </summary>
            [DataMember(Name = "notMoved")] public List<string> NotMoved { get; set; } = new List<string>();
            /// <summary>
            /// CanUndo reflects only the caller's role. UndoBlocked carries MergeUndo's reason for
            /// refusing this particular merge, if it has one.
            /// </summary>
            [DataMember(Name = "canUndo")] public bool CanUndo { get; set; }
            [DataMember(Name = "undoBlocked")] public string UndoBlocked { get; set; }
            [DataMember(Name = "error")] public string Error { get; set; }
        }

        // Metadata is read once per table and column with the system's service and cached;
        // record names are read with the caller's service.
        private class NameReader
        {
            /// <summary>
            /// Caller's service. It is used only in Records, so names follow the viewer's own
            /// access.
            /// </summary>
            private readonly IOrganizationService user;
            private readonly IOrganizationService system;
            /// <summary>
            /// Failed lookups are cached as null too, so a missing table or column is asked about
            /// once per reader.
            /// </summary>
            private readonly Dictionary<string, EntityMetadata> tables = new Dictionary<string, EntityMetadata>();
            /// <summary>
            /// Keyed "table.column", so the same column name on two tables is cached separately.
            /// </summary>
            private readonly Dictionary<string, AttributeMetadata> columns = new Dictionary<string, AttributeMetadata>();

            public NameReader(IOrganizationService user, IOrganizationService system)
            {
                this.user = user;
                this.system = system;
            }

            /// <summary>
            /// Reads only the entity-level metadata (EntityFilters.Entity). That is enough for
            /// labels and for the primary id and name columns.
            /// </summary>
            private EntityMetadata Table(string table)
            {
                if (tables.TryGetValue(table, out var cached)) return cached;
                try
                {
                    cached = ((RetrieveEntityResponse)system.Execute(new RetrieveEntityRequest
                    {
                        LogicalName = table,
                        EntityFilters = EntityFilters.Entity
                    })).EntityMetadata;
                }
                catch (Exception) { cached = null; }   // the table itself is gone - the raw id will read better than nothing
                tables[table] = cached;
                return cached;
            }

            /// <summary>
            /// Reads one column's metadata. The result feeds labels, the secured flag and option
            /// labels.
            /// </summary>
            private AttributeMetadata Column(string table, string column)
            {
                string key = table + "." + column;
                if (columns.TryGetValue(key, out var cached)) return cached;
                try
                {
                    cached = ((RetrieveAttributeResponse)system.Execute(new RetrieveAttributeRequest
                    {
                        EntityLogicalName = table, LogicalName = column
                    })).AttributeMetadata;
                }
                catch (Exception) { cached = null; }
                columns[key] = cached;
                return cached;
            }

            // The plural, for the "moved 1,284 contacts" heading; the singular, for what a single
            // record is called in the timeline line beneath it - "moved contact 'X'".
            public string TableLabel(string table) => Table(table)?.DisplayCollectionName?.UserLocalizedLabel?.Label ?? Table(table)?.DisplayName?.UserLocalizedLabel?.Label ?? table;
            /// <summary>
            /// Falls back to the plural label, and then to the logical name, when the table has no
            /// singular display name.
            /// </summary>
            public string TableSingular(string table) => Table(table)?.DisplayName?.UserLocalizedLabel?.Label ?? TableLabel(table);
            /// <summary>
            /// A column whose metadata can't be read shows its logical name.
            /// </summary>
            public string ColumnLabel(string table, string column) => Column(table, column)?.DisplayName?.UserLocalizedLabel?.Label ?? column;

            // Protected unless the metadata shows otherwise: a column whose metadata can't be
            // read is treated as secured.
            public bool IsSecured(string table, string column) => Column(table, column)?.IsSecured.GetValueOrDefault() ?? true;

            /// <summary>
            /// Returns one line per id, in the order given, with Name filled where a name was
            /// found. The result never holds more lines than ids.
            /// </summary>
            public List<RecordLine> Records(string table, List<Guid> ids)
            {
                // Lines are built first, so every id is returned even if the name query fails or
                // finds nothing.
                var lines = ids.Select(i => new RecordLine { Id = i.ToString("D") }).ToList();
                var meta = Table(table);
                // Skips the query on an empty id list, an unreadable table, or a table with no
                // primary id column.
                if (meta == null || ids.Count == 0 || string.IsNullOrEmpty(meta.PrimaryIdAttribute)) return lines;
                try
                {
                    // One read, under the caller's own security: a record the viewer cannot read
                    // keeps only its id.
                    var found = user.RetrieveMultiple(new QueryExpression(table)
                    {
                        ColumnSet = !string.IsNullOrEmpty(meta.PrimaryNameAttribute)
                            ? new ColumnSet(meta.PrimaryNameAttribute) : new ColumnSet(false),
                        NoLock = true,
                        Criteria = { Conditions = { new ConditionExpression(meta.PrimaryIdAttribute, ConditionOperator.In, ids.Cast<object>().ToArray()) } }
                    });
                    // Found records are matched back by their "D" formatted id. When an id appears
                    // twice in the list, only the first line gets the name.
                    foreach (var r in found.Entities)
                    {
                        var line = lines.FirstOrDefault(l => l.Id == r.Id.ToString("D"));
                        if (line != null && meta.PrimaryNameAttribute != null)
                            line.Name = Convert.ToString(r.GetAttributeValue<object>(meta.PrimaryNameAttribute));
                    }
                }
                catch (Exception) { }   // names are optional - the ids still stand
                return lines;
            }

            // Decoded into readable form - a lookup into the related record's name, an option
            // into its label, money into plain units - never the storage form. null decodes to null.
            public string Describe(string table, string column, string encoded)
            {
                // Returns the readable text of a stored value. A lookup costs one Records query
                // for each value described.
                if (encoded == null) return null;
                object decoded;
                // The codec's FormatException is the only failure caught here. The raw encoded
                // string is then shown as it is.
                try { decoded = MergeValueCodec.Decode(encoded); }
                catch (FormatException) { return encoded; }   // a row from a schema this build can't read

                if (decoded is EntityReference reference)
                {
                    string name = Records(reference.LogicalName, new List<Guid> { reference.Id }).FirstOrDefault()?.Name;
                    // A record the caller cannot read, or one deleted since, shows its id.
                    return name ?? reference.Id.ToString("D");
                }
                // Options, multi-select options and booleans all need the column metadata for
                // their labels.
                if (decoded is OptionSetValue || decoded is bool || decoded is IEnumerable<OptionSetValue>)
                {
                    var metadata = Column(table, column);
                    // Falls back to the number itself. For example, value 3 with no matching
                    // option label shows as "3".
                    Func<int, string> label = v => OptionLabel(metadata, v) ?? v.ToString(CultureInfo.InvariantCulture);
                    if (decoded is OptionSetValue option) return label(option.Value);
                    if (decoded is bool flag)
                    {
                        // The column's own labels for true and false where it has them, else "Yes"/"No".
                        var booleanOptions = (metadata as Microsoft.Xrm.Sdk.Metadata.BooleanAttributeMetadata)?.OptionSet;
                        return (flag ? booleanOptions?.TrueOption : booleanOptions?.FalseOption)
                                ?.Label?.UserLocalizedLabel?.Label
                               ?? (flag ? "Yes" : "No");
                    }
                    // A multi-select value joins its labels with ", ", for example "Red, Blue".
                    return string.Join(", ", ((IEnumerable<OptionSetValue>)decoded).Select(o => label(o.Value)));
                }
                // Dates are written in round-trip "o" format with the invariant culture.
                if (decoded is DateTime date) return date.ToString("o", CultureInfo.InvariantCulture);
                // Money shows only its amount, in invariant form, so 1234.5 reads "1234.5" with no
                // currency symbol.
                if (decoded is Money money) return money.Value.ToString(CultureInfo.InvariantCulture);
                return Convert.ToString(decoded, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Looks up the label of one option value. It returns null when the column is not an
            /// option set or has no such value.
            /// </summary>
            private static string OptionLabel(AttributeMetadata metadata, int value)
            {
                var options = (metadata as EnumAttributeMetadata)?.OptionSet?.Options;
                return options?.FirstOrDefault(o => o.Value == value)?.Label?.UserLocalizedLabel?.Label;
            }
        }

        /// <summary>
        /// Builds the full detail of one merge history row. Field lines need the cow_fieldchanges
        /// JSON, moved groups come from the undo log, and the undo flags come from the system
        /// service.
        /// </summary>
        public void Detail(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var response = new DetailResponse();
            try
            {
                // A missing request is read as "{}". That leaves Id null, so TryParse fails and
                // the id error is returned.
                var request = JsonConvert.DeserializeObject<DetailRequest>(operation.cow_Request ?? "{}") ?? new DetailRequest();
                if (!Guid.TryParse(request.Id, out var id))
                    throw new InvalidPluginExecutionException("id is required.");

                var user = pluginContext.OrganizationService;
                var names = new NameReader(user, pluginContext.OrganizationServiceAsSystem);
                // The row is read with the caller's service first. A caller who cannot retrieve it
                // gets that failure in Error, and nothing else is read.
                var history = user.Retrieve("cow_mergehistory", id, new ColumnSet("cow_table", "cow_fieldchanges", "cow_notmoved"));
                string table = history.GetAttributeValue<string>("cow_table");
                string fieldChanges = history.GetAttributeValue<string>("cow_fieldchanges");
                // A null cow_fieldchanges marks a row without field detail, so Full stays false
                // and Fields stays empty.
                response.Full = fieldChanges != null;
                if (fieldChanges != null)
                {
                    // Secured columns are checked against the initiating user, not the service's
                    // own identity. A null change list gives no field lines.
                    var secured = new SecuredColumns(pluginContext.OrganizationServiceAsSystem, pluginContext.ExecutionContext.InitiatingUserId);
                    var changes = JsonConvert.DeserializeObject<FieldChangeList>(fieldChanges);
                    response.Fields.AddRange(FieldLines(changes?.Fields ?? new List<FieldChange>(), table, names, secured));
                }

                // The log is read with the caller's service, and record names below are read the
                // same way.
                var log = MergeUndo.ReadLog(user, id);
                Describe(log, names, response);
                // The history row's list comes first, so its entries keep their order, and
                // log-only entries follow.
                response.NotMoved = (history.GetAttributeValue<string>("cow_notmoved") ?? "").Split('\n')
                    .Concat(log.NotMoved)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .ToList();

                var system = pluginContext.OrganizationServiceAsSystem;
                // The role check and the undo refusal both use the system service. The row is read
                // again with the columns MergeUndo needs.
                response.CanUndo = DqaRoles.IsAdmin(system, pluginContext.ExecutionContext.InitiatingUserId);
                response.UndoBlocked = MergeUndo.Refusal(system, system.Retrieve("cow_mergehistory", id, new ColumnSet(MergeUndo.HeaderColumns)));
            }
            catch (Exception e) { response.Error = e.Message; }
            // Runs on success and on error alike, so every call leaves a response on the
            // operation.
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        // A secured column the viewer cannot read shows as hidden; its values never cross.
        private static List<FieldLine> FieldLines(List<FieldChange> changes, string table, NameReader names, SecuredColumns secured)
        {
            // Builds one line per recorded change, in recorded order.
            var lines = new List<FieldLine>();
            foreach (var change in changes)
            {
                var line = new FieldLine
                {
                    Column = change.Attribute,
                    Label = names.ColumnLabel(table, change.Attribute),
                    Unrecorded = change.Unrecorded
                };
                // IsSecured treats unknown metadata as secured. Such a column shows only to a user
                // whom SecuredColumns lets read it, for example a system administrator. Hidden
                // wins over Unrecorded, so both flags can be set.
                if (names.IsSecured(table, change.Attribute) && !secured.CanRead(table, change.Attribute))
                    line.Hidden = true;
                else if (!change.Unrecorded)
                {
                    line.Before = names.Describe(table, change.Attribute, change.Before);
                    line.After = names.Describe(table, change.Attribute, change.After);
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Public entry to the same field lines for callers outside Detail. It uses fresh caches
        /// for each call.
        /// </summary>
        public static List<FieldLine> DescribeFields(IOrganizationService user, IOrganizationService system, Guid userId, string table, List<FieldChange> changes)
        {
            return FieldLines(changes, table, new NameReader(user, system), new SecuredColumns(system, userId));
        }

        /// <summary>
        /// Turns the undo log into moved groups in a fixed order: children, activity parties,
        /// links, then marketing lists.
        /// </summary>
        private static void Describe(MergeLog log, NameReader names, DetailResponse response)
        {
            // Each reparented entry is already one table and lookup. Its Ids are strings, so
            // Guid.Parse throws on a malformed one.
            foreach (var entry in log.Reparented)
            {
                var group = new MovedGroup
                {
                    Kind = "children",
                    Table = entry.Entity,
                    TableLabel = names.TableLabel(entry.Entity),
                    TableSingular = names.TableSingular(entry.Entity),
                    Via = names.ColumnLabel(entry.Entity, entry.Attribute),
                    Count = entry.Ids.Count
                };
                group.Records = names.Records(entry.Entity, entry.Ids.Take(NamesPerGroup).Select(Guid.Parse).ToList());
                response.Moved.Add(group);
            }

            // Party rows are grouped by activity table. An activity can appear in several party
            // rows, for example when the record is both sender and recipient.
            foreach (var byTable in log.Parties.GroupBy(p => p.ActivityEntity))
            {
                var group = new MovedGroup
                {
                    Kind = "activity parties",
                    Table = byTable.Key,
                    TableLabel = names.TableLabel(byTable.Key),
                    TableSingular = names.TableSingular(byTable.Key),
                    Via = string.Join(", ", byTable.Select(p => names.ColumnLabel(byTable.Key, p.Field)).Distinct()),
                    Count = byTable.Select(p => p.ActivityId).Distinct().Count()
                };
                // Duplicates are removed before the cap, so the first 50 named lines are 50
                // different activities.
                group.Records = names.Records(byTable.Key, byTable.Select(p => Guid.Parse(p.ActivityId)).Distinct().Take(NamesPerGroup).ToList());
                response.Moved.Add(group);
            }

            // Links are grouped by relationship and other table. Via shows the relationship name
            // as stored, because no label lookup is made for it.
            foreach (var byLink in log.Associations.GroupBy(a => new { a.Relationship, a.OtherEntity }))
            {
                var group = new MovedGroup
                {
                    Kind = "links",
                    Table = byLink.Key.OtherEntity,
                    TableLabel = names.TableLabel(byLink.Key.OtherEntity),
                    TableSingular = names.TableSingular(byLink.Key.OtherEntity),
                    Via = byLink.Key.Relationship,
                    Count = byLink.Count()
                };
                group.Records = names.Records(byLink.Key.OtherEntity, byLink.Select(a => Guid.Parse(a.OtherId)).Take(NamesPerGroup).ToList());
                response.Moved.Add(group);
            }

            // All marketing list memberships form one group under the list table, with a fixed Via
            // text.
            if (log.Lists.Count > 0)
            {
                var group = new MovedGroup
                {
                    Kind = "lists",
                    Table = "list",
                    TableLabel = names.TableLabel("list"),
                    TableSingular = names.TableSingular("list"),
                    Via = "Marketing list members",
                    Count = log.Lists.Count
                };
                // List ids are not deduplicated before the cap.
                group.Records = names.Records("list", log.Lists.Select(l => Guid.Parse(l.ListId)).Take(NamesPerGroup).ToList());
                response.Moved.Add(group);
            }
        }

        // Undoes one merge for as long as the foreground budget allows; a large merge may stop
        // part of the way and be undone again to go on.
        public void Undo(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // PrepareUndo sets Error and returns null for a non-admin, so the request is not read
            // at all.
            var response = new UndoResponse();
            var undo = PrepareUndo(pluginContext, message => response.Error = message);
            if (undo != null)
            {
                var request = JsonConvert.DeserializeObject<DetailRequest>(operation.cow_Request ?? "{}") ?? new DetailRequest();
                // The deadline is set just before the undo starts, so the 60 seconds cover only
                // the undo itself. A "paused" outcome gets a message telling the user to run it
                // again or in the background.
                if (!Guid.TryParse(request.Id, out var id))
                    response.Error = "id is required.";
                else
                    try { undo.Deadline = DateTime.UtcNow + ForegroundBudget; response.Result = undo.Undo(id); if (response.Result.Outcome == "paused") response.Result.Message = "Undone part of the way - it is a large merge. Undo it again to go on, or undo it in the background."; }
                    catch (Exception e) { response.Error = e.Message; }
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Result and Error are separate, so a failure leaves Result null.
        /// </summary>
        [DataContract] public class UndoResponse { [DataMember(Name = "result")] public MergeUndoResult Result { get; set; } [DataMember(Name = "error")] public string Error { get; set; } }

        // Undo the merges a filter selects. A filter that selects everything is refused; the rest
        // runs for as long as the foreground budget allows.
        public void UndoBulk(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Gets the same admin check as Undo before anything else.
            var response = new UndoBulkResponse();
            var undo = PrepareUndo(pluginContext, message => response.Error = message);
            if (undo != null)
            {
                var request = JsonConvert.DeserializeObject<UndoBulkRequest>(operation.cow_Request ?? "{}") ?? new UndoBulkRequest();
                // A filter that selects everything is refused before any merge is touched.
                // Otherwise MergeUndoBatch.Run builds the whole response, including any error.
                if (MergeUndoBatch.IsUnbounded(request))
                    response.Error = "Pick the merges to undo, or filter them (by run, table, where they were started or who started them).";
                else
                    response = MergeUndoBatch.Run(undo, pluginContext.OrganizationServiceAsSystem, request,
                        ForegroundBudget);
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Count is zero whenever Error is set.
        /// </summary>
        [DataContract] public class UndoCountResponse { [DataMember(Name = "count")] public int Count { get; set; } [DataMember(Name = "error")] public string Error { get; set; } }

        // How many merges the filter still has left to undo.
        public void UndoCount(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Applies the same unbounded-filter refusal as UndoBulk before counting, and passes
            // 1000000 to CountRemaining.
            var response = new UndoCountResponse();
            try
            {
                var request = JsonConvert.DeserializeObject<UndoBulkRequest>(operation.cow_Request ?? "{}") ?? new UndoBulkRequest();
                if (MergeUndoBatch.IsUnbounded(request))
                    throw new InvalidPluginExecutionException("Pick the merges to undo, or filter them.");
                response.Count = MergeUndoBatch.CountRemaining(pluginContext.OrganizationServiceAsSystem, request, 1000000);
            }
            catch (Exception e) { response.Error = e.Message; }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        // One rule for both undo operations: only the Admin role may undo, checked with the
        // system's service.
        private static MergeUndo PrepareUndo(PluginContext pluginContext, Action<string> fail)
        {
            // Both undo operations act for the user who started the request, not for the plugin's
            // running identity.
            var initiator = pluginContext.ExecutionContext.InitiatingUserId;
            if (!DqaRoles.IsAdmin(pluginContext.OrganizationServiceAsSystem, initiator))
            {
                fail("Undoing a merge needs the Data Quality App - Admin role.");
                return null;
            }
            // The MergeUndo gets both services, the execution context and the initiator. The
            // logger is built with its flag set to false.
            return new MergeUndo(pluginContext.OrganizationService,
                pluginContext.OrganizationServiceAsSystem, new OptionalLogger(pluginContext.TracingService,
                    false),
                pluginContext.ExecutionContext, initiator);
        }

        // The merge history settings: how much is recorded, whether recording is strict, how long
        // history is kept, and whether the platform's own merge may be used.
        [DataContract] public class Settings
        {
            /// <summary>
            /// Stored lowercase as "full", "summary" or "off" by SaveSettings.
            /// </summary>
            [DataMember(Name = "level")] public string Level { get; set; }
            [DataMember(Name = "strict")] public bool Strict { get; set; }
            [DataMember(Name = "retentionDays")] public int RetentionDays { get; set; }
            [DataMember(Name = "platformMerge")] public bool PlatformMerge { get; set; }
        }

        /// <summary>
        /// Returned by both GetSettings and SaveSettings. Retention is set only by a save.
        /// </summary>
        [DataContract] public class SettingsResponse
        {
            [DataMember(Name = "settings")] public Settings Settings { get; set; }
            [DataMember(Name = "canEdit")] public bool CanEdit { get; set; }
            [DataMember(Name = "canUndo")] public bool CanUndo { get; set; }
            [DataMember(Name = "canMoveRest")] public bool CanMoveRest { get; set; }   // Administrator or bulk operator
            [DataMember(Name = "retention")] public string Retention { get; set; }
            [DataMember(Name = "error")] public string Error { get; set; }
        }

        // Any caller may read the settings; the flags say what the caller may do with them.
        public void GetSettings(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Read with the system service, so callers without access to the settings table still
            // get the values.
            var response = new SettingsResponse();
            try
            {
                var system = pluginContext.OrganizationServiceAsSystem;
                DqaSettings.Reset();   // read the current values, not cached ones
                response.Settings = Read(system);
                // Editing and undoing share the Admin role check. Moving the rest also allows the
                // bulk operator role.
                response.CanEdit = DqaRoles.IsAdmin(system, pluginContext.ExecutionContext.InitiatingUserId);
                response.CanUndo = response.CanEdit;
                response.CanMoveRest = response.CanEdit
                    || DqaRoles.IsAdminOrBulkOperator(system, pluginContext.ExecutionContext.InitiatingUserId);
            }
            catch (Exception e) { response.Error = e.Message; }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        // Admin only; values outside the allowed ones are refused.
        public void SaveSettings(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var response = new SettingsResponse();
            try
            {
                var system = pluginContext.OrganizationServiceAsSystem;
                if (!DqaRoles.IsAdmin(system, pluginContext.ExecutionContext.InitiatingUserId))
                    throw new InvalidPluginExecutionException(
                        "Changing these settings needs the Data Quality App - Admin role.");

                // Nothing is written until the role check, the level and the retention have all
                // passed, so a refused save changes no setting.
                var incoming = JsonConvert.DeserializeObject<Settings>(operation.cow_Request ?? "{}") ?? new Settings();
                // The level is stored in lowercase.
                string level = (incoming.Level ?? "").Trim().ToLowerInvariant();
                // Trims and lowercases the level, so " Full " is accepted as "full". Any other
                // value, including an empty one, is refused.
                if (level != "full" && level != "summary" && level != "off")
                    throw new InvalidPluginExecutionException("Merge history must be full, summary or off.");
                // Allows 0 to 3650 days inclusive. The message describes 0 as keeping history
                // always.
                if (incoming.RetentionDays < 0 || incoming.RetentionDays > 3650)
                    throw new InvalidPluginExecutionException("Keep merge history for 0 (always) to 3650 days.");

                // The four keys are written one by one. If a later write fails, the earlier ones
                // stay saved and Error reports the failure.
                Write(system, "merge.history", level);
                Write(system, "merge.history.strict", incoming.Strict ? "true" : "false");
                Write(system, "merge.history.retentiondays", incoming.RetentionDays.ToString(CultureInfo.InvariantCulture));
                Write(system, "merge.platformmerge", incoming.PlatformMerge ? "true" : "false");
                // Clears the settings cache after writing, so Read and later callers see the new
                // values.
                DqaSettings.Reset();

                // Keep the clean-up job in step with the retention.
                try { response.Retention = MergeHistoryRetention.Ensure(system, incoming.RetentionDays); }
                catch (Exception e) { response.Retention = "The clean-up job could not be updated: " + e.Message; }

                // Values are read back from storage, so the response shows what was actually
                // saved.
                response.Settings = Read(system);
                response.CanEdit = true;
                response.CanUndo = true;
            }
            catch (Exception e) { response.Error = e.Message; }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Defaults apply when a key is missing: strict on, MergeHistoryRetention.DefaultDays for
        /// retention, and the platform merge off.
        /// </summary>
        private static Settings Read(IOrganizationService system) => new Settings
        {
            Level = MergeHistoryRecorder.Level(system),
            Strict = DqaSettings.GetBool(system, "merge.history.strict", true),
            RetentionDays = DqaSettings.GetInt(system, "merge.history.retentiondays", MergeHistoryRetention.DefaultDays),
            PlatformMerge = DqaSettings.GetBool(system, "merge.platformmerge", false)
        };

        // Upsert by key: the first match is updated and any duplicates are deleted.
        private static void Write(IOrganizationService system, string key, string value)
        {
            // Every row with this key is read, so duplicate rows can be found and removed.
            var found = system.RetrieveMultiple(new QueryExpression("cow_dqasetting")
            {
                ColumnSet = new ColumnSet("cow_value"),
                Criteria = { Conditions = { new ConditionExpression("cow_name", ConditionOperator.Equal, key) } }
            }).Entities.ToList();
            // No row yet, so one is created and there is nothing to tidy.
            if (found.Count == 0)
            {
                var setting = new Entity("cow_dqasetting");
                setting["cow_name"] = key;
                setting["cow_value"] = value;
                system.Create(setting);
                return;
            }

            // The update is skipped when the value is unchanged.
            if (found[0].GetAttributeValue<string>("cow_value") != value)
            {
                var update = new Entity("cow_dqasetting", found[0].Id);
                update["cow_value"] = value;
                system.Update(update);
            }
            // Rows after the first are deleted. Which row survives depends on the order the query
            // returns them in.
            foreach (var extra in found.Skip(1))
                system.Delete("cow_dqasetting", extra.Id);
        }

        // Whether a user may read a secured column: system administrators always may, anyone
        // else through a field security profile of their own or of one of their teams.
        public class SecuredColumns
        {
            /// <summary>
            /// A field permission counts as readable only when its canread value equals this
            /// constant.
            /// </summary>
            private const int Allowed = 4;
            /// <summary>
            /// Security roles made from this role template make a user a system administrator.
            /// </summary>
            public static readonly Guid SystemAdministratorTemplate = new Guid("627090ff-40a3-4053-8790-584edc5be201");

            private readonly IOrganizationService system;
            private readonly Guid userId;
            /// <summary>
            /// Null until first asked, then cached for the life of this instance.
            /// </summary>
            private bool? administrator;
            /// <summary>
            /// Team and profile ids are cached by their first successful read. A failed read leaves
            /// them null, so the next call tries again.
            /// </summary>
            private List<Guid> teams;
            private List<Guid> profiles;
            /// <summary>
            /// Readable columns for each table, with table and column names compared without regard
            /// to case.
            /// </summary>
            private readonly Dictionary<string, HashSet<string>> readable = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            public SecuredColumns(IOrganizationService system, Guid userId)
            {
                this.system = system;
                this.userId = userId;
            }

            /// <summary>
            /// Answers whether the user may read a secured column. At most one role check is made
            /// per instance, plus one permission query per table.
            /// </summary>
            public bool CanRead(string table, string column)
            {
                // An empty user id can read nothing, and no query is made for it.
                if (userId == Guid.Empty) return false;
                if (administrator == null) administrator = IsSystemAdministrator();
                if (administrator.Value) return true;

                // A table is resolved once. Its set then answers every column of that table
                // without further queries.
                if (!readable.TryGetValue(table, out var readableColumns))
                {
                    readableColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        // Profiles are loaded on the first table that needs them. A user with no
                        // profiles gets an empty set and no permission query.
                        if (profiles == null) profiles = Profiles();
                        if (profiles.Count > 0)
                        {
                            var query = new QueryExpression("fieldpermission")
                            {
                                ColumnSet = new ColumnSet("attributelogicalname"),
                                NoLock = true
                            };
                            query.Criteria.AddCondition("fieldsecurityprofileid", ConditionOperator.In, profiles.Cast<object>().ToArray());
                            query.Criteria.AddCondition("entityname", ConditionOperator.Equal, table);
                            query.Criteria.AddCondition("canread", ConditionOperator.Equal, Allowed);
                            foreach (var permission in system.RetrieveMultiple(query).Entities)
                            {
                                string name = permission.GetAttributeValue<string>("attributelogicalname");
                                if (!string.IsNullOrEmpty(name)) readableColumns.Add(name);
                            }
                        }
                    }
                    catch (Exception) { readableColumns.Clear(); }   // nothing proved readable
                    // The set is cached even when empty after a failure. A failed table stays
                    // unreadable for the rest of this instance's life.
                    readable[table] = readableColumns;
                }
                return readableColumns.Contains(column);
            }

            /// <summary>
            /// Checks the user's own roles and those of their teams against the administrator
            /// template. Any failure answers false.
            /// </summary>
            private bool IsSystemAdministrator()
            {
                try
                {
                    var userRoles = new QueryExpression("systemuserroles")
                    {
                        ColumnSet = new ColumnSet("roleid"),
                        NoLock = true
                    };
                    userRoles.Criteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);
                    var roles = system.RetrieveMultiple(userRoles).Entities.Select(e => e.GetAttributeValue<Guid>("roleid")).ToList();

                    // Team roles are queried only when the user belongs to a team. Teams() returns
                    // its cached list on the second call.
                    if (Teams().Count > 0)
                    {
                        var teamRoles = new QueryExpression("teamroles")
                        {
                            ColumnSet = new ColumnSet("roleid"),
                            NoLock = true
                        };
                        teamRoles.Criteria.AddCondition("teamid", ConditionOperator.In, Teams().Cast<object>().ToArray());
                        roles.AddRange(system.RetrieveMultiple(teamRoles).Entities.Select(e => e.GetAttributeValue<Guid>("roleid")));
                    }

                    // Empty ids are dropped. With no roles left, the user can't be an
                    // administrator and no further query is made.
                    roles = roles.Where(r => r != Guid.Empty).Distinct().ToList();
                    if (roles.Count == 0) return false;

                    var administratorRole = new QueryExpression("role")
                    {
                        ColumnSet = new ColumnSet(false),
                        TopCount = 1,
                        NoLock = true
                    };
                    administratorRole.Criteria.AddCondition("roleid", ConditionOperator.In, roles.Cast<object>().ToArray());
                    // TopCount 1 is enough, because one matching role decides the answer.
                    administratorRole.Criteria.AddCondition("roletemplateid", ConditionOperator.Equal, SystemAdministratorTemplate);
                    return system.RetrieveMultiple(administratorRole).Entities.Count > 0;
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// The user's team ids, read once and cached. Exceptions are not caught here, so they
            /// reach the caller's try block.
            /// </summary>
            private List<Guid> Teams()
            {
                if (teams != null) return teams;
                var membership = new QueryExpression("teammembership")
                {
                    ColumnSet = new ColumnSet("teamid"),
                    NoLock = true
                };
                membership.Criteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);
                teams = system.RetrieveMultiple(membership).Entities
                    .Select(e => e.GetAttributeValue<Guid>("teamid"))
                    .Where(t => t != Guid.Empty)
                    .Distinct()
                    .ToList();
                return teams;
            }

            /// <summary>
            /// Combines the user's own field security profiles with those of their teams, without
            /// empty ids or duplicates.
            /// </summary>
            private List<Guid> Profiles()
            {
                var userProfiles = new QueryExpression("systemuserprofiles")
                {
                    ColumnSet = new ColumnSet("fieldsecurityprofileid"),
                    NoLock = true
                };
                userProfiles.Criteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);
                var found = system.RetrieveMultiple(userProfiles).Entities.Select(e => e.GetAttributeValue<Guid>("fieldsecurityprofileid")).ToList();

                if (Teams().Count > 0)
                {
                    var teamProfiles = new QueryExpression("teamprofiles")
                    {
                        ColumnSet = new ColumnSet("fieldsecurityprofileid"),
                        NoLock = true
                    };
                    teamProfiles.Criteria.AddCondition("teamid", ConditionOperator.In, Teams().Cast<object>().ToArray());
                    found.AddRange(system.RetrieveMultiple(teamProfiles).Entities.Select(e => e.GetAttributeValue<Guid>("fieldsecurityprofileid")));
                }

                return found.Where(p => p != Guid.Empty).Distinct().ToList();
            }
        }
    }
}
