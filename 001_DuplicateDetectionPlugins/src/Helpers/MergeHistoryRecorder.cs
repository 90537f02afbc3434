using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    // The system-side half of the Merge History. It notes what it is told — the record
    // before, the record after, what was moved — and at the end writes one summary
    // record and, if there was anything worth keeping, its list.
    //
    // Two promises shape it.
    //
    // First, the merge comes first. Nothing here refuses to let a completed merge stand:
    // if the history cannot be written, the merge is simply not undoable and says so.
    // (Strict saving is the one deliberate exception.)
    //
    // Second, recording against a merge that did not happen is a lie. That is why the
    // history is written when the merge is actually applied — the moment MergeUpdated
    // runs — and not earlier. An approval can wait months. An assistant program
    // can be cancelled after it has run.

    public class MergeHistoryRecorder
    {
        public const string Table = "cow_mergehistory";
        public const string DetailTable = "cow_mergehistorydetail";

        // cow_flow.
        public const int FlowManual = 181470000;
        public const int FlowBulk = 181470001;
        public const int FlowAssistant = 181470002;

        // cow_status.
        public const int StatusRecording = 181470000;
        public const int StatusMerged = 181470001;
        public const int StatusFailed = 181470002;
        public const int StatusUndone = 181470003;
        public const int StatusPartlyUndone = 181470004;
        public const int StatusUndoFailed = 181470005;

        // cow_level.
        public const string LevelFull = "full";
        public const string LevelSummary = "summary";
        public const string LevelOff = "off";

        // How many moved relationships go in one list record.
        public const int UnitsPerDetailRow = 10000;

        // Cached per table: displayname and primaryname do not change.
        private static readonly Dictionary<string, Tuple<string, string>> TableInfo
            = new Dictionary<string, Tuple<string, string>>();

        /// <summary>
        /// The cache is static and shared by every execution in the process, and Dictionary is not
        /// thread-safe, so each read and write takes this lock. The metadata call runs outside the
        /// lock, so two callers may both fetch it. Both then store the same pair.
        /// </summary>
        private static readonly object TableInfoGate = new object();

        private readonly IOrganizationService system;
        private readonly OptionalLogger logger;
        private readonly bool strict;

        /// <summary>
        /// Guid.Empty until the summary record is created. Written, WriteDetails, Finish and Fail
        /// all test it.
        /// </summary>
        private Guid historyId;
        /// <summary>
        /// Null means nothing has made this merge non-undoable. Only the first reason is kept.
        /// </summary>
        private string notUndoable;

        // Lists already written for earlier chunks of a large merge.
        private int sequenceBase;

        // ---- What gets written -----------------------------------------------

        public string EntityName { get; private set; }
        public Guid TargetId { get; private set; }
        public Guid SourceId { get; private set; }

        public bool Full { get; private set; }
        public bool Written { get { return historyId != Guid.Empty; } }
        public Guid HistoryId { get { return historyId; } }

        // True once the field update ran. While it is false there is nothing for a
        // crashed merge to have changed in the target, so resuming it is safe; after
        // that there is no telling which relationships already moved.
        public bool FieldsWritten { get; private set; }

        // True once the merge has changed anything at all. A merge that fails before
        // this point changed nothing, so there is nothing to undo — and saying "this
        // merge cannot be undone" would be false.
        public bool OtherChanges { get; private set; }

        public void MarkFieldsWritten()
        {
            FieldsWritten = true;
        }

        public void MarkChanged()
        {
            OtherChanges = true;
        }

        public bool ChangedAnything
        {
            get
            {
                // FieldChanges is filled before the update runs, so it counts only once
                // FieldsWritten is set. Otherwise a merge that failed between recording and
                // updating would claim changes.
                return (FieldsWritten && FieldChanges.Count > 0)
                    || OtherChanges
                    || Log.RelatedCount > 0
                    || Log.AssociationCount > 0;
            }
        }

        public string TableDisplayName { get; private set; }
        public string PrimaryNameAttribute { get; private set; }
        public string SourceName { get; private set; }
        public string TargetName { get; private set; }

        // Set when the summary is written; the details row copies it.
        public string Name { get; private set; }

        public int? SourceState { get; private set; }
        public int? SourceStatus { get; private set; }

        public MergeLog Log { get; } = new MergeLog();
        public RemainingWork Remaining { get; } = new RemainingWork();
        public List<FieldChange> FieldChanges { get; } = new List<FieldChange>();

        private MergeHistoryRecorder(IOrganizationService system, OptionalLogger logger, bool strict, bool full)
        {
            this.system = system;
            this.logger = logger;
            this.strict = strict;
            Full = full;
        }

        // ---- Settings --------------------------------------------------------

        public static string Level(IOrganizationService system)
        {
            // Case is ignored, and anything other than "summary" or "off" counts as full,
            // including a missing or misspelt setting. For example, "Summary" gives "summary" and
            // "none" gives "full".
            string value = (DqaSettings.Get(system, DqaSettings.MergeHistory, LevelFull) ?? LevelFull).ToLowerInvariant();
            return value == LevelSummary || value == LevelOff ? value : LevelFull;
        }

        // ---- Starting --------------------------------------------------------

        // Called once, when the merge is actually applied (MergeUpdated). Returns null
        // when nothing is being recorded.
        public static MergeHistoryRecorder Begin(IOrganizationService system, OptionalLogger logger,
            string entityName, Guid targetId, Guid sourceId)
        {
            string level = Level(system);
            if (level == LevelOff)
            {
                return null;
            }

            var recorder = new MergeHistoryRecorder(
                system, logger, DqaSettings.GetBool(system, DqaSettings.MergeHistoryStrict, true), level == LevelFull)
            {
                EntityName = entityName,
                TargetId = targetId,
                SourceId = sourceId
            };

            if (!recorder.Full)
            {
                // At summary level the reason is set from the start, so Finish always writes
                // cow_undoable false for these merges.
                recorder.NotUndoable("Merge History was set to Basic details only, so what the merge changed was not recorded.");
            }

            // A failure here only costs the names and the source state. They stay null and the
            // summary name falls back to the ids.
            try
            {
                recorder.ReadRecords();
            }
            catch (Exception exc)
            {
                logger?.Log("Merge history: could not read the records: " + exc.Message);
            }

            return recorder;
        }

        private void ReadRecords()
        {
            Tuple<string, string> info;
            lock (TableInfoGate)
            {
                TableInfo.TryGetValue(EntityName, out info);
            }

            if (info == null)
            {
                var metadata = (RetrieveEntityResponse)system.Execute(new RetrieveEntityRequest
                {
                    LogicalName = EntityName,
                    EntityFilters = EntityFilters.Entity
                });
                // A table with no user-localised label is shown by its logical name.
                info = Tuple.Create(
                    metadata.EntityMetadata.DisplayName?.UserLocalizedLabel?.Label ?? EntityName,
                    metadata.EntityMetadata.PrimaryNameAttribute);
                lock (TableInfoGate)
                {
                    TableInfo[EntityName] = info;
                }
            }

            TableDisplayName = info.Item1;
            PrimaryNameAttribute = info.Item2;

            // The source's state and status are read here so WriteHeader can store them on the
            // summary.
            var columns = new ColumnSet("statecode", "statuscode");
            if (!string.IsNullOrEmpty(PrimaryNameAttribute))
            {
                columns.AddColumn(PrimaryNameAttribute);
            }

            // If this throws, the display name and primary name are already set, but the source
            // state and both names stay null.
            Entity source = system.Retrieve(EntityName, SourceId, columns);
            SourceState = source.GetAttributeValue<OptionSetValue>("statecode")?.Value;
            SourceStatus = source.GetAttributeValue<OptionSetValue>("statuscode")?.Value;
            SourceName = NameOf(source);

            // The target is read only for its name, so a table without a primary name column skips
            // this read.
            if (!string.IsNullOrEmpty(PrimaryNameAttribute))
            {
                Entity target = system.Retrieve(EntityName, TargetId, new ColumnSet(PrimaryNameAttribute));
                TargetName = NameOf(target);
            }
        }

        private string NameOf(Entity record)
        {
            // Null when the table has no primary name column or the record lacks it. Non-string
            // values go through Convert.ToString.
            if (string.IsNullOrEmpty(PrimaryNameAttribute) || !record.Contains(PrimaryNameAttribute))
            {
                return null;
            }

            object value = record[PrimaryNameAttribute];
            return value == null ? null : Convert.ToString(value);
        }

        // ---- Things the log cannot recover -----------------------------------
        // Once one of these happens the merge can still be inspected, just not
        // reversed — and it says so, rather than only finding out at undo time.
        public void NotUndoable(string reason)
        {
            // First reason wins, so the earliest cause is the one reported.
            if (notUndoable == null)
            {
                notUndoable = reason;
            }
        }

        // ---- Field changes ---------------------------------------------------

        // Called with the target as it stood before the update, and the update itself.
        // Only what the update actually sets is recorded.
        public void RecordFieldChanges(Entity before, Entity update)
        {
            // At summary level FieldChanges stays empty.
            if (!Full || update == null)
            {
                return;
            }

            foreach (var field in update.Attributes)
            {
                // A column missing from the before image is treated as null. Setting it counts as
                // a change from nothing.
                object oldValue = before != null && before.Contains(field.Key) ? before[field.Key] : null;

                // A value the log cannot carry means this field cannot be put back.
                // Saying so is better than quietly writing back nothing at all.
                bool encodable = MergeValueCodec.CanEncode(oldValue) && MergeValueCodec.CanEncode(field.Value);
                if (!encodable)
                {
                    // The column stays in the list, flagged, so the count of unrestorable fields
                    // includes it.
                    FieldChanges.Add(new FieldChange { Attribute = field.Key, Unrecorded = true });
                    Log.NotMoved.Add("Column " + field.Key + ": its value type cannot be recorded, so undo will leave it.");
                    continue;
                }

                string encodedBefore = MergeValueCodec.Encode(oldValue);
                string encodedAfter = MergeValueCodec.Encode(field.Value);

                // An unchanged value is not a change, and recording it would mean
                // "undo" overwriting something that nothing else touched.
                if (encodedBefore == encodedAfter)
                {
                    continue;
                }

                FieldChanges.Add(new FieldChange { Attribute = field.Key, Before = encodedBefore, After = encodedAfter });
            }
        }

        public static string Truncate(string text, int length)
        {
            if (text == null)
            {
                return null;
            }
            // The result is at most length characters: length-1 of the text plus the ellipsis. For
            // example, ("abcdef", 4) gives "abc…". Non-empty text needs length of at least 1, or
            // Substring throws.
            return text.Length > length ? text.Substring(0, length - 1) + "…" : text;
        }

        // ---- Writing ---------------------------------------------------------

        // The summary record, written before the merge runs, so there is somewhere to
        // put a failure. If it cannot be written, the merge still goes ahead, but it
        // will not be undoable — and says so.
        public void WriteHeader(int flow, Guid? mergedBy, Guid? bulkOperationId)
        {
            var entity = new Entity(Table);
            // A merge can be undone for a year, so the name has to say which
            // records it was, not just what happened.
            Name = Truncate(
                (TableDisplayName ?? EntityName) + ": " + (SourceName ?? SourceId.ToString())
                + " → " + (TargetName ?? TargetId.ToString()), 250);
            entity["cow_name"] = Name;
            entity["cow_table"] = EntityName;
            // "D" format (hyphens, no braces). Resume reads these back with Guid.TryParse.
            entity["cow_targetid"] = TargetId.ToString("D");
            entity["cow_targetname"] = Truncate(TargetName, 250);
            entity["cow_sourceid"] = SourceId.ToString("D");
            entity["cow_sourcename"] = Truncate(SourceName, 250);
            entity["cow_flow"] = new OptionSetValue(flow);
            entity["cow_status"] = new OptionSetValue(StatusRecording);

            // Guid.Empty is treated the same as no value.
            if (mergedBy.HasValue && mergedBy.Value != Guid.Empty)
            {
                entity["cow_mergedbyid"] = new EntityReference("systemuser", mergedBy.Value);
            }

            if (bulkOperationId.HasValue && bulkOperationId.Value != Guid.Empty)
            {
                entity["cow_bulkoperationid"] = bulkOperationId.Value.ToString("D");
            }

            if (SourceState.HasValue)
            {
                entity["cow_sourcestatecode"] = SourceState.Value;
            }
            if (SourceStatus.HasValue)
            {
                entity["cow_sourcestatuscode"] = SourceStatus.Value;
            }

            // The field changes are written with the header. RecordFieldChanges has to run before
            // WriteHeader for them to be kept. Fail later replaces them with an empty list if the
            // update never ran.
            if (Full)
            {
                entity["cow_fieldchanges"] = JsonConvert.SerializeObject(new FieldChangeList { Fields = FieldChanges });
            }

            // Until Finish or Fail runs, a history left in Recording reads as not undoable.
            entity["cow_undoable"] = false; // set for real by Finish/Fail

            try
            {
                historyId = system.Create(entity);
            }
            catch (Exception exc)
            {
                // Throwing InvalidPluginExecutionException aborts the operation and shows this
                // message to the user.
                if (strict)
                {
                    throw new InvalidPluginExecutionException(
                        "The merge was not done because its history could not be saved: " + exc.Message
                        + " Nothing was changed. An administrator can let merges go ahead without history (setting merge.history.strict = false).",
                        exc);
                }

                logger?.Log("Merge history: not saved, merging without it (lenient): " + exc.Message);
                // Written stays false: this merge is not undoable, but it proceeds.
            }
        }

        // The list of what moved. A list that cannot be saved only makes this merge
        // not undoable; it never stops the merge.
        public void WriteDetails()
        {
            // Without a summary row there is nothing to attach rows to. At summary level no list
            // is kept.
            if (!Written || !Full)
            {
                return;
            }

            try
            {
                // A merge with a great deal to move records its list as several rows
                // rather than one.
                List<MergeLog> parts = Log.Units == 0 ? new List<MergeLog>() : Log.Split(UnitsPerDetailRow);

                for (int i = 0; i < parts.Count; i++)
                {
                    var row = new Entity(DetailTable);
                    // A fresh merge names rows "1 of 3", "2 of 3" and so on. A resumed one
                    // continues the sequence: with sequenceBase 3, the rows are "4 (moved later)",
                    // "5 (moved later)", with cow_sequence 4 and 5.
                    row["cow_name"] = (sequenceBase == 0
                        ? (i + 1).ToString() + " of " + parts.Count
                        : (sequenceBase + i + 1).ToString() + " (moved later)");
                    row["cow_mergehistoryid"] = new EntityReference(Table, historyId);
                    row["cow_sequence"] = sequenceBase + i + 1;
                    row["cow_itemcount"] = parts[i].Units;
                    row["cow_payload"] = parts[i].ToPayload();
                    system.Create(row);
                }
            }
            catch (Exception exc)
            {
                // Rows created before the failure stay. The whole merge is marked not undoable
                // rather than left with a partial list.
                NotUndoable("The list of moved records could not be saved: " + exc.Message);
                logger?.Log("Merge history: details not saved: " + exc.Message);
            }
        }

        // The merge succeeded. Record that, and whether what it changed can be put back.
        public void Finish()
        {
            if (!Written)
            {
                return;
            }

            var update = new Entity(Table, historyId);
            update["cow_status"] = new OptionSetValue(StatusMerged);
            update["cow_relatedcount"] = Log.RelatedCount;
            update["cow_associationcount"] = Log.AssociationCount;
            // This runs after WriteDetails has had its chance to call NotUndoable, so a failed
            // list is reflected here.
            update["cow_undoable"] = notUndoable == null;
            update["cow_notundoablereason"] = Truncate(notUndoable, 1000);
            if (Log.NotMoved.Count > 0)
            {
                update["cow_notmoved"] = Truncate(string.Join("\n", Log.NotMoved), 100000);
            }
            if (!Remaining.IsEmpty)
            {
                update["cow_remaining"] = Remaining.ToColumn();
            }

            // If this update fails, the row keeps what WriteHeader gave it: Recording, and not
            // undoable.
            try
            {
                system.Update(update);
            }
            catch (Exception exc)
            {
                logger?.Log("Merge history: status not saved: " + exc.Message);
            }

            // Cheap the rest of the time: there is exactly one job to find, and the
            // check runs at most every few hours.
            MergeHistoryRetention.EnsureOccasionally(system, logger);
        }

        // ---- Resuming --------------------------------------------------------

        // The columns a resumed merge reads from its summary record.
        public static readonly string[] RestColumns = new[]
        {
            "cow_name", "cow_table", "cow_targetid", "cow_sourceid", "cow_status",
            "cow_remaining", "cow_undoable", "cow_notundoablereason",
            "cow_relatedcount", "cow_associationcount", "cow_notmoved", "cow_undolog"
        };

        // Looks up the last sequence and carries on from there, so a list saved for a
        // new chunk stays in the same order.
        public static MergeHistoryRecorder Resume(IOrganizationService system, OptionalLogger logger, Entity header)
        {
            // An id that does not parse is left as Guid.Empty.
            Guid.TryParse(header.GetAttributeValue<string>("cow_targetid"), out Guid target);
            Guid.TryParse(header.GetAttributeValue<string>("cow_sourceid"), out Guid source);

            // The list is only extended when the history is still undoable and the setting is full
            // now. Otherwise WriteDetails writes nothing.
            bool full = header.GetAttributeValue<bool?>("cow_undoable") == true && MergeHistoryRecorder.Level(system) == MergeHistoryRecorder.LevelFull;
            // Not strict: a resumed merge never stops over its history.
            var recorder = new MergeHistoryRecorder(system, logger, false, full)
            {
                EntityName = header.GetAttributeValue<string>("cow_table"),
                TargetId = target,
                SourceId = source,
                historyId = header.Id
            };

            var latest = new QueryExpression(DetailTable)
            {
                ColumnSet = new ColumnSet("cow_sequence"),
                TopCount = 1,
                NoLock = true
            };
            latest.Criteria.AddCondition("cow_mergehistoryid", ConditionOperator.Equal, header.Id);
            latest.AddOrder("cow_sequence", OrderType.Descending);
            Entity last = system.RetrieveMultiple(latest).Entities.FirstOrDefault();
            // With no rows yet, this is 0, and numbering starts at 1 with the "of N" names.
            recorder.sequenceBase = last?.GetAttributeValue<int?>("cow_sequence") ?? 0;

            return recorder;
        }

        // The rest of a resumed merge. The headline moves on whether or not this sweep
        // had anything to move — what says the remainder shrank is what stops a
        // permanent failure looping, and a record whose sweep moved nothing but
        // which named a remainder to retry has to stop too.
        public void FinishRest(Entity header)
        {
            // Runs before the update below, so a list that could not be saved sets notUndoable in
            // time to be written.
            WriteDetails();

            var update = new Entity(Table, historyId);
            // Counts are cumulative: a header at 120 plus 30 moved in this sweep gives 150. The
            // header must carry these columns, as listed in RestColumns.
            update["cow_relatedcount"] = (header.GetAttributeValue<int?>("cow_relatedcount") ?? 0) + Log.RelatedCount;
            update["cow_associationcount"] = (header.GetAttributeValue<int?>("cow_associationcount") ?? 0) + Log.AssociationCount;
            if (Log.NotMoved.Count > 0)
            {
                string before = header.GetAttributeValue<string>("cow_notmoved");
                update["cow_notmoved"] = Truncate((string.IsNullOrEmpty(before) ? "" : before + "\n") + string.Join("\n", Log.NotMoved), 100000);
            }
            // Always written, even when empty, so the previous sweep's remainder is replaced
            // rather than kept.
            update["cow_remaining"] = Remaining.ToColumn();
            if (notUndoable != null)
            {
                // Only a history still marked undoable is changed, so an earlier
                // reason is not overwritten.
                if (header.GetAttributeValue<bool?>("cow_undoable") == true)
                {
                    update["cow_undoable"] = false;
                    update["cow_notundoablereason"] = Truncate(notUndoable, 1000);
                }
            }
            update["cow_undolog"] = null; // an older record kept its moves here
            // Unlike Finish and Fail, a failed update here is not caught. It reaches the caller.
            system.Update(update);
        }

        // The merge threw. Mark the history failed with what is known, and say whether
        // the merge may still have been partly applied.
        public void Fail(Exception error)
        {
            if (!Written)
            {
                return;
            }

            // The list has to be saved before the record is marked failed: a
            // failed record is never resumed, so anything that fails after this point
            // would strand a merge whose list was never written.
            WriteDetails();

            var update = new Entity(Table, historyId);
            update["cow_status"] = new OptionSetValue(StatusFailed);
            // A null error leaves the column empty.
            update["cow_error"] = Truncate(error?.Message, 4000);
            update["cow_relatedcount"] = Log.RelatedCount;
            update["cow_associationcount"] = Log.AssociationCount;

            // The field update never ran, so there are no field changes to put back.
            if (Full && !FieldsWritten)
            {
                update["cow_fieldchanges"] = JsonConvert.SerializeObject(new FieldChangeList());
            }

            // A merge that changed nothing has nothing to undo, and says so.
            bool changed = ChangedAnything;
            if (!changed)
            {
                NotUndoable("The merge failed before it changed anything, so there is nothing to undo.");
            }

            // All three must hold. At summary level Full is false, so a failed merge is never
            // undoable.
            update["cow_undoable"] = Full && changed && notUndoable == null;
            update["cow_notundoablereason"] = Truncate(notUndoable, 1000);
            if (Log.NotMoved.Count > 0)
            {
                update["cow_notmoved"] = Truncate(string.Join("\n", Log.NotMoved), 100000);
            }

            try
            {
                system.Update(update);
            }
            catch (Exception)
            {
                // The merge's own failure is what matters; this only means the partial
                // record could not be annotated. The record is still there, with what
                // was written as it began.
            }
        }
    }
}
