/*
 * Caches Dataverse metadata lookups for the lifetime of one instance. It keeps option-value labels
 * keyed by lowercased "entity.attribute" and primary name attributes keyed by lowercased entity
 * name. Each cache miss executes a single request through the organization service. Results are
 * stored even when the request fails, as an empty label map or a null name, so a failing lookup is
 * not retried.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace DuplicateDetection.Plugins.Helpers {
    public class AttributeMetadataCache {
        private readonly IOrganizationService orgService;
        private readonly Dictionary<string, Dictionary<int, string>> optionLabels = new Dictionary<string, Dictionary<int, string>>();
        private readonly Dictionary<string, string> primaryNameAttributes = new Dictionary<string, string>();
        public AttributeMetadataCache(IOrganizationService orgService) { this.orgService = orgService; }

        public string GetOptionLabel(string entityLogicalName, string attribute, int value) {
            // Null names become empty and both parts are lowercased, so ("Account", "StatusCode")
            // and ("account", "statuscode") share the key "account.statuscode".
            string key = (entityLogicalName ?? "").ToLowerInvariant() + "." + (attribute ?? "").ToLowerInvariant();
            Dictionary<int, string> labels;
            // An empty map from a failed load is cached like any other result, so every later call
            // for this key skips the service and falls back to the number text.
            if (!optionLabels.TryGetValue(key, out labels)) { labels = LoadOptionLabels(entityLogicalName, attribute); optionLabels[key] = labels; }
            string label;
            // A value with no known label comes back as its digits, e.g. 3 gives "3".
            return labels.TryGetValue(value, out label) ? label : value.ToString();
        }

        public string GetPrimaryNameAttribute(string entityLogicalName) {
            string key = (entityLogicalName ?? "").ToLowerInvariant();
            string cached;
            if (primaryNameAttributes.TryGetValue(key, out cached)) return cached;
            // Reset so that a failed request below stores null instead of leaving a stale value.
            cached = null;
            try {
                RetrieveEntityRequest request = new RetrieveEntityRequest { LogicalName = key, EntityFilters = EntityFilters.Entity };
                cached = ((RetrieveEntityResponse)orgService.Execute(request)).EntityMetadata.PrimaryNameAttribute;
            } catch { }
            // Null is cached as well, so an entity whose metadata could not be read is not
            // requested again.
            primaryNameAttributes[key] = cached; return cached;
        }

        private Dictionary<int, string> LoadOptionLabels(string entityLogicalName, string attribute) {
            Dictionary<int, string> labels = new Dictionary<int, string>();
            try {
                // Names are lowercased to match the cache keys, and RetrieveAsIfPublished asks for
                // metadata including unpublished changes.
                RetrieveAttributeRequest request = new RetrieveAttributeRequest {
                    EntityLogicalName = (entityLogicalName ?? "").ToLowerInvariant(),
                    LogicalName = (attribute ?? "").ToLowerInvariant(),
                    RetrieveAsIfPublished = true
                };
                AttributeMetadata metadata = ((RetrieveAttributeResponse)orgService.Execute(request)).AttributeMetadata;
                OptionSetMetadata optionSet = null;
                if (metadata is EnumAttributeMetadata) optionSet = ((EnumAttributeMetadata)metadata).OptionSet;
                else if (metadata is BooleanAttributeMetadata) {
                    BooleanOptionSetMetadata boolOptions = ((BooleanAttributeMetadata)metadata).OptionSet;
                    // Two-option attributes are stored under 1 for true and 0 for false, the same
                    // keys RuleValueReader uses when it converts a bool.
                    if (boolOptions != null) { AddLabel(labels, 1, boolOptions.TrueOption); AddLabel(labels, 0, boolOptions.FalseOption); }
                    return labels;
                }
                // Options without a numeric value are skipped because there is no key to store
                // them under.
                if (optionSet != null) foreach (OptionMetadata option in optionSet.Options) if (option.Value != null) AddLabel(labels, option.Value.Value, option);
            } catch { }
            return labels;
        }
        /// <summary>
        /// Only the user-localized label is used; an option without one is left out, so
        /// GetOptionLabel returns the number instead.
        /// </summary>
        private static void AddLabel(Dictionary<int, string> labels, int value, OptionMetadata option) { if (option == null || option.Label == null || option.Label.UserLocalizedLabel == null) return; labels[value] = option.Label.UserLocalizedLabel.Label; }
    }
}
