namespace DuplicateDetection.Plugins.Helpers.MatchKeys {
    using DuplicateDetection.Data.Models;
    using DuplicateDetection.Plugins.Helpers.Metaphone;
    using DuplicateDetection.Plugins.Operations;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The result of auditing one match key column: how many recent records were re-encoded, how many of them hold keys the
    /// current logic would not produce, and how many records have a value but no key.
    /// </summary>
    public class MatchKeyAuditResult {
        /// <summary>Recent records examined.</summary>
        public int Sampled { get; set; }

        /// <summary>Sampled records whose stored keys differ from what the current logic produces.</summary>
        public int Stale { get; set; }

        /// <summary>Records whose matched field holds a value but whose key columns are empty, as counted by the bulk fill.</summary>
        public int Missing { get; set; }
    }

    public static class MatchKeyAudit {
        /// <summary>Recent records to re-encode.</summary>
        public const int SampleSize = 200;

        /// <summary>
        /// Audits one entity's match key. The <paramref name="entity"/>, <paramref name="field"/>, <paramref name="keyType"/>,
        /// <paramref name="region"/> and <paramref name="options"/> values must be what the entity's BlockingKeyInfo says they are:
        /// the suggestions and the key columns must agree on the same transform or most rows always look stale.
        /// </summary>
        public static MatchKeyAuditResult Audit(IOrganizationService orgService, string entity, string idField, string field,
                                                string keyColumn, string alternateColumn, int keyType, string region, string options, int language) {
            var result = new MatchKeyAuditResult();

            // Counted by the bulk fill itself, with RefillAll off, so this figure is the one that
            // fill reports as rows still to fill.
            var missingRows = new BulkPhoneticFill().GetTotalCount(orgService, new BulkPhoneticFill.GetTotalCountRequest {
                Entity = entity, IdField = idField, Field = field, PhoneticField = keyColumn,
                AlternateField = alternateColumn, RefillAll = false
            });
            result.Missing = missingRows.Count;

            // Every column CountStale reads must be fetched here: a column left out reads as null,
            // so its row would re-encode from the wrong text or compare against an empty key.
            var columns = new List<string> { field, keyColumn };
            if (!string.IsNullOrWhiteSpace(alternateColumn)) {
                columns.Add(alternateColumn);
            }
            columns.AddRange(MatchKeyEncoder.ExtraFields(options));
            // Only Phone and RegistrationNumber keys take their region from a column, matching
            // RegionFor, which ignores the column for every other key type.
            var regionColumn = MatchKeyEncoder.UsesRegionColumn(keyType) ? MatchKeyEncoder.RegionField(options) : null;
            if (regionColumn != null) {
                columns.Add(regionColumn);
            }

            // Distinct, because an extra field or the region column can repeat the matched field
            // or a key column.
            var query = new QueryExpression(entity) {
                NoLock = true,
                TopCount = SampleSize,
                ColumnSet = new ColumnSet(columns.Distinct().ToArray())
            };
            // Rows with a value but no key are already counted as Missing; requiring both here
            // keeps them from also counting as stale.
            query.Criteria.AddCondition(field, ConditionOperator.NotNull);
            query.Criteria.AddCondition(keyColumn, ConditionOperator.NotNull);
            // With TopCount this takes the most recently modified rows, at most SampleSize of
            // them.
            query.AddOrder("modifiedon", OrderType.Descending);

            var sampled = orgService.RetrieveMultiple(query);
            result.Sampled = sampled.Entities.Count;

            // Only the key types whose encoder consults the overlay load it; the others re-encode
            // with null, just as they would have been encoded.
            var synonyms = SynonymOverlay.Matters(keyType) ? SynonymOverlay.Load(orgService) : null;

            result.Stale = CountStale(sampled.Entities, field, keyColumn, alternateColumn, keyType, region, options, language, synonyms);
            return result;
        }

