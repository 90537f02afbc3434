using System;
using System.Collections.Generic;
using System.Linq;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// Computes a record's match key columns in memory, as PhoneticFieldFiller would write them on save, so a record that is
    /// not saved yet (or whose keys are out of date) can be matched on its keys.
    /// </summary>
    public static class EntityPhoneticExpander
    {
        /// <summary>
        /// Appended to a key column's name for the alternate key carried in memory (read by DuplicateDetection.ReadAlternateKey).
        /// </summary>
        public const string AlternateKeySuffix = "__dqa_alt";

        /// <summary>
        /// One active cow_phoneticmatchfield row: the field it reads and the columns it fills.
        /// </summary>
        public class PhoneticMatchFieldView
        {
            public string FieldSchemaName { get; set; }
            public string PhoneticFieldSchemaName { get; set; }
            public string AlternateFieldSchemaName { get; set; }
            public int KeyType { get; set; }
            public string Options { get; set; }
            public string Region { get; set; }
            public int Language { get; set; }
        }

        /// <summary>
        /// The active match keys of a table; an empty array when it has none.
        /// </summary>
        public static PhoneticMatchFieldView[] GetConfiguration(IOrganizationService orgService, string entity)
        {
            if (orgService == null || string.IsNullOrWhiteSpace(entity))
            {
                return new PhoneticMatchFieldView[0];
            }

            var query = new QueryExpression("cow_phoneticmatchfield")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_fieldschemaname", "cow_phoneticfieldschemaname", "cow_alternatefieldschemaname",
                    "cow_keytype", "cow_keyoptions", "cow_keyregion", "cow_language")
            };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, entity);
            query.AddOrder("cow_phoneticfieldschemaname", OrderType.Ascending);

            return orgService.RetrieveMultiple(query).Entities
                .Select(row => new PhoneticMatchFieldView
                {
                    FieldSchemaName = row.GetAttributeValue<string>("cow_fieldschemaname"),
                    PhoneticFieldSchemaName = row.GetAttributeValue<string>("cow_phoneticfieldschemaname"),
                    AlternateFieldSchemaName = row.GetAttributeValue<string>("cow_alternatefieldschemaname"),
                    KeyType = row.GetAttributeValue<OptionSetValue>("cow_keytype")?.Value ?? 0,
                    Options = row.GetAttributeValue<string>("cow_keyoptions"),
                    Region = row.GetAttributeValue<string>("cow_keyregion"),
                    Language = row.GetAttributeValue<OptionSetValue>("cow_language")?.Value ?? 0
                })
                .Where(v => !string.IsNullOrWhiteSpace(v.FieldSchemaName) && !string.IsNullOrWhiteSpace(v.PhoneticFieldSchemaName))
                .ToArray();
        }

        /// <summary>
        /// The distinct source columns that feed the table's match keys: the matched fields, their extra fields and, for key
        /// types that read one, the region column.
        /// </summary>
        public static string[] GetPhoneticSourceFields(IOrganizationService orgService, string entity)
        {
            var fields = new List<string>();
            foreach (var view in GetConfiguration(orgService, entity))
            {
                fields.Add(view.FieldSchemaName);
                fields.AddRange(MatchKeyEncoder.ExtraFields(view.Options));
                var regionField = MatchKeyEncoder.UsesRegionColumn(view.KeyType) ? MatchKeyEncoder.RegionField(view.Options) : null;
                if (regionField != null)
                {
                    fields.Add(regionField);
                }
            }

            return fields.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Expand with the table's own match keys.
        /// </summary>
        public static Entity Expand(IOrganizationService orgService, Entity entity, SynonymOverlay overlay)
        {
            if (entity == null)
            {
                return null;
            }

            return Expand(entity, GetConfiguration(orgService, entity.LogicalName), overlay);
        }

        /// <summary>
        /// Writes into the record (and returns it) the keys of every match key whose field, extra fields or region column the
        /// record carries: the primary key into the key column, the alternate into the key column's name plus
        /// AlternateKeySuffix and, when configured, into the alternate column. A value that gives no text clears the keys; a
        /// value the encoder refuses leaves them as they are. Null in gives null out.
        /// </summary>
        public static Entity Expand(Entity entity, PhoneticMatchFieldView[] views, SynonymOverlay overlay)
        {
            if (entity == null || views == null)
            {
                return entity;
            }

            foreach (var view in views)
            {
                var extraFields = MatchKeyEncoder.ExtraFields(view.Options);
                var regionField = MatchKeyEncoder.UsesRegionColumn(view.KeyType) ? MatchKeyEncoder.RegionField(view.Options) : null;
                var carried = entity.Attributes.ContainsKey(view.FieldSchemaName)
                    || Array.Exists(extraFields, f => entity.Attributes.ContainsKey(f))
                    || regionField != null && entity.Attributes.ContainsKey(regionField);
                if (!carried)
                {
                    continue;
                }

                var value = MatchKeyEncoder.Compose(Text(entity, view.FieldSchemaName), extraFields.Select(f => Text(entity, f)));
                if (string.IsNullOrWhiteSpace(value))
                {
                    entity[view.PhoneticFieldSchemaName] = null;
                    entity[view.PhoneticFieldSchemaName + AlternateKeySuffix] = null;
                    if (!string.IsNullOrWhiteSpace(view.AlternateFieldSchemaName))
                    {
                        entity[view.AlternateFieldSchemaName] = null;
                    }
                    continue;
                }

                if (!MatchKeyEncoder.IsSupported(view.KeyType, view.Language))
                {
                    continue;
                }

                var keys = MatchKeyEncoder.Encode(view.KeyType, MatchKeyEncoder.RegionFor(view.KeyType, view.Region, view.Options, entity),
                    view.Options, view.Language, value, SynonymOverlay.Matters(view.KeyType) ? overlay : null);
                if (keys == null)
                {
                    continue;
                }

                entity[view.PhoneticFieldSchemaName] = keys.Primary;
                entity[view.PhoneticFieldSchemaName + AlternateKeySuffix] = keys.Alternate;
                if (!string.IsNullOrWhiteSpace(view.AlternateFieldSchemaName))
                {
                    entity[view.AlternateFieldSchemaName] = AlternatePhoneticColumn.ValueToStore(keys.Primary, keys.Alternate);
                }
            }

            return entity;
        }

        /// <summary>The text of a column on the record: a string as it is, a lookup by its name, else null.</summary>
        private static string Text(Entity entity, string field)
        {
            if (!entity.Attributes.ContainsKey(field))
            {
                return null;
            }

            var value = entity[field];
            if (value is EntityReference)
            {
                return ((EntityReference)value).Name;
            }

            return value as string;
        }
    }
}
