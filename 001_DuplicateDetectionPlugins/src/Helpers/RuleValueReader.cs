/*
 * Turns one attribute of a record into a RuleValue that carries both the raw value and a text
 * form. Read looks in the incoming record first, then the pre-image, and retrieves the single
 * column from the service only when allowed. It returns Absent when nothing is found or the
 * retrieve throws. ToText converts by runtime type, using AttributeMetadataCache for option labels
 * and lookup primary names. It recurses into collections and joins the parts with "; ".
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Helpers {
    public class RuleValueReader {
        private readonly IOrganizationService orgService; private readonly AttributeMetadataCache metadataCache;
        public RuleValueReader(IOrganizationService orgService, AttributeMetadataCache metadataCache) { this.orgService = orgService; this.metadataCache = metadataCache; }

        public RuleValue Read(Entity record, Entity preImage, Guid recordId, string entityLogicalName, string attribute, bool allowRetrieve) {
            if (string.IsNullOrWhiteSpace(attribute)) return RuleValue.Absent();
            // The incoming record wins over the pre-image, so a changed value is used before the
            // stored one.
            if (record != null && record.Contains(attribute)) return Build(record[attribute], entityLogicalName, attribute);
            if (preImage != null && preImage.Contains(attribute)) return Build(preImage[attribute], entityLogicalName, attribute);
            // A retrieve needs permission, a real id and a service. Without any of these, the
            // attribute is treated as absent.
            if (!allowRetrieve || recordId == Guid.Empty || orgService == null) return RuleValue.Absent();
            // If the loaded record lacks the column, or the retrieve fails, the result is Absent
            // rather than an error.
            try { Entity loaded = orgService.Retrieve(entityLogicalName, recordId, new ColumnSet(attribute)); return loaded.Contains(attribute) ? Build(loaded[attribute], entityLogicalName, attribute) : RuleValue.Absent(); }
            catch { return RuleValue.Absent(); }
        }

        private RuleValue Build(object raw, string entityLogicalName, string attribute) {
            // The text form is computed here, when the value is built, so any metadata or lookup
            // calls happen during Read.
            return new RuleValue(raw, ToText(raw, entityLogicalName, attribute), false);
        }

        public string ToText(object raw, string entityLogicalName, string attribute) {
            if (raw == null) return string.Empty;
            // Strings must be handled before the IEnumerable check below. Otherwise a string would
            // be joined character by character.
            string text = raw as string; if (text != null) return text;
            if (raw is OptionSetValue) return metadataCache.GetOptionLabel(entityLogicalName, attribute, ((OptionSetValue)raw).Value);
            // True and false map to keys 1 and 0, matching how the cache stores two-option labels.
            if (raw is bool) return metadataCache.GetOptionLabel(entityLogicalName, attribute, ((bool)raw) ? 1 : 0);
            if (raw is EntityReference) return LookupText((EntityReference)raw);
            if (raw is Money) return Convert.ToString(((Money)raw).Value, CultureInfo.InvariantCulture);
            // Values are shifted to UTC before formatting, so two equal instants held with
            // different kinds produce the same text.
            if (raw is DateTime) { DateTime value = (DateTime)raw; value = value.ToUniversalTime(); return value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture); }
            EntityCollection collection = raw as EntityCollection; if (collection != null) return JoinParts(collection.Entities, entityLogicalName, attribute);
            // Other collections are converted item by item. For example, option values 1 and 2
            // labelled "A" and "B" give "A; B".
            IEnumerable enumerable = raw as IEnumerable; if (enumerable != null) return JoinParts(enumerable, entityLogicalName, attribute);
            // Remaining types use the invariant culture, so 1.5m gives "1.5" regardless of the
            // server locale.
            return Convert.ToString(raw, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The separator is added only between items, so an empty collection yields an empty
        /// string.
        /// </summary>
        private string JoinParts(IEnumerable items, string entityLogicalName, string attribute) { StringBuilder sb = new StringBuilder(); foreach (object item in items) { if (sb.Length > 0) sb.Append("; "); sb.Append(ToText(item, entityLogicalName, attribute)); } return sb.ToString(); }
        /// <summary>
        /// Falls back in order: the reference's Name, then the related record's primary name
        /// column, then the id as text. Resolved names are not cached, so every unnamed reference
        /// costs one retrieve.
        /// </summary>
        private string LookupText(EntityReference reference) { if (!string.IsNullOrWhiteSpace(reference.Name)) return reference.Name; string primary = metadataCache.GetPrimaryNameAttribute(reference.LogicalName); if (string.IsNullOrWhiteSpace(primary) || orgService == null) return reference.Id.ToString(); try { Entity related = orgService.Retrieve(reference.LogicalName, reference.Id, new ColumnSet(primary)); return related.Contains(primary) ? Convert.ToString(related[primary]) : reference.Id.ToString(); } catch { return reference.Id.ToString(); } }
    }
}