        /// <summary>
        /// Pure count, kept separate from the retrieval so it can be tested without an organisation service: a row is stale when
        /// re-encoding its matched field, and its extra fields where the option is on, does not reproduce its stored key columns.
        /// Rows without a value, and rows the encoder refuses, are not counted.
        /// </summary>
        public static int CountStale(IEnumerable<Entity> rows, string field, string keyColumn, string alternateColumn,
                                     int keyType, string region, string options, int language,
                                     SynonymOverlay overlay = null) {
            int stale = 0;
            if (rows == null) {
                return 0;
            }
            var extras = MatchKeyEncoder.ExtraFields(options);
            foreach (var row in rows) {
                var value = row.GetAttributeValue<string>(field);
                // A composite key is built from the matched field and its extra fields joined by
                // Compose, so the stored key can only be reproduced from the same joined text.
                if (extras.Length > 0) {
                    value = MatchKeyEncoder.Compose(value, extras.Select(f => row.GetAttributeValue<string>(f)));
                }
                if (string.IsNullOrWhiteSpace(value)) {
                    continue;
                }
                // The region is resolved per row, because Phone and RegistrationNumber keys can
                // take it from a column on the row itself.
                var keys = MatchKeyEncoder.Encode(keyType, MatchKeyEncoder.RegionFor(keyType, region, options, row), options, language, value, overlay);
                // Null means the encoder refused the value, for example a phonetic key in a
                // language it does not support; such rows are neither stale nor fresh.
                if (keys == null) {
                    continue;
                }
                // A row counts once: the alternate column is compared only when the primary
                // already matches.
                if (!Same(keys.Primary, row.GetAttributeValue<string>(keyColumn))) {
                    stale++;
                } else if (!string.IsNullOrWhiteSpace(alternateColumn) &&
                           !Same(Data.Models.Configuration.AlternatePhoneticColumn.ValueToStore(keys.Primary, keys.Alternate),
                                 row.GetAttributeValue<string>(alternateColumn))) {
                    stale++;
                }
            }
            return stale;
        }

