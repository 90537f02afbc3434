using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DuplicateDetection.Data.Models;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// "Merged with" records which record a merged record was merged into, so merged records
    /// can be listed and traced.
    ///
    /// Two columns can carry this:
    ///   - dd_mergedwithid, a lookup to the record the merged record went into. Created per table
    ///     as a one-to-many relationship of the table to itself.
    ///   - dd_mergedwith, an older text column holding the target's id. Relabelled as old once the
    ///     lookup exists.
    /// </summary>
    public static class MergeTracking
    {
        /// <summary>
        /// The lookup column to the record this one was merged into.
        /// </summary>
        public const string LookupColumn = "dd_mergedwithid";
        /// <summary>
        /// Must stay the schema-name form of LookupColumn. Dataverse builds the logical name by
        /// lower-casing it, and IsTrackingColumn and Stamp look for that lower-case name.
        /// </summary>
        public const string LookupSchemaName = "dd_MergedWithId";

        /// <summary>
        /// The older text column; relabelled once <see cref="LookupColumn" /> exists.
        /// </summary>
        public const string LegacyColumn = "dd_mergedwith";

        /// <summary>
        /// Used as the lookup's label when it is created, and as the legacy column's label once it
        /// is relabelled.
        /// </summary>
        public const string DisplayName = "Merged With";
        public const string LegacyDisplayName = "Merged With (old)";

        /// Values of <see cref="TableStatus.State" />.
        public const string StateEnabled = "enabled";
        /// <summary>
        /// Legacy means only the text column exists. Off means neither column exists but the lookup
        /// can be created. Unsupported means the table was not found, or the lookup cannot be added
        /// and there is no legacy column.
        /// </summary>
        public const string StateLegacy = "legacy";
        public const string StateOff = "off";
        public const string StateUnsupported = "unsupported";

        /// <summary>
        /// The name of the saved view that lists merged records.
        /// </summary>
        public const string ViewName = "Merged records";

        /// <summary>
        /// How long a missing column is trusted before it is checked for again.
        /// </summary>
        public static readonly TimeSpan RecheckAbsentAfter = TimeSpan.FromSeconds(30.0);

        /// <summary>
        /// Views already made this process, so each table is checked once.
        /// </summary>
        private static readonly HashSet<string> viewKnown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards viewKnown, a non-thread-safe set held in a static field, so every caller in the
        /// process shares it.
        /// </summary>
        private static readonly object viewLock = new object();

        /// <summary>
        /// Case-insensitive, and true for either the lookup or the legacy column.
        /// </summary>
        public static bool IsTrackingColumn(string column)
        {
            return string.Equals(column, LookupColumn, StringComparison.OrdinalIgnoreCase)
                || string.Equals(column, LegacyColumn, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for the one-to-many relationship behind the lookup.</summary>
        public static bool IsTrackingRelationship(OneToManyRelationshipMetadata relationship)
        {
            // Matched on the referencing column only, so the schema name of the relationship does
            // not matter.
            return relationship != null
                && string.Equals(relationship.ReferencingAttribute, LookupColumn, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The one-to-many relationship's schema name on <paramref name="table" />.
        /// </summary>
        public static string RelationshipSchemaName(string table)
        {
            // For "account" this gives "dd_account_mergedwith". Enable uses it to find a
            // relationship that exists even though Create threw.
            return "dd_" + table + "_mergedwith";
        }

        public static string[] WithoutTrackingColumns(string[] fields)
        {
            // Null stays null rather than becoming empty, and the remaining fields keep their
            // order.
            return fields == null ? null : fields.Where(f => !IsTrackingColumn(f)).ToArray();
        }

        /// <summary>
        /// Records on the merged record which record it was merged into. A column that is absent
        /// is skipped.
        /// </summary>
        /// <returns>The columns that were set. Empty when neither exists.</returns>
        public static string[] Stamp(IOrganizationService orgServiceAsSystem, BypassExecutionSettings bypassSettings, OptionalLogger logger, string table, Guid sourceId, Guid targetId)
        {
            var stamped = new List<string>();
            try
            {
                var target = new Entity(table, sourceId);
                // Each column is probed separately, so a table with only one of them still gets
                // that one set. With both, both go out in the single update below.
                if (ColumnProbe.Exists(orgServiceAsSystem, table, LookupColumn, RecheckAbsentAfter))
                {
                    // Points into the same table, because the lookup is a relationship of the
                    // table to itself.
                    target[LookupColumn] = new EntityReference(table, targetId);
                    stamped.Add(LookupColumn);
                }

                if (ColumnProbe.Exists(orgServiceAsSystem, table, LegacyColumn, RecheckAbsentAfter))
                {
                    // The legacy column holds the target's id as text.
                    target[LegacyColumn] = targetId.ToString();
                    stamped.Add(LegacyColumn);
                }

                // No update is sent when neither column exists.
                if (stamped.Count == 0)
                {
                    return new string[0];
                }

                Common.UpdateWithOptionalBypass(orgServiceAsSystem, bypassSettings, target, logger);
                if (logger != null)
                {
                    logger.Log("Merged With recorded (" + string.Join(", ", stamped) + ")");
                }

                return stamped.ToArray();
            }
            catch (Exception ex)
            {
                // Best-effort by design: losing the marker must not lose the merge.
                if (logger != null)
                {
                    logger.Log("Merged With could not be recorded: " + ex.Message);
                }

                // Same result as when neither column exists; only the log tells the two apart.
                return new string[0];
            }
        }

        /// <summary>Removes the merge marker from a record.</summary>
        public static void Clear(IOrganizationService orgServiceAsSystem, BypassExecutionSettings bypassSettings, string table, Guid recordId)
        {
            var target = new Entity(table, recordId);
            // Called without RecheckAbsentAfter, unlike Stamp.
            if (ColumnProbe.Exists(orgServiceAsSystem, table, LookupColumn))
            {
                target[LookupColumn] = null;
            }

            if (ColumnProbe.Exists(orgServiceAsSystem, table, LegacyColumn))
            {
                target[LegacyColumn] = null;
            }

            // Nothing to clear when neither column exists.
            if (target.Attributes.Count == 0)
            {
                return;
            }

            // Unlike Stamp, a failure here is not caught and reaches the caller.
            Common.UpdateWithOptionalBypass(orgServiceAsSystem, bypassSettings, target, null);
        }

        /// <summary>
        /// The DataMember names are the serialized form, so changing one changes what readers
        /// receive. Renaming a property does not.
        /// </summary>
        [DataContract]
        public class TableStatus
        {
            [DataMember(Name = "table")] public string Table { get; set; }

            [DataMember(Name = "displayName")] public string TableDisplayName { get; set; }

            [DataMember(Name = "state")] public string State { get; set; }

            /// <summary>The table has the legacy text column.</summary>
            [DataMember(Name = "hasLegacyColumn")] public bool HasLegacyColumn { get; set; }

            /// <summary>Why the lookup cannot be set up on the table.</summary>
            [DataMember(Name = "reason")] public string Reason { get; set; }
        }

        /// <summary>
        /// Reports whether merge tracking is set up on the table, looked up by logical name.
        /// </summary>
        public static TableStatus Status(IOrganizationService orgServiceAsSystem, string table)
        {
            var status = new TableStatus { Table = table };
            RetrieveEntityResponse metadata;
            try
            {
                // Unpublished metadata is included, so a lookup just created by Enable is already
                // seen.
                metadata = (RetrieveEntityResponse)orgServiceAsSystem.Execute(new RetrieveEntityRequest
                {
                    LogicalName = table,
                    EntityFilters = EntityFilters.Attributes,
                    RetrieveAsIfPublished = true,
                });
            }
            catch (Exception)
            {
                // Any failure of this read, not only a missing table, is reported as not found.
                status.State = StateUnsupported;
                status.Reason = "The table '" + table + "' was not found.";
                return status;
            }

            // Plural label first, then singular label, then the logical name.
            status.TableDisplayName = metadata.EntityMetadata.DisplayCollectionName?.UserLocalizedLabel?.Label
                ?? metadata.EntityMetadata.DisplayName?.UserLocalizedLabel?.Label
                ?? table;

            // A null attribute list is treated as no columns.
            var attributes = metadata.EntityMetadata.Attributes ?? new AttributeMetadata[0];
            var hasLookup = attributes.Any(a => string.Equals(a.LogicalName, LookupColumn, StringComparison.OrdinalIgnoreCase));
            status.HasLegacyColumn = attributes.Any(a => string.Equals(a.LogicalName, LegacyColumn, StringComparison.OrdinalIgnoreCase));

            if (hasLookup)
            {
                // Reading the status also creates a missing view. This is how a view that failed
                // during Enable gets another try.
                EnsureView(orgServiceAsSystem, metadata.EntityMetadata);
                status.State = StateEnabled;
                return status;
            }

            var unsupported = WhyNotPossible(orgServiceAsSystem, table, attributes);
            if (unsupported != null)
            {
                // Legacy takes precedence over unsupported, but the reason is kept. A non-null
                // Reason is what makes Enable refuse the table.
                status.State = status.HasLegacyColumn ? StateLegacy : StateUnsupported;
                status.Reason = unsupported;
                return status;
            }

            status.State = status.HasLegacyColumn ? StateLegacy : StateOff;
            return status;
        }

        /// <summary>
        /// Null when the lookup can be created; otherwise the reason it cannot.
        /// </summary>
        private static string WhyNotPossible(IOrganizationService service, string table, AttributeMetadata[] attributes)
        {
            if (!attributes.Any(a => a.LogicalName == "statecode"))
            {
                return "Records of this table cannot be deactivated, so they cannot be merged.";
            }

            try
            {
                var canBeReferenced = ((CanBeReferencedResponse)service.Execute(new CanBeReferencedRequest { EntityName = table })).CanBeReferenced;
                // A self-lookup needs the table to be allowed on both the one side and the many
                // side.
                var canBeReferencing = ((CanBeReferencingResponse)service.Execute(new CanBeReferencingRequest { EntityName = table })).CanBeReferencing;
                if (!canBeReferenced || !canBeReferencing)
                {
                    return "Dataverse does not allow a lookup from this table to itself.";
                }
            }
            catch (Exception ex)
            {
                // An error during the check counts as not possible, and its message is passed on.
                return "Dataverse did not say whether this table can have the column: " + ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Creates the lookup as a one-to-many relationship of the table to itself, then makes
        /// sure the view exists and relabels the legacy column.
        /// </summary>
        public static TableStatus Enable(IOrganizationService service, IOrganizationService orgServiceAsSystem, string table)
        {
            var status = Status(orgServiceAsSystem, table);
            if (status.State == StateEnabled)
            {
                return status;
            }

            // Covers both unsupported and legacy tables whose check gave a reason.
            if (status.Reason != null)
            {
                throw new InvalidPluginExecutionException(status.Reason);
            }

            try
            {
                // Runs with the caller's service, so the caller's own privileges apply. CanCreate
                // checks the same two.
                Create(service, table);
            }
            catch (Exception)
            {
                // A failed create is only ignored when the relationship exists afterwards.
                if (!RelationshipExists(orgServiceAsSystem, table))
                {
                    throw;
                }
            }

            // Recorded as present now, so the next merge does not wait for the recheck.
            ColumnProbe.Remember(table, LookupColumn);

            try
            {
                // Read again because EnsureView needs the primary name and type code, which Status
                // does not return.
                var meta = ((RetrieveEntityResponse)orgServiceAsSystem.Execute(new RetrieveEntityRequest
                {
                    LogicalName = table,
                    EntityFilters = EntityFilters.Attributes,
                    RetrieveAsIfPublished = true,
                })).EntityMetadata;
                EnsureView(orgServiceAsSystem, meta);
            }
            catch (Exception)
            {
                // The column wins. The view is checked again the next time the status is read.
            }

            // Run after the lookup is there, so a failure here never undoes it.
            if (status.HasLegacyColumn)
            {
                // A failed relabel is dropped; the legacy column keeps its current label.
                try
                {
                    RelabelLegacy(service, table);
                }
                catch (Exception)
                {
                }
            }

            // Set without reading the status again.
            status.State = StateEnabled;
            status.Reason = null;
            return status;
        }

        /// <summary>
        /// Makes sure the public view "Merged records" exists on the table, so the merged records
        /// can be listed.
        /// </summary>
        public static void EnsureView(IOrganizationService orgServiceAsSystem, EntityMetadata metadata)
        {
            // The view needs the primary name (jump column and first cell) and the type code (grid
            // object). Without them nothing is made and the table is not cached, so a later call
            // tries again.
            if (metadata == null || string.IsNullOrEmpty(metadata.PrimaryNameAttribute) || !metadata.ObjectTypeCode.HasValue)
            {
                return;
            }

            var logical = metadata.LogicalName;
            lock (viewLock)
            {
                // A cached table skips the query entirely.
                if (viewKnown.Contains(logical))
                {
                    return;
                }
            }

            try
            {
                var saved = new QueryExpression("savedquery")
                {
                    ColumnSet = new ColumnSet("savedqueryid"),
                    TopCount = 1,
                };
                saved.Criteria.AddCondition("returnedtypecode", ConditionOperator.Equal, logical);
                // Matched by name, so a view renamed away from ViewName is not found and another
                // one is created.
                saved.Criteria.AddCondition("name", ConditionOperator.Equal, ViewName);

                // Public views only.
                saved.Criteria.AddCondition("querytype", ConditionOperator.Equal, 0);
                // An existing view is left as it is, not updated.
                if (orgServiceAsSystem.RetrieveMultiple(saved).Entities.Count == 0)
                {
                    orgServiceAsSystem.Create(BuildView(metadata));
                }

                lock (viewLock)
                {
                    viewKnown.Add(logical);
                }
            }
            catch (Exception)
            {
                // The lookup is what matters; the view is tried again on the next call.
            }
        }

        /// <summary>
        /// Precondition: ObjectTypeCode has a value, otherwise reading .Value throws.
        /// </summary>
        public static Entity BuildView(EntityMetadata metadata)
        {
            var logical = metadata.LogicalName;
            var name = metadata.PrimaryNameAttribute;
            var id = metadata.PrimaryIdAttribute;
            // Not every table has modifiedon. Without it the rows are sorted by name, ascending.
            var modifiedOn = (metadata.Attributes ?? new AttributeMetadata[0])
                .Any(a => a.LogicalName == "modifiedon");
            // Only rows with the lookup set are returned. There is no statecode filter, so
            // inactive records are included.
            var fetch =
                "<fetch version=\"1.0\" mapping=\"logical\"><entity name=\"" + logical + "\">"
                + "<attribute name=\"" + name + "\" /><attribute name=\"" + LookupColumn + "\" /><attribute name=\"statecode\" />"
                + (modifiedOn ? "<attribute name=\"modifiedon\" /><order attribute=\"modifiedon\" descending=\"true\" />" : "<order attribute=\"" + name + "\" descending=\"false\" />")
                + "<attribute name=\"" + id + "\" /><filter type=\"and\"><condition attribute=\"" + LookupColumn + "\" operator=\"not-null\" /></filter>"
                + "</entity></fetch>";
            // Each cell must be an attribute fetched above. That is why the modifiedon cell
            // depends on the same flag as its fetch attribute.
            var layout =
                "<grid name=\"resultset\" object=\"" + metadata.ObjectTypeCode.Value + "\" jump=\"" + name + "\" select=\"1\" icon=\"1\" preview=\"1\">"
                + "<row name=\"result\" id=\"" + id + "\"><cell name=\"" + name + "\" width=\"300\" /><cell name=\"" + LookupColumn + "\" width=\"250\" /><cell name=\"statecode\" width=\"100\" />"
                + (modifiedOn ? "<cell name=\"modifiedon\" width=\"150\" />" : string.Empty)
                + "</row></grid>";
            return new Entity("savedquery")
            {
                ["name"] = ViewName,
                ["description"] = "Records merged into another record, active or not - pick this view in a record's \"Merged records\" tab. Made by Duplicate Detection & Data Quality.",
                ["returnedtypecode"] = logical,
                ["querytype"] = 0,
                ["fetchxml"] = fetch,
                ["layoutxml"] = layout,

                // Never made the default view.
                ["isdefault"] = false,
            };
        }

        /// <summary>
        /// Any error is read as the relationship not existing.
        /// </summary>
        private static bool RelationshipExists(IOrganizationService orgServiceAsSystem, string table)
        {
            try
            {
                orgServiceAsSystem.Execute(new RetrieveRelationshipRequest
                {
                    Name = RelationshipSchemaName(table),
                    RetrieveAsIfPublished = true,
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The lookup's logical name is derived from LookupSchemaName, which gives LookupColumn.
        /// </summary>
        private static void Create(IOrganizationService service, string table)
        {
            service.Execute(new CreateOneToManyRequest
            {
                Lookup = new LookupAttributeMetadata
                {
                    SchemaName = LookupSchemaName,
                    DisplayName = new Label(DisplayName, 1033),
                    Description = new Label("The record this one was merged into. Set by Duplicate Detection & Data Quality when the record is merged.", 1033),
                    RequiredLevel = new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                },
                OneToManyRelationship = new OneToManyRelationshipMetadata
                {
                    SchemaName = RelationshipSchemaName(table),
                    ReferencedEntity = table,
                    ReferencingEntity = table,
                    AssociatedMenuConfiguration = new AssociatedMenuConfiguration
                    {
                        Behavior = AssociatedMenuBehavior.UseLabel,
                        Group = AssociatedMenuGroup.Details,
                        Label = new Label(ViewName, 1033),
                        Order = 10000,
                    },

                    // Deleting a record only removes the link from the records merged into it.
                    CascadeConfiguration = new CascadeConfiguration
                    {
                        Assign = CascadeType.NoCascade,
                        Delete = CascadeType.RemoveLink,
                        Merge = CascadeType.NoCascade,
                        Reparent = CascadeType.NoCascade,
                        Share = CascadeType.NoCascade,
                        Unshare = CascadeType.NoCascade,
                    },
                },
            });
        }

        private static void RelabelLegacy(IOrganizationService service, string table)
        {
            // The whole attribute is fetched and sent back, so only the display name changes.
            var retrieved = (RetrieveAttributeResponse)service.Execute(new RetrieveAttributeRequest
            {
                EntityLogicalName = table,
                LogicalName = LegacyColumn,
                RetrieveAsIfPublished = true,
            });
            retrieved.AttributeMetadata.DisplayName = new Label(LegacyDisplayName, 1033);
            // MergeLabels keeps labels in other languages that the new label does not carry.
            service.Execute(new UpdateAttributeRequest
            {
                EntityName = table,
                Attribute = retrieved.AttributeMetadata,
                MergeLabels = true,
            });
            // Publishes only this table, so the new label shows.
            service.Execute(new PublishXmlRequest
            {
                ParameterXml = "<importexportxml><entities><entity>" + table + "</entity></entities></importexportxml>",
            });
        }

        /// <summary>
        /// True when the user holds the privileges to create a column and a relationship.
        /// </summary>
        public static bool CanCreate(IOrganizationService orgServiceAsSystem, Guid userId)
        {
            // Any failure answers false.
            try
            {
                var privileges = orgServiceAsSystem.RetrieveMultiple(new QueryExpression("privilege")
                {
                    ColumnSet = new ColumnSet("privilegeid", "name"),
                    Criteria = new FilterExpression()
                    {
                        Conditions = { new ConditionExpression("name", ConditionOperator.In, new object[] { "prvCreateAttribute", "prvCreateRelationship" }) },
                    },
                }).Entities;
                var wanted = privileges.Select(e => e.Id).ToList();
                // Fewer than two means one of the privilege names was not found, so the answer is
                // no.
                if (wanted.Count < 2)
                {
                    return false;
                }

                // Only the ids are compared; the depth at which a privilege is held is not
                // checked.
                var owned = ((RetrieveUserPrivilegesResponse)orgServiceAsSystem.Execute(new RetrieveUserPrivilegesRequest
                {
                    UserId = userId,
                })).RolePrivileges.Select(p => p.PrivilegeId).ToList();

                // Both privileges are required.
                return wanted.All(owned.Contains);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
