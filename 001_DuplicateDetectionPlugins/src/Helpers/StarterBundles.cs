/*
 * Builds the starter duplicate-detection bundles for accounts, contacts and leads in code. Each
 * StarterBundle holds a manifest, match keys, duplicate rules and an empty data-quality list. All
 * creates each key with Key and derives the rule columns with the same KeyColumn call, so a rule
 * field names the column its key fills. Field and Rule supply the defaults shared by every field
 * and rule, and Manifest records the sizes of the lists beside it. KeyColumn and KeyDisplay must
 * map the key types the same way.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using DuplicateDetection.Data.Models.Responses;

using ExportedDuplicateField = DuplicateDetection.Data.Models.Responses.ExportedDuplicateField;
using ExportedDuplicateRule = DuplicateDetection.Data.Models.Responses.ExportedDuplicateRule;

namespace DuplicateDetection.Plugins.Helpers
{

    /// <summary>
    /// The starter rule bundles built into the product.
    ///
    /// Each bundle is held as a RuleBundleManifest together with the match keys, duplicate rules and
    /// data-quality rules it contains.
    ///
    /// A rule filtered by a view is created without one ("-- None --"): the new environment has views of its
    /// own, and a rule holds a single view filter rather than one per stakeholder, so a fixed filter would be
    /// right for one audience and wrong for the rest. An administrator points the starter rules at their own
    /// views on the Filter tab.
    /// </summary>
    public static class StarterBundles
    {
        // OptionSet values. These must match the published dqa_rule and dqa_matchkey metadata.
        private const int Text = 100000000;
        private const int Exact = 100000000;
        /// <summary>
        /// The comparison passed for the similar-name fields, which also pass a threshold n.
        /// </summary>
        private const int Similar = 181470001;
        /// <summary>
        /// Serves as the rule filter setting and, in Key, as the language. Passed as a key type, it
        /// matches no case in KeyColumn and so yields a phonetic key.
        /// </summary>
        private const int FilterNone = 181470000;
        private const string NoView = "-- None --";

        /// <summary>
        /// Derives a key's column name as "dd_" plus the field plus a suffix chosen by key type.
        /// For example, accountnumber with 181470013 gives dd_accountnumber_regnokey, and any
        /// unlisted key type, such as FilterNone for the phonetic name key, gives dd_name_phonetic.
        /// </summary>
        public static string KeyColumn(string field, int keyType)
        {
            // These values must stay in step with KeyDisplay, which repeats them as literals.
            const int FullName = 181470010;
            const int Phone = 181470011;
            const int Email = 181470012;
            const int RegNo = 181470013;
            const int CompanyName = 181470014;
            const int Domain = 181470015;
            const int GivenName = 181470016;

            string suffix;
            switch (keyType)
            {
                case FullName: suffix = "_normalised"; break;
                case Phone: suffix = "_phonekey"; break;
                case Email: suffix = "_emailkey"; break;
                case RegNo: suffix = "_regnokey"; break;
                case CompanyName: suffix = "_companykey"; break;
                case Domain: suffix = "_domainkey"; break;
                case GivenName: suffix = "_givennamekey"; break;
                // The fallback covers every other value, so an unknown key type still yields a
                // column name rather than an error.
                default: suffix = "_phonetic"; break;
            }
            return "dd_" + field + suffix;
        }

        /// <summary>
        /// Gives the label of a key column: the field label plus the key kind in brackets. Key
        /// calls it with an empty label to get just the bracketed kind for the key's name.
        /// </summary>
        private static string KeyDisplay(string fieldLabel, int keyType)
        {
            switch (keyType)
            {
                case 181470010: return fieldLabel + " (Normalised)";
                case 181470011: return fieldLabel + " (Phone Key)";
                case 181470012: return fieldLabel + " (Email Key)";
                case 181470013: return fieldLabel + " (Registration No Key)";
                case 181470014: return fieldLabel + " (Company Name Key)";
                case 181470015: return fieldLabel + " (Domain Key)";
                case 181470016: return fieldLabel + " (Given Name Key)";
                default: return fieldLabel + " (Phonetic)";
            }
        }

        /// <summary>
        /// Builds one match key. Its name is the entity label, a dash, the field label and the
        /// kind, e.g. "Account - Account Number (Registration No Key)". The alternate column is the
        /// key column with "_alt" appended, e.g. dd_websiteurl_domainkey_alt. Region is left null,
        /// and options is a JSON string passed through as given, or null.
        /// </summary>
        private static ExportedMatchKey Key(string id, string entity, string entityLabel, string field, string fieldLabel,
            int keyType, string options = null)
        {
            return new ExportedMatchKey
            {
                Id = id,
                Name = entityLabel + " - " + fieldLabel + KeyDisplay("", keyType),
                Entity = entity,
                EntityDisplayName = entityLabel,
                Field = field,
                FieldDisplayName = fieldLabel,
                KeyColumn = KeyColumn(field, keyType),
                KeyColumnDisplayName = KeyDisplay(fieldLabel, keyType),
                AlternateColumn = KeyColumn(field, keyType) + "_alt",
                KeyType = keyType,
                Language = FilterNone,
                Region = null,
                Options = options
            };
        }

        /// <summary>
        /// Builds one rule field whose source and target use the same column, so a record is
        /// compared with others of its own entity. FieldType is always Text and comparison defaults
        /// to Text. n is kept only when positive: n: 85 stores 85, and the default 0 stores null.
        /// </summary>
        private static ExportedDuplicateField Field(string id, string name, string column, int matchGroup,
            int comparison = Text, int n = 0)
        {
            return new ExportedDuplicateField
            {
                Id = id,
                Name = name,
                SourceField = column,
                TargetField = column,
                FieldType = Text,
                TextComparison = comparison,
                TextComparisonN = n > 0 ? (int?)n : null,
                MatchGroup = matchGroup,
                Active = true
            };
        }

        /// <summary>
        /// Builds an active rule with the same entity as source and target and both filters set to
        /// FilterNone. It sets the manual merge view to NoView, so no view is tied to it. Every
        /// starter rule allows saving a duplicate, skips inactive records, runs as system,
        /// registers form scripts and starts with no ignored users.
        /// </summary>
        private static ExportedDuplicateRule Rule(string id, string name, string entity, string resultView,
            List<ExportedDuplicateField> fields)
        {
            return new ExportedDuplicateRule
            {
                Id = id,
                Name = name,
                Active = true,
                SourceEntity = entity,
                TargetEntity = entity,
                Trigger = 100000000,
                AllowSaveDuplicate = true,
                IncludeInactive = false,
                EnableForListView = false,
                EntityFilter = FilterNone,
                TargetFilter = FilterNone,
                ResultView = resultView,
                RunAsSystem = true,
                RegisterFormScripts = true,
                StoreMergedWithOnMergedRecord = true,
                ManualMergeFilterView = NoView,
                IgnoreUsers = new List<RuleReference>(),
                Fields = fields
            };
        }

        /// <summary>
        /// Describes a bundle in the shape of an export: fixed format, version 4, no source
        /// organisation id and a data-quality count of 0, matching the empty list each bundle gets.
        /// ExportedOn is the current UTC time in round-trip "o" form, so each call to All stamps a
        /// new time.
        /// </summary>
        private static RuleBundleManifest Manifest(string productVersion, int keys, int rules)
        {
            return new RuleBundleManifest
            {
                Format = "dqa-rules",
                Version = 4,
                SourceOrganisationId = null,
                SourceOrganisationName = "Torrirel starter rules",
                ProductVersion = productVersion,
                ExportedOn = DateTime.UtcNow.ToString("o"),
                ExportedBy = "Torrirel ApS",
                DuplicateRuleCount = rules,
                DataQualityRuleCount = 0,
                MatchKeyCount = keys
            };
        }

        /// <summary>
        /// One starter bundle.
        /// </summary>
        [DataContract]
        public class StarterBundle
        {
            /// <summary>
            /// The DataMember names fix the JSON property names, such as matchKeys, apart from the
            /// C# property names.
            /// </summary>
            [DataMember(Name = "id")] public string Id { get; set; }
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "description")] public string Description { get; set; }
            [DataMember(Name = "manifest")] public RuleBundleManifest Manifest { get; set; }
            [DataMember(Name = "matchKeys")] public List<ExportedMatchKey> MatchKeys { get; set; }
            [DataMember(Name = "duplicateRules")] public List<ExportedDuplicateRule> DuplicateRules { get; set; }
            [DataMember(Name = "dataQualityRules")] public List<ExportedDataQualityRule> DataQualityRules { get; set; }
        }

        /// <summary>
        /// The response of the service, so a message that is not a bundle can be told apart from a message
        /// that is one.
        /// </summary>
        [DataContract]
        public class StarterBundlesResponse
        {
            [DataMember(Name = "error")] public string Error { get; set; }
            [DataMember(Name = "bundles")] public List<StarterBundle> Bundles { get; set; }
        }

        /// <summary>
        /// The starter bundles, one per entity a model-driven app can show a duplicate warning for.
        /// </summary>
        public static List<StarterBundle> All(string productVersion)
        {
            // Every call builds new lists and objects, so a caller can change the result without
            // affecting later calls. productVersion is only copied into each manifest.
            var bundles = new List<StarterBundle>();

            // ---- Accounts -----------------------------------------------------------------------
            var accKeys = new List<ExportedMatchKey>
            {
                Key("a0000000-0000-0000-0000-000000000001", "account", "Account", "accountnumber", "Account Number", 181470013),
                Key("a0000000-0000-0000-0000-000000000002", "account", "Account", "websiteurl", "Website", 181470015),
                Key("a0000000-0000-0000-0000-000000000003", "account", "Account", "name", "Account Name", 181470014,
                    "{\"sortTokens\":true,\"companyForms\":true,\"abbreviations\":true}"),
                Key("a0000000-0000-0000-0000-000000000004", "account", "Account", "name", "Account Name", FilterNone) // phonetic
            };
            // These use the same KeyColumn arguments as the keys above, giving
            // dd_accountnumber_regnokey, dd_websiteurl_domainkey and dd_name_companykey.
            var accRegNo = KeyColumn("accountnumber", 181470013);
            var accDomain = KeyColumn("websiteurl", 181470015);
            var accName = KeyColumn("name", 181470014);
            // FilterNone falls to KeyColumn's default, giving dd_name_phonetic, the column of the
            // fourth key.
            var accPhonetic = KeyColumn("name", FilterNone);

            // Fields that share a MatchGroup number line up with the "together with" pairs in the
            // description. Group 2 pairs the company name key with the postcode, and group 5 pairs
            // the looser 75 likeness with the postcode. Groups 0, 1, 3 and 4 hold one field each.
            // The similar fields compare the raw name column, not a key column.
            var accRules = new List<ExportedDuplicateRule>
            {
                Rule("b0000000-0000-0000-0000-000000000001", "Accounts - the same company", "account", "Active Accounts",
                    new List<ExportedDuplicateField>
                    {
                        // The number is specific enough to be a duplicate on its own, so it says so.
                        Field("c0000000-0000-0000-0000-000000000001", "Registration number", accRegNo, 0),
                        Field("c0000000-0000-0000-0000-000000000002", "Web domain", accDomain, 1),
                        Field("c0000000-0000-0000-0000-000000000003", "Company name", accName, 2),
                        Field("c0000000-0000-0000-0000-000000000004", "Postcode", "address1_postalcode", 2),
                        Field("c0000000-0000-0000-0000-000000000005", "Company name (sounds alike)", accPhonetic, 3),
                        // A company name spelled nearly the same, and a looser likeness together with the
                        // postcode.
                        Field("c0000000-0000-0000-0000-000000000006", "Company name (similar)", "name", 4, comparison: Similar, n: 85),
                        Field("c0000000-0000-0000-0000-000000000007", "Company name (similar)", "name", 5, comparison: Similar, n: 75),
                        Field("c0000000-0000-0000-0000-000000000008", "Postcode", "address1_postalcode", 5)
                    })
            };

            // The counts come from the lists themselves (4 keys, 1 rule), so adding a key or rule
            // keeps the manifest in step.
            bundles.Add(new StarterBundle
            {
                Id = "starter-accounts",
                Name = "Accounts",
                Description = "The same company, however it was written: by registration number, by web domain (from the website), by company name - legal form spelled one way, shortenings written out, word order ignored - together with the postcode, by the sound of the name, by a name spelled nearly the same, or by a looser likeness together with the postcode.",
                Manifest = Manifest(productVersion, accKeys.Count, accRules.Count),
                MatchKeys = accKeys,
                DuplicateRules = accRules,
                DataQualityRules = new List<ExportedDataQualityRule>()
            });

            // ---- Contacts -----------------------------------------------------------------------
            var conKeys = new List<ExportedMatchKey>
            {
                Key("a0000000-0000-0000-0000-000000000011", "contact", "Contact", "emailaddress1", "Email", 181470012),
                Key("a0000000-0000-0000-0000-000000000012", "contact", "Contact", "mobilephone", "Mobile Phone", 181470011),
                Key("a0000000-0000-0000-0000-000000000013", "contact", "Contact", "firstname", "First Name", 181470016),
                Key("a0000000-0000-0000-0000-000000000014", "contact", "Contact", "lastname", "Last Name", 181470010, "{\"sortTokens\":true}")
            };
            // These give dd_emailaddress1_emailkey, dd_mobilephone_phonekey,
            // dd_firstname_givennamekey and dd_lastname_normalised, matching the keys above.
            var conEmail = KeyColumn("emailaddress1", 181470012);
            var conMobile = KeyColumn("mobilephone", 181470011);
            var conFirst = KeyColumn("firstname", 181470016);
            var conLast = KeyColumn("lastname", 181470010);

            // Group 1 pairs mobile phone with the normalised last name. Group 2 joins the
            // given-name key, the raw last name at similarity 85 and the raw postcode, which has
            // no match key of its own.
            var conRules = new List<ExportedDuplicateRule>
            {
                Rule("b0000000-0000-0000-0000-000000000011", "Contacts - the same person", "contact", "Active Contacts",
                    new List<ExportedDuplicateField>
                    {
                        Field("c0000000-0000-0000-0000-000000000011", "Email", conEmail, 0),
                        Field("c0000000-0000-0000-0000-000000000012", "Mobile phone", conMobile, 1),
                        Field("c0000000-0000-0000-0000-000000000013", "Last name", conLast, 1),
                        // "Bob" with "Robert": the given name is never required exactly, since it is one
                        // person under two names.
                        Field("c0000000-0000-0000-0000-000000000014", "First name", conFirst, 2),
                        Field("c0000000-0000-0000-0000-000000000015", "Last name (similar)", "lastname", 2,
                            comparison: Similar, n: 85),
                        Field("c0000000-0000-0000-0000-000000000016", "Postcode", "address1_postalcode", 2)
                    })
            };

            // Counts again come from the lists: 4 keys and 1 rule.
            bundles.Add(new StarterBundle
            {
                Id = "starter-contacts",
                Name = "Contacts",
                Description = "The same person: by email address, by mobile phone together with the surname, or by first name (Bob = Robert) together with a surname that is similar enough and the postcode.",
                Manifest = Manifest(productVersion, conKeys.Count, conRules.Count),
                MatchKeys = conKeys,
                DuplicateRules = conRules,
                DataQualityRules = new List<ExportedDataQualityRule>()
            });

            // ---- Leads --------------------------------------------------------------------------
            var leadKeys = new List<ExportedMatchKey>
            {
                Key("a0000000-0000-0000-0000-000000000021", "lead", "Lead", "emailaddress1", "Email", 181470012),
                Key("a0000000-0000-0000-0000-000000000022", "lead", "Lead", "telephone1", "Business Phone", 181470011),
                Key("a0000000-0000-0000-0000-000000000023", "lead", "Lead", "companyname", "Company Name", 181470014,
                    "{\"sortTokens\":true,\"companyForms\":true,\"abbreviations\":true}"),
                Key("a0000000-0000-0000-0000-000000000024", "lead", "Lead", "lastname", "Last Name", 181470010, "{\"sortTokens\":true}")
            };
            // The business phone key is built on telephone1, so its column is
            // dd_telephone1_phonekey.
            var leadEmail = KeyColumn("emailaddress1", 181470012);
            var leadPhone = KeyColumn("telephone1", 181470011);
            var leadCompany = KeyColumn("companyname", 181470014);
            var leadLast = KeyColumn("lastname", 181470010);

            // Group 1 pairs business phone with the normalised last name, and group 2 pairs the
            // company name key with a last name similar at 85. Unlike the other two rules, this
            // one has no postcode field.
            var leadRules = new List<ExportedDuplicateRule>
            {
                Rule("b0000000-0000-0000-0000-000000000021", "Leads - the same lead", "lead", "Open Leads",
                    new List<ExportedDuplicateField>
                    {
                        Field("c0000000-0000-0000-0000-000000000021", "Email", leadEmail, 0),
                        Field("c0000000-0000-0000-0000-000000000022", "Business phone", leadPhone, 1),
                        Field("c0000000-0000-0000-0000-000000000023", "Last name", leadLast, 1),
                        Field("c0000000-0000-0000-0000-000000000024", "Company name", leadCompany, 2),
                        Field("c0000000-0000-0000-0000-000000000025", "Last name (similar)", "lastname", 2,
                            comparison: Similar, n: 85)
                    })
            };

            bundles.Add(new StarterBundle
            {
                Id = "starter-leads",
                Name = "Leads",
                Description = "The same lead: by email address, by business phone together with the surname, or by company name together with a surname that is similar enough.",
                Manifest = Manifest(productVersion, leadKeys.Count, leadRules.Count),
                MatchKeys = leadKeys,
                DuplicateRules = leadRules,
                DataQualityRules = new List<ExportedDataQualityRule>()
            });

            // The bundles come back in a fixed order: accounts, contacts, leads.
            return bundles;
        }
    }
}