        /// <summary>
        /// Null and empty count as the same key. The comparison is ordinal, so a key differing only
        /// in case counts as stale.
        /// </summary>
        private static bool Same(string expected, string stored) {
            return string.Equals(expected ?? "", stored ?? "", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Turns a field value into the match keys stored in a key column, by the kind of key configured for it, and reads the
    /// options that tune the transforms.
    /// </summary>
    public static class MatchKeyEncoder {
        /// <summary>
        /// Option set values of the key type column. IsPhonetic also treats 0 as phonetic, matching
        /// the "Sounds like" default of KindLabel.
        /// </summary>
        public const int Phonetic = 181470000;
        public const int Normalised = 181470010;
        public const int Phone = 181470011;
        public const int Email = 181470012;
        public const int RegistrationNumber = 181470013;
        public const int CompanyName = 181470014;
        public const int Domain = 181470015;
        public const int GivenName = 181470016;

        /// <summary>
        /// Example: the key "SMITH" blocks under "SMI"; a key of three characters or fewer is used
        /// whole.
        /// </summary>
        public const int BlockingPrefixLength = 3;

        public const string SortTokensOption = "sortTokens";
        public const string CompanyFormsOption = "companyForms";
        public const string ExtraFieldsOption = "extraFields";
        public const string RegionFieldOption = "regionField";
        public const string AbbreviationsOption = "abbreviations";

        public static readonly int[] KeyTypes = {
            Phonetic, Normalised, Phone, Email, RegistrationNumber, CompanyName, Domain, GivenName
        };

        /// <summary>
        /// Any column ending in one of these counts as generated; IsProductColumn also requires the
        /// "dd_" prefix.
        /// </summary>
        public static readonly string[] GeneratedColumnSuffixes = {
            "_dm", "_phonetic", "_normalised", "_phonekey", "_emailkey", "_regnokey", "_companykey", "_domainkey", "_givennamekey", "_alt"
        };

        public static bool IsPhonetic(int keyType) {
            return keyType == 0 || keyType == Phonetic;
        }

        public static string KindLabel(int keyType) {
            switch (keyType) {
                case Normalised: return "Normalised text";
                case Phone: return "Telephone number";
                case Email: return "Email address";
                case RegistrationNumber: return "Registration number";
                case CompanyName: return "Company name";
                case Domain: return "Web domain";
                case GivenName: return "Given name";
                default: return "Sounds like";
            }
        }

        public static MatchKeyPair Encode(int keyType, string region, string options, int language, string value) {
            return Encode(keyType, region, options, language, value, null);
        }

        public static MatchKeyPair Encode(int keyType, string region, string options, int language, string value, SynonymOverlay overlay) {
            // The phonetic encoder decides about empty input itself and may return null, so this
            // branch runs before the whitespace check.
            if (IsPhonetic(keyType)) {
                var phonetic = PhoneticEncoder.Encode(language, value);
                if (phonetic == null) {
                    return null;
                }
                return FitToColumn(keyType, MatchKeyPair.Of(phonetic.Primary, phonetic.Alternate, false));
            }
            if (string.IsNullOrWhiteSpace(value)) {
                // Empty is a shared instance; Ordered returns it untouched so it is never changed
                // in place.
                return MatchKeyPair.Empty;
            }
            switch (keyType) {
                case Normalised:
                    // Order matters: fold, strip ignore words, sort tokens, then cut to the
                    // column. Cutting after sorting means a long name keeps its alphabetically
                    // first words.
                    return FitToColumn(keyType, Ordered(MatchKeyTransforms.RemoveIgnoreWords(MatchKeyTransforms.Fold(value), overlay), options));
                case Phone:
                    return FitToColumn(keyType, MatchKeyTransforms.Phone(value, region));
                case Email:
                    return FitToColumn(keyType, MatchKeyTransforms.Email(value));
                case RegistrationNumber:
                    return FitToColumn(keyType, MatchKeyTransforms.RegistrationNumber(value, region));
                case CompanyName:
                    return FitToColumn(keyType, Ordered(MatchKeyTransforms.CompanyName(value, RegionsFor(region, options), StripsLegalForm(options),
                                                                                       RecognisesFormsAnywhere(options), ExpandsAbbreviations(options), overlay), options));
                case Domain:
                    return FitToColumn(keyType, MatchKeyTransforms.Domain(value));
                case GivenName:
                    return FitToColumn(keyType, MatchKeyTransforms.GivenName(value, overlay));
                default:
                    return FitToColumn(keyType, MatchKeyTransforms.Fold(value));
            }
        }

        /// <summary>Cuts both keys to the length of the column they are stored in.</summary>
        private static MatchKeyPair FitToColumn(int keyType, MatchKeyPair keys) {
            // The pair is cut in place, not copied. Example: a 230-character normalised key
            // becomes its first 200 characters, a phonetic key its first 50.
            if (keys == null) {
                return null;
            }
            var length = ColumnLengthFor(keyType);
            if (keys.Primary != null && keys.Primary.Length > length) {
                keys.Primary = keys.Primary.Substring(0, length);
            }
            if (keys.Alternate != null && keys.Alternate.Length > length) {
                keys.Alternate = keys.Alternate.Substring(0, length);
            }
            return keys;
        }

        /// <summary>Whether the column is one of the key columns this product generates.</summary>
        public static bool IsProductColumn(string field) {
            // Example: "dd_name_phonetic" passes; "name_phonetic" and "dd_name" do not.
            return !string.IsNullOrEmpty(field) && field.StartsWith("dd_", StringComparison.OrdinalIgnoreCase) && IsGeneratedColumnName(field);
        }

        /// <summary>The key columns configured for the entity. An unreadable configuration gives no columns.</summary>
        public static HashSet<string> ConfiguredKeyColumns(IOrganizationService orgService, string entity) {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {
                // A null configuration gives no columns, and so does any exception, which is
                // swallowed below.
                foreach (var view in EntityPhoneticExpander.GetConfiguration(orgService, entity) ?? new EntityPhoneticExpander.PhoneticMatchFieldView[0]) {
                    if (!string.IsNullOrWhiteSpace(view.PhoneticFieldSchemaName)) {
                        columns.Add(view.PhoneticFieldSchemaName);
                    }
                    if (!string.IsNullOrWhiteSpace(view.AlternateFieldSchemaName)) {
                        columns.Add(view.AlternateFieldSchemaName);
                    }
                }
            } catch (Exception) {
            }
            return columns;
        }

        public static bool IsGeneratedColumnName(string field) {
            if (string.IsNullOrEmpty(field)) {
                return false;
            }
            foreach (var suffix in GeneratedColumnSuffixes) {
                if (field.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only these key types can be blocked by similar prefixes; the others must match exactly.
        /// </summary>
        public static bool CanBlockSimilar(int keyType) {
            switch (keyType) {
                case Normalised: case CompanyName:
                    return true;
                default:
                    return IsPhonetic(keyType);
            }
        }

        public static string[] BlockingPrefixes(BlockingKeyInfo blocking, string value) {
            return BlockingPrefixes(blocking, value, null);
        }

        /// <summary>The distinct leading characters of the primary and alternate keys of a value.</summary>
        public static string[] BlockingPrefixes(BlockingKeyInfo blocking, string value, SynonymOverlay overlay) {
            if (blocking == null || string.IsNullOrWhiteSpace(value)) {
                return new string[0];
            }
            var keys = Encode(blocking.KeyType, blocking.Region, blocking.Options, blocking.Language, value, overlay);
            if (keys == null) {
                return new string[0];
            }
            var prefixes = new List<string>();
            // Primary and alternate can start alike, so a prefix is kept once. Example: keys "SMT"
            // and "SMTH" give only "SMT".
            foreach (var key in new[] { keys.Primary, keys.Alternate }) {
                if (string.IsNullOrEmpty(key)) {
                    continue;
                }
                var prefix = key.Length > BlockingPrefixLength ? key.Substring(0, BlockingPrefixLength) : key;
                if (!prefixes.Contains(prefix)) {
                    prefixes.Add(prefix);
                }
            }
            return prefixes.ToArray();
        }

        public static bool IsSupported(int keyType, int language) {
            return !IsPhonetic(keyType) || PhoneticEncoder.IsSupportedLanguage(language);
        }

        public static int ColumnLengthFor(int keyType) {
            return IsPhonetic(keyType) ? 50 : 200;
        }

        /// <summary>The fixed region first, then the regions listed under "regions" in the options.</summary>
        private static string[] RegionsFor(string region, string options) {
            var regions = new List<string>();
            if (!string.IsNullOrWhiteSpace(region)) {
                regions.Add(region.Trim());
            }
            if (string.IsNullOrWhiteSpace(options)) {
                return regions.ToArray();
            }
            var nameAt = options.IndexOf("\"regions\"", StringComparison.OrdinalIgnoreCase);
            if (nameAt < 0) {
                return regions.ToArray();
            }
            var open = options.IndexOf('[', nameAt);
            var close = open >= 0 ? options.IndexOf(']', open) : -1;
            if (open < 0 || close <= open) {
                return regions.ToArray();
            }
            // A quoted name holding a comma is split in two.
            foreach (var item in options.Substring(open + 1, close - open - 1).Split(',')) {
                var name = item.Trim().Trim('"').Trim();
                if (name.Length > 0 && !regions.Contains(name, StringComparer.OrdinalIgnoreCase)) {
                    regions.Add(name);
                }
            }
            return regions.ToArray();
        }

        private static bool StripsLegalForm(string options) {
            return OptionIsTrue(options, "stripLegalForm");
        }

        public static bool SortsTokens(string options) {
            return OptionIsTrue(options, SortTokensOption);
        }

        public static bool RecognisesFormsAnywhere(string options) {
            return OptionIsTrue(options, CompanyFormsOption);
        }

        /// <summary>The extra fields listed under "extraFields" in the options, lower case and without repeats.</summary>
        public static string[] ExtraFields(string options) {
            if (string.IsNullOrWhiteSpace(options)) {
                return new string[0];
            }
            var nameAt = options.IndexOf("\"extraFields\"", StringComparison.OrdinalIgnoreCase);
            if (nameAt < 0) {
                return new string[0];
            }
            var open = options.IndexOf('[', nameAt);
            var close = open >= 0 ? options.IndexOf(']', open) : -1;
            if (open < 0 || close <= open) {
                return new string[0];
            }
            var fields = new List<string>();
            foreach (var item in options.Substring(open + 1, close - open - 1).Split(',')) {
                var name = item.Trim().Trim('"').Trim().ToLowerInvariant();
                if (name.Length > 0 && !fields.Contains(name)) {
                    fields.Add(name);
                }
            }
            return fields.ToArray();
        }

        public static bool IsComposite(string options) {
            return ExtraFields(options).Length > 0;
        }

        /// <summary>Joins the primary value and the non-empty extra values with single spaces.</summary>
        public static string Compose(string primary, IEnumerable<string> extras) {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(primary)) {
                parts.Add(primary.Trim());
            }
            if (extras != null) {
                foreach (var extra in extras) {
                    if (!string.IsNullOrWhiteSpace(extra)) {
                        parts.Add(extra.Trim());
                    }
                }
            }
            return string.Join(" ", parts);
        }

        /// <summary>The column named under "regionField" in the options, lower case, or null.</summary>
        public static string RegionField(string options) {
            if (string.IsNullOrWhiteSpace(options)) {
                return null;
            }
            var nameAt = options.IndexOf("\"regionField\"", StringComparison.OrdinalIgnoreCase);
            if (nameAt < 0) {
                return null;
            }
            // The name is the first quoted text after the colon that follows "regionField".
            var colon = options.IndexOf(':', nameAt);
            if (colon < 0) {
                return null;
            }
            var open = options.IndexOf('"', colon + 1);
            var close = open >= 0 ? options.IndexOf('"', open + 1) : -1;
            if (open < 0 || close <= open) {
                return null;
            }
            var name = options.Substring(open + 1, close - open - 1).Trim().ToLowerInvariant();
            return name.Length == 0 ? null : name;
        }

        public static bool UsesRegionColumn(int keyType) {
            return keyType == Phone || keyType == RegistrationNumber;
        }

        /// <summary>
        /// The text of the region column on a record: null when the record does not carry the column, empty when it is empty,
        /// otherwise the string, the lookup's name or the formatted value.
        /// </summary>
        public static string RegionColumnText(Entity record, string field) {
            // Null when the column was not retrieved, "" when it was retrieved empty, so RegionOf
            // receives the two cases as different values.
            if (record == null || string.IsNullOrWhiteSpace(field) || !record.Attributes.ContainsKey(field)) {
                return null;
            }
            var value = record[field];
            if (value == null) {
                return "";
            }
            if (value is string) {
                return (string) value;
            }
            if (value is EntityReference) {
                return ((EntityReference) value).Name ?? "";
            }
            // A value from a linked entity arrives wrapped; a wrapped string is used directly, any
            // other wrapped value falls through to the formatted value.
            if (value is AliasedValue) {
                value = ((AliasedValue) value).Value;
                if (value is string) {
                    return (string) value;
                }
            }
            // Option sets and other non-text values are read from their formatted value; without
            // one the region text is "".
            string formatted;
            if (record.FormattedValues == null || !record.FormattedValues.TryGetValue(field, out formatted)) {
                return "";
            }
            return formatted;
        }

        public static string RegionFor(int keyType, string fixedRegion, string options, Entity record) {
            if (!UsesRegionColumn(keyType)) {
                return fixedRegion;
            }
            var regionColumn = RegionField(options);
            if (regionColumn == null) {
                return fixedRegion;
            }
            return MatchKeyTransforms.RegionOf(RegionColumnText(record, regionColumn), fixedRegion);
        }

        public static bool ExpandsAbbreviations(string options) {
            return OptionIsTrue(options, AbbreviationsOption);
        }

        private static MatchKeyPair Ordered(MatchKeyPair keys, string options) {
            if (keys == null || ReferenceEquals(keys, MatchKeyPair.Empty) || !SortsTokens(options)) {
                return keys;
            }
            keys.Primary = MatchKeyTransforms.SortedTokens(keys.Primary);
            keys.Alternate = MatchKeyTransforms.SortedTokens(keys.Alternate);
            return keys;
        }

        private static bool OptionIsTrue(string options, string name) {
            if (string.IsNullOrWhiteSpace(options)) {
                return false;
            }
            // Only "name":true and "name": true, in any case, switch an option on; other spacing,
            // or "true" in quotes, reads as off.
            return options.IndexOf("\"" + name + "\":true", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   options.IndexOf("\"" + name + "\": true", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// What an administrator edits in cow_matchsynonym, kept plain so its rules can be tested. An entry is either an
    /// abbreviation, a given name, a legal form of a country, or a word to ignore; which of its columns mean what
    /// depends on the kind, and that is decided in exactly one place, SynonymOverlay.From.
    /// </summary>
    public sealed class SynonymOverlay {
        public const string EntityName = "cow_matchsynonym";
        /// <summary>
        /// Option set values of cow_kind.
        /// </summary>
        public const int KindAbbreviation = 181470000;
        public const int KindGivenName = 181470001;
        public const int KindLegalForm = 181470002;
        public const int KindIgnoreWord = 181470003;

        public static readonly SynonymOverlay Empty = new SynonymOverlay();

        readonly Dictionary<string, string> abbreviations = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly Dictionary<string, string> givenNames = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Legal forms are grouped by region, looked up ignoring case; From stores the region
        /// upper-cased.
        /// </summary>
        readonly Dictionary<string, HashSet<string>> legalForms = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> ignoreWords = new HashSet<string>(StringComparer.Ordinal);

        SynonymOverlay() { }

        public int Count {
            // Every legal form of every region counts once.
            get { return abbreviations.Count + givenNames.Count + legalForms.Values.Sum(v => v.Count) + ignoreWords.Count; }
        }

        public bool IsEmpty {
            get { return Count == 0; }
        }

        /// <summary>Whether the key this overlay changes is built by an encoder that knows about dictionaries at all.</summary>
        public static bool Matters(int keyType) {
            switch (keyType) {
                case MatchKeyEncoder.Normalised: case MatchKeyEncoder.CompanyName: case MatchKeyEncoder.GivenName:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The folding an entry is compared in, so an overlay entry and the words it must match are read the same way.</summary>
        public static string FoldWord(string value) {
            // Whitespace-only input gives "", which From and Validate treat as a missing word.
            return string.IsNullOrWhiteSpace(value) ? "" : MatchKeyTransforms.Fold(value).Primary;
        }

        /// <summary>A legal form is written with or without its internal spaces, so it is compared without them.</summary>
        public static string FoldLegalForm(string value) {
            return FoldWord(value).Replace(" ", "");
        }

        public static SynonymOverlay From(IEnumerable<Entity> rows) {
            var overlay = new SynonymOverlay();
            if (rows == null) {
                return overlay;
            }
            foreach (var row in rows) {
                if (row == null) {
                    continue;
                }
                var kind = row.GetAttributeValue<OptionSetValue>("cow_kind");
                var from = FoldWord(row.GetAttributeValue<string>("cow_from"));
                var to = FoldWord(row.GetAttributeValue<string>("cow_to"));
                // Rows without a kind or a word to recognise teach nothing and are skipped.
                if (kind == null || from.Length == 0) {
                    continue;
                }
                switch (kind.Value) {
                    case KindAbbreviation:
                        // An abbreviation with nothing written under "stands for" maps to itself,
                        // which is how the validation message tells an administrator to switch a
                        // built-in expansion off. A later row with the same word replaces an
                        // earlier one.
                        overlay.abbreviations[from] = to.Length == 0 ? from : to;
                        break;
                    case KindGivenName:
                        overlay.givenNames[from] = to.Length == 0 ? from : to;
                        break;
                    case KindLegalForm:
                        // A legal form without a region is dropped.
                        var region = (row.GetAttributeValue<string>("cow_region") ?? "").Trim().ToUpperInvariant();
                        if (region.Length == 0) {
                            break;
                        }
                        HashSet<string> words;
                        if (!overlay.legalForms.TryGetValue(region, out words)) {
                            words = new HashSet<string>(StringComparer.Ordinal);
                            overlay.legalForms[region] = words;
                        }
                        // Folded from the raw cow_from with its spaces removed, not from the
                        // folded word above.
                        words.Add(FoldLegalForm(row.GetAttributeValue<string>("cow_from")));
                        break;
                    case KindIgnoreWord:
                        overlay.ignoreWords.Add(from);
                        break;
                }
            }
            return overlay;
        }

        /// <summary>
        /// Reads the active rows of the table. An unreadable table means no entries rather than a failed save: the published
        /// dictionaries still hold.
        /// </summary>
        public static SynonymOverlay Load(IOrganizationService service) {
            if (service == null) {
                return Empty;
            }
            try {
                var query = new QueryExpression(EntityName) {
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_from", "cow_to", "cow_kind", "cow_region")
                };
                // Only active rows (statecode 0) count.
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
                var rows = new List<Entity>();
                var page = service.RetrieveMultiple(query);
                rows.AddRange(page.Entities);
                return From(rows);
            } catch (Exception) {
                // Any failure gives the shared empty overlay, so the encoders run as though no
                // rows existed.
                return Empty;
            }
        }

        public bool TryAbbreviation(string foldedTokens, out string expansion) {
            expansion = null;
            return foldedTokens != null && abbreviations.TryGetValue(foldedTokens, out expansion);
        }

        public bool TryGivenName(string foldedToken, out string root) {
            root = null;
            return foldedToken != null && givenNames.TryGetValue(foldedToken, out root);
        }

        public IEnumerable<string> LegalFormsFor(string region) {
            HashSet<string> words;
            // The region is trimmed before lookup, and the lookup ignores case.
            return region != null && legalForms.TryGetValue(region.Trim(), out words) ? words : Enumerable.Empty<string>();
        }

        public bool IgnoresWord(string foldedToken) {
            return foldedToken != null && ignoreWords.Contains(foldedToken);
        }

        /// <summary>Whether any word is ignored, so an encoder only folds a name again when there is something to strip.</summary>
        public bool HasIgnoreWords {
            get { return ignoreWords.Count > 0; }
        }
    }

    /// <summary>
    /// The checks and the generated name of a synonym row, kept away from the plugin so that what is refused and what the name
    /// reads as are tests. The name is only a label for the people reading the list: the rows are found by their kind and words,
    /// never by the name, so a name that disagrees with the row is misleading rather than dangerous.
    /// </summary>
    public static class SynonymRules {
        /// <summary>
        /// A row with no kind or an unknown kind is taken to affect every key type that reads the
        /// overlay, the same three Matters lists.
        /// </summary>
        public static int[] KeyTypesAffected(int? kind) {
            if (kind.HasValue) {
                switch (kind.Value) {
                    case SynonymOverlay.KindAbbreviation: case SynonymOverlay.KindLegalForm:
                        return new[] { MatchKeyEncoder.CompanyName };
                    case SynonymOverlay.KindIgnoreWord:
                        return new[] { MatchKeyEncoder.Normalised, MatchKeyEncoder.CompanyName };
                    case SynonymOverlay.KindGivenName:
                        return new[] { MatchKeyEncoder.GivenName };
                }
            }
            return new[] { MatchKeyEncoder.Normalised, MatchKeyEncoder.CompanyName, MatchKeyEncoder.GivenName };
        }

        /// <summary>
        /// Brings the written sides to the folding the overlay is compared in, and generates the name, on create and update alike,
        /// so a row whose words were corrected cannot be left with a name from a word it no longer has.
        /// </summary>
        public static void Normalise(Entity target, Entity stored) {
            var from = Value(target, stored, "cow_from");
            var to = Value(target, stored, "cow_to");
            var region = Value(target, stored, "cow_region");
            // A kind carried by the target wins even when it is null; only a missing one falls
            // back to the stored row.
            var kind = target.Contains("cow_kind") ? target.GetAttributeValue<OptionSetValue>("cow_kind") : (stored == null ? null : stored.GetAttributeValue<OptionSetValue>("cow_kind"));
            var foldedFrom = SynonymOverlay.FoldWord(from);
            var foldedTo = SynonymOverlay.FoldWord(to);
            if (region == null) {
                region = "";
            }
            var foldedRegion = region.Trim().ToUpperInvariant();
            // A column is written only when the target carries it, or on create when there is no
            // stored row, so an update that leaves a column out keeps what is stored. Empty
            // results are written as null.
            if (target.Contains("cow_from") || stored == null) {
                target["cow_from"] = foldedFrom.Length == 0 ? null : foldedFrom;
            }
            if (target.Contains("cow_to") || stored == null) {
                target["cow_to"] = foldedTo.Length == 0 ? null : foldedTo;
            }
            if (target.Contains("cow_region") || stored == null) {
                target["cow_region"] = foldedRegion.Length == 0 ? null : foldedRegion;
            }
            // The name is always regenerated from the merged target and stored values.
            target["cow_name"] = NameFor(kind == null ? (int?) null : kind.Value, foldedFrom, foldedTo, foldedRegion);
        }

        /// <summary>
        /// Example: KindGivenName, "kat", "katarina" gives "kat = katarina (given name)";
        /// KindLegalForm, "as", region "DK" gives "as (legal form, DK)".
        /// </summary>
        public static string NameFor(int? kind, string foldedFrom, string foldedTo, string region) {
            if (kind.HasValue) {
                switch (kind.Value) {
                    case SynonymOverlay.KindIgnoreWord: return foldedFrom + " (ignored)";
                    case SynonymOverlay.KindLegalForm: return foldedFrom + " (legal form, " + region + ")";
                    case SynonymOverlay.KindGivenName: return foldedFrom + " = " + foldedTo + " (given name)";
                    case SynonymOverlay.KindAbbreviation: return foldedFrom + " = " + foldedTo;
                }
            }
            return foldedFrom;
        }

        /// <summary>
        /// The checks that keep an overlay able to mean one thing: required words, one-word sides for a given name and a word to
        /// ignore, a two-letter region and none for a word that stands for nothing, and no second row for a word already taken.
        /// Returns null when there is nothing wrong, otherwise the message to show.
        /// </summary>
        public static string Validate(int? kind, string foldedFrom, string foldedTo, string region, IEnumerable<Entity> others) {
            if (!kind.HasValue) {
                return "Choose what the row teaches: an abbreviation, a given name, a legal form or a word to ignore.";
            }
            if (string.IsNullOrWhiteSpace(foldedFrom)) {
                return "The word to recognise is missing.";
            }
            // Words are counted by splitting the folded text on single spaces.
            var fromTokens = foldedFrom.Split(' ');
            switch (kind.Value) {
                case SynonymOverlay.KindAbbreviation:
                    if (fromTokens.Length > 2) {
                        return "An abbreviation is one or two words, as it is written in a name (\"Mfg\", \"Int l\").";
                    }
                    if (string.IsNullOrWhiteSpace(foldedTo)) {
                        return "Say what the abbreviation stands for. To switch a built-in expansion off, write the word itself as what it stands for.";
                    }
                    break;
                case SynonymOverlay.KindGivenName:
                    if (fromTokens.Length > 1) {
                        return "A given name is one word.";
                    }
                    if (string.IsNullOrWhiteSpace(foldedTo) || foldedTo.Split(' ').Length > 1) {
                        return "Say which name it stands for, as one word (Kat stands for Katarina).";
                    }
                    break;
                case SynonymOverlay.KindLegalForm:
                    // Only the length is checked: any two characters pass, not just a country
                    // code.
                    if (string.IsNullOrWhiteSpace(region) || region.Trim().Length != 2) {
                        return "A legal form belongs to a country: give its two-letter code (DK, DE, GB).";
                    }
                    if (!string.IsNullOrWhiteSpace(foldedTo)) {
                        return "A legal form is only recognised and stripped; it does not stand for anything. Leave \"stands for\" empty.";
                    }
                    break;
                case SynonymOverlay.KindIgnoreWord:
                    if (fromTokens.Length > 1) {
                        return "A word to ignore is one word.";
                    }
                    if (!string.IsNullOrWhiteSpace(foldedTo)) {
                        return "A word to ignore does not stand for anything. Leave \"stands for\" empty.";
                    }
                    break;
                default:
                    return "That is not a kind of synonym this version knows.";
            }
            // The caller must leave the row being edited out of others, or an unchanged word is
            // refused as already taken.
            if (others != null) {
                foreach (var other in others) {
                    if (other == null) {
                        continue;
                    }
                    var otherFrom = SynonymOverlay.FoldWord(other.GetAttributeValue<string>("cow_from") ?? "");
                    var otherTo = SynonymOverlay.FoldWord(other.GetAttributeValue<string>("cow_to") ?? "");
                    var otherRegion = (other.GetAttributeValue<string>("cow_region") ?? "").Trim();
                    // Legal forms clash only within the same region; every other kind is compared
                    // with every row in others, whatever its region.
                    if (kind.Value == SynonymOverlay.KindLegalForm &&
                        !string.Equals(otherRegion, (region ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    // Whatever kind the other row is, the same word cannot appear twice.
                    if (string.Equals(otherFrom, foldedFrom, StringComparison.Ordinal)) {
                        return "'" + foldedFrom + "' is already here (" + (other.GetAttributeValue<string>("cow_name") ?? otherFrom) + "). Change that row instead of adding a second.";
                    }
                    // Refuses a chain: this row's target is itself recognised by another row, so
                    // it would point at a word that is translated again.
                    if (!string.IsNullOrEmpty(foldedTo) && foldedTo != foldedFrom &&
                        string.Equals(otherFrom, foldedTo, StringComparison.Ordinal)) {
                        return "'" + foldedTo + "' is itself recognised here as '" + otherTo + "'. Point this row straight at '" + otherTo + "'.";
                    }
                    // Refuses the reverse chain: another row already points at this row's word.
                    if (!string.IsNullOrEmpty(otherTo) && otherTo != otherFrom &&
                        string.Equals(otherTo, foldedFrom, StringComparison.Ordinal)) {
                        return "'" + otherFrom + "' already stands for '" + foldedFrom + "', so '" + foldedFrom + "' cannot stand for something else in turn. Change that row to point at '" + foldedTo + "'.";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// A value carried by the target wins even when it is null.
        /// </summary>
        static string Value(Entity target, Entity stored, string attribute) {
            if (target.Contains(attribute)) {
                return target.GetAttributeValue<string>(attribute);
            }
            return stored == null ? null : stored.GetAttributeValue<string>(attribute);
        }
    }
}
