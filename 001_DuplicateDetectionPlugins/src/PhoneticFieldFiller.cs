using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins
{
    /// <summary>
    /// Computes phonetic match keys on save for each configuration in the unsecure configuration
    /// that targets the saved entity.
    /// </summary>
    public class PhoneticFieldFiller : BasePlugin
    {
        public PhoneticFieldFiller() { }
        public PhoneticFieldFiller(string unsecureInfo, string secureInfo) : base(unsecureInfo, secureInfo)
        {
        }

        /// <summary>
        /// Returns the primary part followed by the extra fields in configured order. Each part
        /// comes from the target, then the stored row, else null.
        /// </summary>
        private static List<string> PartsOf(PluginContext pluginContext, Entity target, string primaryField, string[] extraFields, string primaryValue)
        {
            var missingAttributes = extraFields.Where(f => !target.Attributes.ContainsKey(f)).ToList();
            var primaryMissing = !target.Attributes.ContainsKey(primaryField);
            if (primaryMissing)
            {
                missingAttributes.Add(primaryField);
            }

            // Parts the save does not carry are read back from the stored row,
            // so the key is composed from the newest value of every part.
            Entity stored = null;
            // The stored row is read only when some part is missing and the row has an id, so a
            // Create never reads.
            if (missingAttributes.Count > 0 && target.Id != Guid.Empty)
            {
                try
                {
                    stored = pluginContext.OrganizationServiceAsSystem.Retrieve(
                        target.LogicalName, target.Id,
                        new Microsoft.Xrm.Sdk.Query.ColumnSet(missingAttributes.ToArray()));
                }
                catch (Exception)
                {
                    // Parts that cannot be read stay empty.
                    stored = null;
                }
            }

            var parts = new List<string>();
            if (!primaryMissing)
            {
                // primaryValue is null here when the target's field holds a non-string value.
                parts.Add(primaryValue);
            }
            else if (stored != null && stored.Contains(primaryField))
            {
                parts.Add(stored[primaryField] as string);
            }
            else
            {
                parts.Add(null);
            }

            foreach (var extraField in extraFields)
            {
                if (target.Attributes.ContainsKey(extraField))
                {
                    parts.Add(target[extraField] as string);
                }
                else if (stored != null && stored.Contains(extraField))
                {
                    parts.Add(stored[extraField] as string);
                }
                else
                {
                    parts.Add(null);
                }
            }

            return parts;
        }

        /// <summary>
        /// The stored text of one column of the saved row, or null when the row
        /// is new or the column cannot be read.
        /// </summary>
        private static string StoredText(PluginContext pluginContext, Entity target, string field)
        {
            if (string.IsNullOrWhiteSpace(field) || target.Id == Guid.Empty)
            {
                return null;
            }

            try
            {
                return MatchKeyEncoder.RegionColumnText(pluginContext.OrganizationServiceAsSystem.Retrieve(
                    target.LogicalName, target.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(field)), field);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Clears the alternate phonetic column, when one is configured.
        /// </summary>
        private static void ClearAlternate(Entity target, PhoneticConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.AlternatePhoneticField))
            {
                target[config.AlternatePhoneticField] = null;
            }
        }

        public override void Execute(PluginContext pluginContext, Entity target)
        {
            // Configurations for other entities are dropped, and an entity with none is left
            // untouched.
            var fieldConfigs = PhoneticConfigurationHelper.Deserialize(UnsecureInfo);
            //contains the configs where entity is the same as the target
            fieldConfigs = fieldConfigs.Where(c => c.Entity == target.LogicalName).ToArray();

            if (fieldConfigs.Length == 0)
            {
                return;
            }

            // The synonym overlay is only loaded when a key type needs it.
            var synonyms = new Lazy<SynonymOverlay>(() => SynonymOverlay.Load(pluginContext.OrganizationServiceAsSystem));

            foreach (var config in fieldConfigs)
            {
                try
                {
                    var extraFields = MatchKeyEncoder.ExtraFields(config.Options);
                    // The region column is considered only for key types that use one.
                    var regionField = MatchKeyEncoder.UsesRegionColumn(config.KeyType) ? MatchKeyEncoder.RegionField(config.Options) : null;
                    var primaryChanged = target.Attributes.ContainsKey(config.Field);

                    // Only a save that carries the field, one of its extra parts
                    // or its region column needs a new key.
                    var changes = primaryChanged
                        || Array.Exists(extraFields, f => target.Attributes.ContainsKey(f))
                        || regionField != null && target.Attributes.ContainsKey(regionField);
                    if (!changes)
                    {
                        continue;
                    }

                    // A cleared field with no extra parts clears the stored key.
                    if (extraFields.Length == 0 && primaryChanged && !(target[config.Field] is string))
                    {
                        target[config.PhoneticField] = null;
                        ClearAlternate(target, config);
                        continue;
                    }

                    // Unsupported combinations leave the stored values untouched.
                    if (!MatchKeyEncoder.IsSupported(config.KeyType, config.Language))
                    {
                        continue;
                    }

                    var primaryValue = primaryChanged ? target[config.Field] as string : null;
                    // Only the region column changed, so the primary text is read back from the
                    // stored row. A blank stored value clears the key.
                    if (extraFields.Length == 0 && !primaryChanged)
                    {
                        primaryValue = StoredText(pluginContext, target, config.Field);
                        if (string.IsNullOrWhiteSpace(primaryValue))
                        {
                            target[config.PhoneticField] = null;
                            ClearAlternate(target, config);
                            continue;
                        }
                    }

                    if (extraFields.Length > 0)
                    {
                        var parts = PartsOf(pluginContext, target, config.Field, extraFields, primaryValue);
                        // Compose takes the primary part first and the extra parts after it. A
                        // blank result clears the key.
                        primaryValue = MatchKeyEncoder.Compose(parts[0], parts.Skip(1));
                        if (string.IsNullOrWhiteSpace(primaryValue))
                        {
                            target[config.PhoneticField] = null;
                            ClearAlternate(target, config);
                            continue;
                        }
                    }

                    // A region column, when the key type uses one, picks the
                    // region; the stored value is read when the save does not
                    // carry it, and the configured region is the fallback.
                    string keyRegion = config.Region;
                    if (regionField != null)
                    {
                        var column = MatchKeyEncoder.RegionColumnText(target, regionField) ?? StoredText(pluginContext, target, regionField);
                        keyRegion = MatchKeyTransforms.RegionOf(column, config.Region);
                    }

                    // The overlay is only passed to key types that use synonyms.
                    var pair = MatchKeyEncoder.Encode(config.KeyType, keyRegion, config.Options, config.Language,
                        primaryValue, SynonymOverlay.Matters(config.KeyType) ? synonyms.Value : null);
                    // A null pair from the encoder leaves the stored key columns as they are.
                    if (pair == null)
                    {
                        continue;
                    }

                    target[config.PhoneticField] = pair.Primary;

                    if (!string.IsNullOrWhiteSpace(config.AlternatePhoneticField))
                    {
                        target[config.AlternatePhoneticField] = Data.Models.Configuration.AlternatePhoneticColumn.ValueToStore(pair.Primary, pair.Alternate);
                    }
                }
                catch (Exception e)
                {
                    // A failure in one configuration is traced and skipped. The save goes on, and
                    // the other configurations are still processed.
                    pluginContext.TracingService?.Trace(e.Message);
                }
            }
        }
    }
}
