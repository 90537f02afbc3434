/*
 * Judges an exported bundle of duplicate rules, data quality rules, match keys and word synonyms
 * against the current Dataverse environment, and writes nothing. The plugin entry reads the
 * request JSON from the operation record, runs the service-level Check and writes the response
 * back as JSON. Check builds a per-call Lookups cache that batches reads of existing rules, views
 * and referenced records. Match keys are checked before duplicate rules because they fill two
 * instance fields that the later field checks read. Each verdict starts in New, gathers issues
 * through Block and Warn, and ends in Settle, which picks its verdict string. Collapse then merges
 * the references that need confirming, and Licence predicts a refusal.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using DuplicateDetection.Plugins.DataQualityRule;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Decides what an exported rule bundle would do in THIS environment, without
    /// writing anything.
    ///
    /// <para>
    /// Every lookup in the bundle is resolved against this environment's own
    /// records: a view, a system user and the columns a match key reads are
    /// matched here by id and then by name. The verdict reports each rule as
    /// WillImport, NeedsAttention or CannotImport, lists everything that will not
    /// carry across, and totals the licence cost - so it is known before anything
    /// is committed.
    /// </para>
    /// </summary>
    public class RuleImportCheckOperation : BaseOperation
    {
        //  The record-filter option set value for a saved view.
        private const int SavedViewFilter = 181470001;
        /// <summary>
        /// Chosen treats a view name equal to this text, after trimming and ignoring case, the same
        /// as a blank name: no view was picked.
        /// </summary>
        private const string NoView = "-- None --";

        //  Stop at 80 seconds so the verdict lands rather than the call timing out.
        private const int TimeBudgetMs = 80000;

        //  AttributeLookup is the columns a table really has - a loaded attribute
        // set does not say, since it fetches only those asked for - and it is passed
        // as a delegate so the tests supply one. The live one asks Dataverse once a
        // table and caches the answer.
        public Func<IOrganizationService, string, HashSet<string>> AttributeLookup { get; set; }
            = RetrieveAttributes;

        /// <summary>
        /// ViewNamed returns one of these three codes. ReadViews first marks every wanted name as
        /// missing, then overwrites it with personal and then with system. A name that exists both
        /// ways therefore ends up as system.
        /// </summary>
        public const int ViewIsMissing = 0;
        public const int ViewIsSystem = 1;
        public const int ViewIsPersonalOnly = 2;

        /// <summary>
        /// Settle writes one of these into each verdict. Any blocking issue gives CannotImport,
        /// whatever else the verdict holds.
        /// </summary>
        public const string WillImport = "willImport";
        public const string NeedsAttention = "needsAttention";
        public const string CannotImport = "cannotImport";

        /// <summary>
        /// The generated-column names of the bundle's own match keys, and of the
        /// keys already here that they match. A rule that reads such a column has
        /// every reason to be fine - the bundle brings the key - so it is passed
        /// rather than flagged as a missing field.
        /// </summary>
        private HashSet<string> columnsTheBundleCreates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Generated-column names the bundle gives a match key WITH a different name
        /// than this environment's ("CrossFirstName" here, "FirstName" there). A rule
        /// that reads the bundle's name - which is what was exported - finds the column
        /// under ours, so it is redirected rather than flagged. Empty when both
        /// environments already agree, which is the normal case.
        /// </summary>
        private Dictionary<string, string> keyColumnsHere = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null cow_Request is read as an empty object, and JSON that deserializes to null
        /// becomes an empty request. Any exception, including the input checks thrown by the inner
        /// Check, is turned into an Error response with empty notes. The operation record therefore
        /// still gets a response instead of the call failing.
        /// </summary>
        public void Check(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            RuleImportCheckResponse response;
            try
            {
                var request = Helpers.JsonConvert.DeserializeObject<RuleImportCheckRequest>(operation.cow_Request ?? "{}")
                    ?? new RuleImportCheckRequest();
                response = Check(pluginContext.OrganizationServiceAsSystem, request);
            }
            catch (Exception e)
            {
                response = new RuleImportCheckResponse { Error = e.Message, Notes = new List<string>() };
            }
            operation.cow_Response = Helpers.JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Every field below is reset at the start of each call, so one instance can be reused
        /// without carrying an earlier bundle's key columns into this one. Call order matters:
        /// CheckMatchKey must run over every key before any CheckDuplicateRule, because Missing
        /// reads what the keys recorded.
        /// </summary>
        public RuleImportCheckResponse Check(IOrganizationService service, RuleImportCheckRequest request)
        {
            var response = new RuleImportCheckResponse
            {
                DuplicateRules = new List<ImportVerdict>(),
                DataQualityRules = new List<ImportVerdict>(),
                Notes = new List<string>()
            };

            // A null request or null lists become empty lists, so the counts and loops below need
            // no null checks. An entirely empty request then fails the test below.
            var duplicateRules = request?.DuplicateRules ?? new List<ExportedDuplicateRule>();
            var dataQualityRules = request?.DataQualityRules ?? new List<ExportedDataQualityRule>();
            // A bundle that carries only match keys or only synonyms still counts as something to
            // check.
            bool hasKeysOrSynonyms = request != null
                && ((request.MatchKeys != null && request.MatchKeys.Count > 0)
                    || (request.MatchSynonyms != null && request.MatchSynonyms.Count > 0));

            if (duplicateRules.Count == 0 && dataQualityRules.Count == 0 && !hasKeysOrSynonyms)
                throw new InvalidPluginExecutionException("Choose at least one rule to import.");

            // OrganisationId returns null if the organization query fails. A non-blank source id
            // never equals null, so SameEnvironment then stays false.
            response.TargetOrganisationId = OrganisationId(service);

            var manifest = request?.Manifest;
            // A bundle with no manifest is accepted. Only a format number above 5 is refused: 6
            // throws, while 5 or an absent manifest goes on.
            if (manifest != null && manifest.Version > 5)
                throw new InvalidPluginExecutionException("This bundle was exported by a newer version of Data Quality App (format " + manifest.Version
                    + "; this environment reads up to " + 5 + "). Importing it here would change what its rules mean. Update this environment first.");

            // The source id is compared as text, ignoring case, with the 32-digit form without
            // hyphens that OrganisationId produces.
            response.SameEnvironment = manifest != null
                && !string.IsNullOrWhiteSpace(manifest.SourceOrganisationId)
                && string.Equals(manifest.SourceOrganisationId, response.TargetOrganisationId, StringComparison.OrdinalIgnoreCase);
            if (response.SameEnvironment)
                response.Notes.Add("This bundle was exported from THIS environment. Importing it here updates the rules it came from rather than moving anything.");

            // The cache lives only for this call, so each check reads the environment fresh.
            var lookups = new Lookups(service, this);
            // A failed prefetch only adds a note. Later lookups then fall back to direct queries
            // for views, read table columns on demand, and report references that were never read
            // as not found.
            lookups.Prefetch(duplicateRules, dataQualityRules, response.Notes);

            //  Match keys first: the bundle's own phonetic columns do not exist here
            //  yet, so a duplicate rule that reads one gets the strongest possible
            //  story - the key it reads is part of the same bundle.
            var matchKeys = request?.MatchKeys ?? new List<ExportedMatchKey>();
            // Key verdicts go into their own list, which Collapse does not read.
            response.MatchKeys = new List<ImportVerdict>();
            columnsTheBundleCreates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            keyColumnsHere = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each CheckMatchKey call adds entries to columnsTheBundleCreates and keyColumnsHere
            // as a side effect. The duplicate rule checks further down depend on this.
            foreach (var key in matchKeys)
                response.MatchKeys.Add(CheckMatchKey(service, key, lookups));

            //  Word-level synonyms next.
            response.MatchSynonyms = new List<ImportVerdict>();
            // The synonyms here are read only when the bundle carries at least one synonym, and
            // that single list is shared by every synonym verdict.
            var synonyms = request?.MatchSynonyms ?? new List<ExportedMatchSynonym>();
            if (synonyms.Count > 0)
            {
                //  Read once rather than once per verdict.
                var haveHere = SynonymsHere(service);
                foreach (var synonym in synonyms)
                    response.MatchSynonyms.Add(CheckMatchSynonym(synonym, haveHere));
            }

            // The stopwatch starts after keys and synonyms, so their time does not count against
            // the budget.
            var throttle = Stopwatch.StartNew();
            // Only duplicate rules whose action is "create" are counted, whatever their verdict,
            // even CannotImport. Data quality rules and match keys are not counted. This number is
            // what Licence compares with the trial limit.
            int creates = 0;

            foreach (var rule in duplicateRules)
            {
                // The rule is added to the list before the time test, so a rule that takes the
                // check past the budget is still reported.
                var verdict = CheckDuplicateRule(rule, lookups);
                if (verdict.Action == "create") creates++;
                response.DuplicateRules.Add(verdict);

                //  Bounded work per call. Whatever is left over is said so
                // rather than silently dropped.
                if (throttle.ElapsedMilliseconds > TimeBudgetMs) break;
            }
            // The time test runs after each rule. If the duplicate loop already used up the
            // budget, this loop still checks one data quality rule before it stops.
            foreach (var rule in dataQualityRules)
            {
                response.DataQualityRules.Add(CheckDataQualityRule(rule, lookups));
                if (throttle.ElapsedMilliseconds > TimeBudgetMs) break;
            }

            // Rules left unchecked are absent from the lists, not marked. For example, with 10
            // duplicate and 4 data quality rules, stopping after 6 and 1 gives 7 checked out of
            // 14, and the note says 7 were not checked.
            int checkedRules = response.DuplicateRules.Count + response.DataQualityRules.Count;
            int total = duplicateRules.Count + dataQualityRules.Count;
            if (total > checkedRules)
                response.Notes.Add((total - checkedRules) + " rules were NOT checked - the check ran out of time. Import in smaller batches so every rule is seen before anything is written.");

            // Only duplicate and data quality verdicts feed the mappings. Match key and synonym
            // resolutions are not collapsed.
            response.Mappings = Collapse(response);
            response.Licence = Licence(service, creates);

            return response;
        }

        /// <summary>
        /// Whether a match key of the same meaning is already set up here: the column
        /// it is computed into, which is what a rule reads. Matching on the source
        /// field and the arithmetic kind together, rather than on the column name
        /// alone, because the same computation may carry two names.
        /// </summary>
        public static Entity ExistingMatchKey(IOrganizationService service, ExportedMatchKey key)
        {
            // A null key or a blank table returns null, which CheckMatchKey treats as no key here,
            // so it goes down the create path.
            if (key == null || string.IsNullOrWhiteSpace(key.Entity)) return null;

            // Only active key records on the same table are candidates, and every page is read.
            var query = new QueryExpression(cow_PhoneticMatchField.EntityLogicalName)
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_name", "cow_fieldschemaname", "cow_phoneticfieldschemaname",
                    "cow_alternatefieldschemaname", "cow_keytype", "cow_existingdataupdaterequired")
            };
            query.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, key.Entity);
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);

            // The first row that passes either test is returned. Later rows are not looked at.
            foreach (var existing in Common.GetAllWithPaging(query, service))
            {
                //  The generated column names are how a rule refers to a key, so a
                //  match on them alone is already enough.
                if (!string.IsNullOrWhiteSpace(key.KeyColumn)
                    && string.Equals(existing.GetAttributeValue<string>("cow_phoneticfieldschemaname"), key.KeyColumn, StringComparison.OrdinalIgnoreCase))
                    return existing;

                // A key record with no key type is treated as kind 0.
                var keyType = existing.GetAttributeValue<OptionSetValue>("cow_keytype");
                var arithmetic = keyType == null ? 0 : keyType.Value;
                // From here on a candidate must read the same source field, ignoring case. A
                // bundle key with a null KeyType is compared as kind 0.
                if (!string.Equals(existing.GetAttributeValue<string>("cow_fieldschemaname"),
                        key.Field, StringComparison.OrdinalIgnoreCase)) continue;
                //  The same field and the same KIND of computation. Any sounds-alike
                //  key matches any other; anything else is matched on the arithmetic.
                if (MatchKeyEncoder.IsPhonetic(arithmetic) != MatchKeyEncoder.IsPhonetic(key.KeyType.GetValueOrDefault())) continue;
                // Two non-phonetic kinds must be the same value. Two phonetic kinds match even
                // when their values differ.
                if (!MatchKeyEncoder.IsPhonetic(arithmetic) && arithmetic != key.KeyType.GetValueOrDefault()) continue;
                return existing;
            }
            return null;
        }

        /// <summary>
        /// Every active word synonym in this environment, once per check rather than
        /// once per verdict.
        /// </summary>
        public static List<Entity> SynonymsHere(IOrganizationService service)
        {
            // Any failure of the query gives an empty list. Every synonym is then judged "create",
            // because SameSynonym finds nothing to match.
            try
            {
                var query = new QueryExpression(cow_matchsynonym.EntityLogicalName)
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_name", "cow_kind", "cow_from", "cow_to", "cow_region")
                };
                query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
                return Common.GetAllWithPaging(query, service);
            }
            catch (Exception)
            {
                return new List<Entity>();
            }
        }

        /// <summary>
        /// A row matches when its kind equals the synonym's and its cow_from equals the folded From
        /// word exactly. For the legal-form kind the trimmed region must also match, ignoring case,
        /// and a missing region counts as empty. The first matching row wins.
        /// </summary>
        public static Entity SameSynonym(ExportedMatchSynonym synonym, IEnumerable<Entity> here)
        {
            if (synonym == null || here == null) return null;
            string from = SynonymOverlay.FoldWord(synonym.From);
            string region = (synonym.Region ?? "").Trim();
            return here.FirstOrDefault(row =>
            {
                var kind = row.GetAttributeValue<OptionSetValue>("cow_kind");
                if (kind == null || kind.Value != synonym.Kind) return false;
                if (!string.Equals(row.GetAttributeValue<string>("cow_from") ?? "", from, StringComparison.Ordinal)) return false;
                return synonym.Kind != SynonymOverlay.KindLegalForm
                    || string.Equals((row.GetAttributeValue<string>("cow_region") ?? "").Trim(), region, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Synonym verdicts carry no table. The steps run in order: a validation problem blocks, a
        /// match here gives skip or update, and otherwise the synonym is created.
        /// </summary>
        private ImportVerdict CheckMatchSynonym(ExportedMatchSynonym synonym, List<Entity> here)
        {
            var verdict = New(synonym.Id, synonym.Name ?? synonym.From, null);

            // Validation sees the folded forms of both words, the same forms used for matching
            // below.
            var problem = SynonymRules.Validate(synonym.Kind, SynonymOverlay.FoldWord(synonym.From),
                SynonymOverlay.FoldWord(synonym.To), synonym.Region, null);
            if (problem != null)
            {
                Block(verdict, "Not a synonym this version can take", problem);
                return Settle(verdict);
            }

            var same = SameSynonym(synonym, here);
            if (same != null)
            {
                string current = same.GetAttributeValue<string>("cow_to") ?? "";
                // The bundle's To word is folded before it is compared with the stored value. Only
                // an exact match counts as identical, and then the action is "skip" with no issue.
                bool identical = string.Equals(current, SynonymOverlay.FoldWord(synonym.To), StringComparison.Ordinal);

                verdict.Action = identical ? "skip" : "update";
                verdict.MatchedId = same.Id.ToString();
                verdict.MatchedName = same.GetAttributeValue<string>("cow_name");
                verdict.MatchedOn = "word";
                if (!identical)
                    Warn(verdict, "Stands for something else here",
                        "'" + synonym.From + "' stands for '" + current + "' in this environment and for '" + synonym.To + "' in the bundle. The import takes the bundle's meaning and marks the keys that read it for a rewrite.");
                return Settle(verdict);
            }

            verdict.Action = "create";
            return Settle(verdict);
        }

        /// <summary>
        /// The blocking tests run in a fixed order and the first failure returns at once: table,
        /// source field, each extra field, then the region column. Only a key that passes all four
        /// is matched against existing keys or judged as a create.
        /// </summary>
        private ImportVerdict CheckMatchKey(IOrganizationService service, ExportedMatchKey key, Lookups lookups)
        {
            var verdict = New(key.Id, key.Name ?? key.Field + " key", key.Entity);

            // A null set means the table's metadata could not be read. RetrieveAttributes returns
            // null on any failure, and this is reported as a missing table.
            var attributes = lookups.Attributes(key.Entity);
            if (attributes == null)
            {
                Block(verdict, "Table missing", "The table '" + key.Entity + "' does not exist here, so this match key cannot be set up.");
                return Settle(verdict);
            }
            if (string.IsNullOrWhiteSpace(key.Field) || !attributes.Contains(key.Field))
            {
                Block(verdict, "Field missing", "The key is computed from '" + key.Field + "', which does not exist on '" + key.Entity + "' here.");
                return Settle(verdict);
            }
            // Only the first missing extra field is reported, since the method returns on it.
            foreach (var extra in MatchKeyEncoder.ExtraFields(key.Options))
                if (!attributes.Contains(extra))
                {
                    Block(verdict, "Field missing", "The key is also computed from '" + extra + "', which does not exist on '" + key.Entity + "' here.");
                    return Settle(verdict);
                }
            // The region column is looked up only for key kinds that use one. A null KeyType is
            // read as 0.
            string regionField = MatchKeyEncoder.UsesRegionColumn(key.KeyType ?? 0)
                ? MatchKeyEncoder.RegionField(key.Options) : null;
            if (regionField != null && !attributes.Contains(regionField))
            {
                Block(verdict, "Field missing", "The key reads each record's country from '" + regionField + "', which does not exist on '" + key.Entity + "' here.");
                return Settle(verdict);
            }

            // Unlike tables and views, this is a direct query per key and is not cached.
            var existing = ExistingMatchKey(service, key);
            if (existing != null)
            {
                verdict.Action = "update";
                verdict.MatchedId = existing.Id.ToString();
                verdict.MatchedName = existing.GetAttributeValue<string>("cow_name");
                verdict.MatchedOn = "column";

                //  Which column this environment gives the key it computed. A duplicate
                //  rule that reads the bundle's name is redirected onto it, so the same
                //  column the ids point at is credited as the rule's own below.
                string ourPhoneticColumn = existing.GetAttributeValue<string>("cow_phoneticfieldschemaname");
                // Entries are keyed "table|column". For example, a contact key that the bundle
                // calls CrossFirstName and this environment calls FirstName adds
                // "contact|FirstName" and "contact|CrossFirstName" to the credited set, and maps
                // "contact|CrossFirstName" to "FirstName".
                if (!string.IsNullOrWhiteSpace(ourPhoneticColumn))
                    columnsTheBundleCreates.Add(key.Entity + "|" + ourPhoneticColumn);
                if (!string.IsNullOrWhiteSpace(key.KeyColumn))
                    columnsTheBundleCreates.Add(key.Entity + "|" + key.KeyColumn);
                if (!string.IsNullOrWhiteSpace(key.KeyColumn)
                    && !string.IsNullOrWhiteSpace(ourPhoneticColumn)
                    && !string.Equals(key.KeyColumn, ourPhoneticColumn, StringComparison.OrdinalIgnoreCase))
                    keyColumnsHere[key.Entity + "|" + key.KeyColumn] = ourPhoneticColumn;
                // On this update path the alternate column is only redirected when the names
                // differ. It is not added to columnsTheBundleCreates.
                var ourAlternate = existing.GetAttributeValue<string>("cow_alternatefieldschemaname");
                if (!string.IsNullOrWhiteSpace(key.AlternateColumn) && !string.IsNullOrWhiteSpace(ourAlternate)
                    && !string.Equals(key.AlternateColumn, ourAlternate, StringComparison.OrdinalIgnoreCase))
                    keyColumnsHere[key.Entity + "|" + key.AlternateColumn] = ourAlternate;

                // Confirm is false, so this resolution neither makes the verdict NeedsAttention
                // nor adds a mapping row.
                verdict.Resolutions.Add(new ImportResolution
                {
                    Kind = "matchKey", Label = "Match key", FromName = key.Name,
                    Status = "byName", ToName = existing.GetAttributeValue<string>("cow_name"),
                    Confirm = false,
                    Detail = "A key of this kind on '" + key.Field + "' is already here, so nothing is created and the rules use it."
                });
                return Settle(verdict);
            }

            // Both columns are registered before the collision test below. A rule that reads them
            // is credited even if this key ends up blocked.
            verdict.Action = "create";
            if (!string.IsNullOrWhiteSpace(key.KeyColumn))
                columnsTheBundleCreates.Add(key.Entity + "|" + key.KeyColumn);
            if (!string.IsNullOrWhiteSpace(key.AlternateColumn))
                columnsTheBundleCreates.Add(key.Entity + "|" + key.AlternateColumn);

            //  A column of that name that no match key here owns is refused rather
            //  than written over.
            if (!string.IsNullOrWhiteSpace(key.KeyColumn) && attributes.Contains(key.KeyColumn))
            {
                Block(verdict, "Column already taken",
                    "A column called '" + key.KeyColumn + "' already exists on '" + key.Entity + "' but no match key here owns it. Rename or remove it before importing.");
                return Settle(verdict);
            }

            // Every key that reaches this point carries a warning, so a key that will be created
            // is never plain WillImport.
            Warn(verdict, "Creates columns",
                "Setting this key up adds the column '" + key.KeyColumn + "' (and its second-reading column) to '" + key.Entity + "' and starts filling existing records in the background. Until that fill finishes, rules on this key find only records saved since.");
            return Settle(verdict);
        }

        /// <summary>
        /// The action comes first from an existing rule matched by id or by a unique name. A
        /// missing table then returns early. Otherwise field, view, filter, user and auto-merge
        /// problems all collect on the same verdict, so one settle reports them together.
        /// </summary>
        private ImportVerdict CheckDuplicateRule(ExportedDuplicateRule rule, Lookups lookups)
        {
            var verdict = New(rule.Id, rule.Name, rule.SourceEntity);

            var existing = lookups.ExistingDuplicateRule(rule.Id, rule.Name);
            SetAction(verdict, existing, "cow_name");

            var sourceAttrs = lookups.Attributes(rule.SourceEntity);
            // When source and target are the same table, the same set is reused and no second
            // lookup is made.
            var targetAttrs = string.Equals(rule.SourceEntity, rule.TargetEntity, StringComparison.OrdinalIgnoreCase)
                ? sourceAttrs : lookups.Attributes(rule.TargetEntity);

            // The early return means a rule on a missing table reports only that one issue.
            if (sourceAttrs == null || targetAttrs == null)
            {
                Block(verdict, "Table missing", "The table '" + (sourceAttrs == null ? rule.SourceEntity : rule.TargetEntity) + "' does not exist here, so this rule cannot be imported.");
                return Settle(verdict);
            }

            foreach (var field in rule.Fields ?? new List<ExportedDuplicateField>())
            {
                // Inactive fields are skipped entirely, so a field missing here does not matter
                // for them.
                if (!field.Active) continue;

                //  Generated key columns are created with the key rather than exported
                // with the rule, so a column the bundle's keys bring, or one a key here
                // already computes under its own name, is credited rather than flagged.
                Missing(verdict, sourceAttrs, field.SourceField, rule.SourceEntity, columnsTheBundleCreates, keyColumnsHere);
                // The target side is checked only when the table or the field differs. Block does
                // not remove repeats, so checking the same column twice would add two identical
                // issues.
                if (!string.Equals(rule.SourceEntity, rule.TargetEntity, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(field.SourceField, field.TargetField, StringComparison.OrdinalIgnoreCase))
                    Missing(verdict, targetAttrs, field.TargetField, rule.TargetEntity, columnsTheBundleCreates, keyColumnsHere);
            }

            if (string.IsNullOrWhiteSpace(rule.ResultView))
                Block(verdict, "No result view", "The rule names no view to list its duplicates in, so it cannot be saved.");
            else
            {
                // The answer comes from the prefetch when the view was wanted there. Otherwise
                // ViewNamed runs direct queries.
                int view = lookups.ViewNamed(rule.TargetEntity, rule.ResultView);
                if (view == ViewIsPersonalOnly)
                    Block(verdict, "Result view is personal", "'" + rule.ResultView + "' exists on '" + rule.TargetEntity + "' here only as somebody's personal view, and a rule can only use a system view - it runs for the whole organisation, so a view only one person can see would leave everyone else with nothing. Save it as a system view first.");
                else if (view == ViewIsMissing)
                    Block(verdict, "Result view missing", "No system view called '" + rule.ResultView + "' exists on '" + rule.TargetEntity + "' here. Create it, or choose another view, before importing.");
                else
                    verdict.Resolutions.Add(new ImportResolution { Kind = "resultView", Label = "Result view", FromName = rule.ResultView, Status = "byName", ToName = rule.ResultView, Confirm = false, Detail = "The view is matched by name and re-resolved here, so its id does not have to travel." });
            }

            //  A filter view left out is not an error: the rule then checks every
            //  record of its entity. What IS an error is one that was chosen and is
            //  not there to be chosen: the rule would be silently widened.
            FilterView(verdict, lookups, "filterView", "Filter view", rule.EntityFilter, rule.FilteringView, rule.SourceEntity, "only checks records in");
            // The compared-against view is looked up on the target table, while the filter view
            // above uses the source table.
            FilterView(verdict, lookups, "targetFilterView", "Compared-against view", rule.TargetFilter, rule.TargetFilteringView, rule.TargetEntity, "only compares against records in");
            // Anything other than a system view, whether missing or personal only, gives a warning
            // here rather than a block.
            if (Chosen(rule.ManualMergeFilterView) && lookups.ViewNamed(rule.TargetEntity, rule.ManualMergeFilterView) != ViewIsSystem)
                Warn(verdict, "Merge view missing", "The manual-merge screen would use the view '" + rule.ManualMergeFilterView + "' on '" + rule.TargetEntity + "', which is not a system view here. The rule still imports; that screen falls back to showing its default columns.");

            // A null filter setting on either side blocks the rule. FilterView returns quietly on
            // null, because null never equals the saved-view value, so this test is what catches
            // it.
            if (rule.EntityFilter == null || rule.TargetFilter == null)
                Block(verdict, "Rule incomplete", "The rule does not say which records it checks. It was written before that setting existed; open it in the source environment, set the filter and export it again.");

            //  A rule running as a named user needs that user here.
            if (!(rule.RunAsSystem ?? false) && rule.RunAsUser != null)
                verdict.Resolutions.Add(lookups.ResolveUser("runAsUser", "Run-as user", rule.RunAsUser, verdict));

            // A null entry in the list makes ResolveUser return null, and Settle removes it.
            foreach (var user in rule.IgnoreUsers ?? new List<RuleReference>())
                verdict.Resolutions.Add(lookups.ResolveUser("ignoreUser", "Ignored user", user, verdict));

            //  Auto-merge settings are cleared when a rule is created, so a new rule
            //  would silently lose them. Recorded, so the difference is something to
            //  redo rather than something to discover.
            if (verdict.Action == "create" && (rule.AutoMergeConfigured == true || rule.BackgroundAutoMergeConfigured == true))
                Warn(verdict, "Auto-merge not carried", "Auto-merge was set up on this rule. Those settings are cleared when a rule is created, so set them up again here after importing.");

            return Settle(verdict);
        }

        /// <summary>
        /// Blank text and the NoView placeholder both count as nothing chosen.
        /// </summary>
        private static bool Chosen(string view) =>
            !string.IsNullOrWhiteSpace(view) && !string.Equals(view.Trim(), NoView, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Resolve a filter view the rule chose, or say why the rule cannot be
        /// imported here without silently dropping a filter the bundle names.
        /// </summary>
        private void FilterView(ImportVerdict verdict, Lookups lookups, string kind, string label,
            int? filter, string view, string entity, string phrase)
        {
            // Nothing happens unless the filter is set to the saved-view value and a view is
            // named. Other filter values pass without comment.
            if (filter != SavedViewFilter || !Chosen(view)) return;

            // A system view resolves without needing confirmation. A personal view and a missing
            // one each block, with different wording.
            int found = lookups.ViewNamed(entity, view);
            if (found == ViewIsSystem)
            {
                verdict.Resolutions.Add(new ImportResolution
                {
                    Kind = kind, Label = label, FromName = view,
                    Status = "byName", ToName = view, Confirm = false,
                    Detail = "Matched by name on '" + entity + "'."
                });
                return;
            }

            if (found == ViewIsPersonalOnly)
                Block(verdict, "Filter view is personal",
                    "'" + view + "' exists on '" + entity + "' here only as somebody's personal view, and a rule can only use a system view. Importing it anyway would widen the rule: it would check every record on '" + entity + "' instead. Save the view as a system view first.");
            else
                Block(verdict, "Filter view missing",
                    "The rule " + phrase + " the view '" + view + "', which is not a system view on '" + entity + "' here. Importing it anyway would widen the rule: it would check every record on '" + entity + "' instead. Create the view here first, or change the rule's filter.");
        }

        /// <summary>
        /// As with duplicate rules, the action is settled first, then a missing table returns
        /// early. After that the columns, the activity table, the result column, referenced records
        /// and webhook URLs are all checked on one verdict.
        /// </summary>
        private ImportVerdict CheckDataQualityRule(ExportedDataQualityRule rule, Lookups lookups)
        {
            var verdict = New(rule.Id, rule.Name, rule.EntitySchemaName);

            // A name match counts only if it is on the same table and field. Otherwise the rule is
            // judged a create.
            var existing = lookups.ExistingDataQualityRule(rule.Id, rule.Name, rule.EntitySchemaName, rule.FieldSchemaName);
            SetAction(verdict, existing, "cow_name");

            var attributes = lookups.Attributes(rule.EntitySchemaName);
            if (attributes == null)
            {
                Block(verdict, "Table missing", "The table '" + rule.EntitySchemaName + "' does not exist here, so this rule cannot be imported.");
                return Settle(verdict);
            }

            // The bundle's key columns are not passed here, so data quality rules get no credit
            // for generated key columns.
            Missing(verdict, attributes, rule.FieldSchemaName, rule.EntitySchemaName);
            if (!string.IsNullOrWhiteSpace(rule.OnlyForFieldSchemaName))
                Missing(verdict, attributes, rule.OnlyForFieldSchemaName, rule.EntitySchemaName);

            // The activity table's metadata is read and cached the same way as any other table,
            // and only its presence is tested.
            if (!string.IsNullOrWhiteSpace(rule.ActivityTypeSchemaName) && lookups.Attributes(rule.ActivityTypeSchemaName) == null)
                Block(verdict, "Activity table missing", "The rule looks at '" + rule.ActivityTypeSchemaName + "' activities, and that table does not exist here, so this rule cannot be imported.");

            if (!string.IsNullOrWhiteSpace(rule.ResultFieldSchemaName))
            {
                // A collision means a column of that name already exists on the table.
                bool collides = attributes.Contains(rule.ResultFieldSchemaName);
                //  An update of the very rule that owns this column is not a collision
                //  with itself - the rule stays the owner, which is the point.
                bool ownedAlready = existing != null && existing.Rule != null
                    && string.Equals(existing.Rule.GetAttributeValue<string>("cow_ruleresultfieldschemaname"),
                        rule.ResultFieldSchemaName, StringComparison.OrdinalIgnoreCase);

                //  Only a create can add the column. An update never does.
                if (verdict.Action == "create" && !collides)
                {
                    verdict.CreatesColumn = true;
                    verdict.ColumnName = rule.ResultFieldSchemaName;
                    verdict.ColumnTable = rule.EntitySchemaName;
                    verdict.AlsoAddsScoreColumn = !attributes.Contains(ScoreFieldHelper.GetScoreFieldName());
                }

                // A collision blocks unless the matched existing rule already records this exact
                // result column, ignoring case. A create that collides always blocks, because it
                // has no existing rule.
                if (collides && !ownedAlready)
                    Block(verdict, "Result column name taken", "Importing this rule creates the column '" + rule.ResultFieldSchemaName
                        + "' on '" + rule.EntitySchemaName + "', and a column of that name is already there. Rename the rule's result column in the environment it came from, then export it again.");
            }

            // Business units and teams go through Resolve without the disabled check that users
            // get.
            if (rule.BusinessUnit != null)
                verdict.Resolutions.Add(lookups.Resolve("businessUnit", "Business unit", rule.BusinessUnit, BusinessUnit.EntityLogicalName, BusinessUnit.Fields.Name, verdict));
            if (rule.Team != null)
                verdict.Resolutions.Add(lookups.Resolve("team", "Team", rule.Team, Team.EntityLogicalName, Team.Fields.Name, verdict));
            foreach (var user in rule.IgnoreUsers ?? new List<RuleReference>())
                verdict.Resolutions.Add(lookups.ResolveUser("ignoreUser", "Ignored user", user, verdict));

            //  A Power Automate address belongs to the source environment and means
            //  nothing here. Asked rather than guessed.
            FlowUrl(verdict, "webhookUrl", "Power Automate URL", rule.WebhookUrl);
            FlowUrl(verdict, "webhookUrlOnOpen", "Power Automate URL (on open)", rule.WebhookUrlOnOpen);
            FlowUrl(verdict, "aiSuggestionWebhookUrl", "AI suggestion URL", rule.AISuggestionWebhookUrl);

            // A non-blank value or non-blank parameters bring a warning but never a block.
            if (!string.IsNullOrWhiteSpace(rule.OnlyForFieldValue) || !string.IsNullOrWhiteSpace(rule.Parameters))
                Warn(verdict, "Value may not carry over", "This rule tests a particular value. Custom choices are numbered per environment, so open the rule after importing and confirm it is testing what you meant.");

            return Settle(verdict);
        }

        private static void FlowUrl(ImportVerdict verdict, string kind, string label, string url)
        {
            // A blank URL adds nothing.
            if (string.IsNullOrWhiteSpace(url)) return;

            verdict.Resolutions.Add(new ImportResolution
            {
                Kind = kind, Label = label, FromId = url, FromName = Shorten(url),
                Status = "manual", Confirm = true,
                Detail = "This URL belongs to the environment the rule came from and cannot work here. Paste this environment's Power Automate URL, or import the rule and set it afterwards."
            });
            Warn(verdict, "Needs a new Power Automate URL", "The rule calls Power Automate. Until it has this environment's URL it does nothing. Paste one now, or set it on the rule after importing.");
        }

        /// <summary>
        /// URLs of up to 64 characters stay whole. A 100-character URL becomes its first 28
        /// characters, an ellipsis and its last 32, which is 61 characters.
        /// </summary>
        private static string Shorten(string url) =>
            string.IsNullOrEmpty(url) || url.Length <= 64 ? url : url.Substring(0, 28) + "…" + url.Substring(url.Length - 32);

        /// <summary>
        /// One row per distinct reference that needs confirming, so resolving the
        /// same user once covers it everywhere it is used.
        /// </summary>
        private static List<ImportMapping> Collapse(RuleImportCheckResponse response)
        {
            // Rows are keyed by kind plus the source id, or the name when there is no id, ignoring
            // case. The same user as run-as user and as ignored user therefore gives two rows, one
            // per kind.
            var map = new Dictionary<string, ImportMapping>(StringComparer.OrdinalIgnoreCase);
            foreach (var verdict in response.DuplicateRules.Concat(response.DataQualityRules))
                foreach (var resolution in verdict.Resolutions ?? new List<ImportResolution>())
                {
                    // Resolutions matched by id, and those with nothing to confirm, never become
                    // rows.
                    if (!resolution.Confirm) continue;

                    string key = resolution.Kind + "|" + (resolution.FromId ?? resolution.FromName ?? "");
                    // The first resolution seen for a key decides the row's status, suggestion and
                    // detail. Later ones only add their rule's name.
                    if (!map.TryGetValue(key, out var mapping))
                    {
                        mapping = new ImportMapping
                        {
                            Kind = resolution.Kind, Label = resolution.Label,
                            FromId = resolution.FromId, FromName = resolution.FromName,
                            Status = resolution.Status, SuggestedId = resolution.ToId, SuggestedName = resolution.ToName,
                            Options = resolution.Options, Detail = resolution.Detail,
                            UsedBy = new List<string>()
                        };
                        map[key] = mapping;
                    }
                    // UsedBy holds rule names, so two rules with the same name show up once.
                    if (!mapping.UsedBy.Contains(verdict.Name)) mapping.UsedBy.Add(verdict.Name);
                }
            // Rows are sorted by label and then by source name, for a stable order.
            return map.Values.OrderBy(m => m.Label).ThenBy(m => m.FromName).ToList();
        }

        /// <summary>
        /// What creating <paramref name="creates"/> rules here would do to the
        /// licence - so a refusal is known before anything is written: no usable
        /// licence, a licence in its grace period, or a trial's rule limit.
        /// </summary>
        private static ImportLicenceVerdict Licence(IOrganizationService service, int creates)
        {
            // The tests run in order: unusable, then in grace, then a valid trial without skipped
            // limits. Any other result returns the default verdict. An exception only fills
            // Detail, so WillRefuse keeps its default.
            var verdict = new ImportLicenceVerdict();
            try
            {
                var result = LicenseValidation.CheckLicenseResultOnly(service);
                if (!result.IsUsable)
                {
                    verdict.WillRefuse = true;
                    verdict.DuplicateRulesAllowed = 0;
                    verdict.Detail = "No rule can be created here: " + LicenseValidation.Explain(result) + " Apply one under Administration > License first.";
                    return verdict;
                }

                if (result.IsInGrace)
                {
                    verdict.WillRefuse = true;
                    verdict.DuplicateRulesAllowed = 0;
                    // Missing dates are printed as the default DateTime, not left out.
                    verdict.Detail = "The licence expired on " + result.ExpirationDate.GetValueOrDefault().ToString("yyyy-MM-dd")
                        + ". What is already here keeps running until " + result.GraceEndsOn.GetValueOrDefault().ToString("yyyy-MM-dd")
                        + ", but nothing new can be created until a licence is applied.";
                    return verdict;
                }

                if (result.IsValid && result.IsTrial && !result.SkipTrialLimitsValidation)
                {
                    // Every page of active rules is read just to count them.
                    int activeNow = ActiveDuplicateRules(service);
                    // For example, a limit of 3 with 1 active rule leaves 2. A bundle creating 3
                    // is then refused, while one creating 2 is not, because the test is strictly
                    // greater than.
                    int remaining = LicenseValidation.MaxRulesInTrialMode - activeNow;
                    // When more rules are active than the limit allows, remaining goes negative,
                    // and the allowance reported is 0.
                    verdict.DuplicateRulesAllowed = Math.Max(remaining, 0);

                    if (creates > remaining)
                    {
                        verdict.WillRefuse = true;
                        verdict.Detail = "This is a trial, which allows " + LicenseValidation.MaxRulesInTrialMode + " duplicate detection rule in total. There "
                            + (activeNow == 1 ? "is 1" : "are " + activeNow) + " here already, so "
                            + (remaining <= 0 ? "no more can be created" : "only " + remaining + " more can be created")
                            + " - this bundle would create " + creates + ".";
                    }
                }
            }
            catch (Exception e)
            {
                verdict.Detail = "The licence could not be checked (" + e.Message + "). The import may still be refused.";
            }
            return verdict;
        }

        /// <summary>The active duplicate rules, which count against a trial.</summary>
        private static int ActiveDuplicateRules(IOrganizationService service)
        {
            // ColumnSet(false) reads only ids, since only the number of rows is used.
            var query = new QueryExpression(cow_duplicatedetectionrule.EntityLogicalName) { NoLock = true, ColumnSet = new ColumnSet(false) };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            return Common.GetAllWithPaging(query, service).Count;
        }

        /// <summary>
        /// A blank name shows as "(unnamed)". Every verdict starts as a create with empty lists, so
        /// Block, Warn and Settle can add to them and read them without null checks.
        /// </summary>
        private static ImportVerdict New(string id, string name, string entity) => new ImportVerdict
        {
            Id = id, Name = string.IsNullOrWhiteSpace(name) ? "(unnamed)" : name, Entity = entity,
            Action = "create", Issues = new List<ImportIssue>(), Resolutions = new List<ImportResolution>()
        };

        /// <summary>
        /// This only upgrades a verdict to update. With no match it leaves the default create.
        /// MatchedOn records whether the id or the unique name found it.
        /// </summary>
        private static void SetAction(ImportVerdict verdict, Match existing, string nameAttribute)
        {
            if (existing == null || existing.Rule == null) return;
            verdict.Action = "update";
            verdict.MatchedId = existing.Rule.Id.ToString();
            verdict.MatchedName = existing.Rule.GetAttributeValue<string>(nameAttribute);
            verdict.MatchedOn = existing.ByName ? "byName" : "byId";
        }

        /// <summary>
        /// The outcomes are tested in order: present on the table, redirected to this environment's
        /// key column, brought by a bundle key, then blocked. The two key-column resolutions have
        /// Confirm false, so a credited column adds no attention. Keys are built as "table|field",
        /// the same form CheckMatchKey writes.
        /// </summary>
        private static void Missing(ImportVerdict verdict, HashSet<string> attributes, string field, string entity,
            HashSet<string> createdByBundle = null, Dictionary<string, string> columnsHere = null)
        {
            if (string.IsNullOrWhiteSpace(field) || attributes.Contains(field)) return;

            //  Computed into a column this environment ALREADY has under its own name.
            //  The rule is credited to that column, so it matches on the same thing
            //  the bundle's ids point at - which is the whole point of the link.
            if (columnsHere != null && columnsHere.TryGetValue(entity + "|" + field, out var existing))
            {
                verdict.Resolutions.Add(new ImportResolution
                {
                    Kind = "keyColumn", Label = "Key column", FromName = field,
                    Status = "byName", ToName = existing, Confirm = false,
                    Detail = "'" + field + "' is here as '" + existing + "' - a match key of the same kind on the same column - so the rule matches on that column."
                });
                return;
            }

            //  Computed into a column a match key in the bundle brings. The rule is
            //  credited to the key rather than flagged for a missing column.
            if (createdByBundle != null && createdByBundle.Contains(entity + "|" + field))
            {
                verdict.Resolutions.Add(new ImportResolution
                {
                    Kind = "keyColumn", Label = "Key column", FromName = field,
                    Status = "byName", ToName = field, Confirm = false,
                    Detail = "'" + field + "' is created by a match key in this bundle before the rule is imported."
                });
                return;
            }

            // A missing column whose name has the generated key form gets a message pointing to
            // match keys. Any other missing column gets the plain missing-field block.
            if (IsPhonetic(field))
                Block(verdict, "Sounds-alike column missing", "The rule matches on '" + field + "', a generated key column that only exists where a match key has been set up. Set the same one up on '" + entity + "' here first, under Administration > Match Keys - recreating the column by hand will not fill it.");
            else
                Block(verdict, "Field missing", "The rule uses '" + field + "', which does not exist on '" + entity + "' here.");
        }

        /// <summary>Whether a missing column is a generated match-key column</summary>
        private static bool IsPhonetic(string field) =>
            MatchKeyEncoder.IsGeneratedColumnName(field);

        /// <summary>
        /// Block adds every issue, repeats included. Only Warn removes repeated titles.
        /// </summary>
        private static void Block(ImportVerdict verdict, string problem, string detail) =>
            verdict.Issues.Add(new ImportIssue { Problem = problem, Detail = detail, Blocking = true });

        private static void Warn(ImportVerdict verdict, string problem, string detail)
        {
            // Any existing issue with the same title, blocking or not, stops a second warning.
            if (verdict.Issues.Any(i => i.Problem == problem)) return;
            verdict.Issues.Add(new ImportIssue { Problem = problem, Detail = detail });
        }

        private static ImportVerdict Settle(ImportVerdict verdict)
        {
            // Null resolutions, which Resolve returns for a null reference, are removed before the
            // verdict is picked. For example, one warning and no blocks gives NeedsAttention, as
            // does a single resolution that needs confirming.
            verdict.Resolutions = verdict.Resolutions.Where(r => r != null).ToList();
            if (verdict.Issues.Any(i => i.Blocking)) verdict.Verdict = CannotImport;
            else if (verdict.Issues.Count > 0 || verdict.Resolutions.Any(r => r.Confirm)) verdict.Verdict = NeedsAttention;
            else verdict.Verdict = WillImport;
            return verdict;
        }

        /// <summary>The organisation's own id, echoed back so the caller can tell a bundle from elsewhere</summary>
        private static string OrganisationId(IOrganizationService service)
        {
            try
            {
                // Only the first organization row is read, and its id is returned in the 32-digit
                // form without hyphens. Any failure gives null.
                var query = new QueryExpression("organization") { NoLock = true, TopCount = 1, ColumnSet = new ColumnSet("organizationid") };
                var org = service.RetrieveMultiple(query).Entities.FirstOrDefault();
                return org == null ? null : org.Id.ToString("N");
            }
            catch (Exception) { return null; }
        }

        private static HashSet<string> RetrieveAttributes(IOrganizationService service, string entity)
        {
            try
            {
                // The table name is lowercased before the request. All of the table's attribute
                // logical names go into a set that ignores case. Any failure, a table that does
                // not exist among them, returns null.
                var request = new Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest
                {
                    LogicalName = entity.ToLowerInvariant(),
                    EntityFilters = EntityFilters.Attributes
                };
                var response = (Microsoft.Xrm.Sdk.Messages.RetrieveEntityResponse)service.Execute(request);
                return new HashSet<string>(response.EntityMetadata.Attributes.Select(a => a.LogicalName), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception) { return null; }
        }

        /// <summary>One environment's answers, fetched once per import rather than once per rule</summary>
        private class Lookups
        {
            /// <summary>
            /// The owner is kept so attribute reads go through its AttributeLookup delegate.
            /// </summary>
            private readonly IOrganizationService _service;
            private readonly RuleImportCheckOperation _owner;

            /// <summary>
            /// Null results are cached as well, so a missing table is asked about only once per
            /// check.
            /// </summary>
            private readonly Dictionary<string, HashSet<string>> _attributes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keys are "table|view name", matching the form ViewNamed looks up.
            /// </summary>
            private readonly Dictionary<string, int> _viewsByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keyed first by the referenced table's logical name. Resolve looks up this cache with
            /// the same entity name it is given.
            /// </summary>
            private readonly Dictionary<string, Dictionary<Guid, string>> _byId = new Dictionary<string, Dictionary<Guid, string>>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<string, Dictionary<string, List<RuleReference>>> _byName = new Dictionary<string, Dictionary<string, List<RuleReference>>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Filled only from rows that carry the disabled column, that is, users.
            /// </summary>
            private readonly Dictionary<Guid, bool> _userDisabled = new Dictionary<Guid, bool>();

            /// <summary>
            /// Filled by ReadExistingRules, and read by Existing to pick update or create.
            /// </summary>
            private readonly Dictionary<Guid, Entity> _dupeRulesById = new Dictionary<Guid, Entity>();
            private readonly Dictionary<string, List<Entity>> _dupeRulesByName = new Dictionary<string, List<Entity>>(StringComparer.OrdinalIgnoreCase);
            private readonly Dictionary<Guid, Entity> _dqRulesById = new Dictionary<Guid, Entity>();
            private readonly Dictionary<string, List<Entity>> _dqRulesByName = new Dictionary<string, List<Entity>>(StringComparer.OrdinalIgnoreCase);

            public Lookups(IOrganizationService service, RuleImportCheckOperation owner) { _service = service; _owner = owner; }

            /// <summary>
            /// The steps run in order inside one try. An exception in any step skips the steps
            /// after it, and whatever was not read simply finds no entry later.
            /// </summary>
            public void Prefetch(List<ExportedDuplicateRule> dupes, List<ExportedDataQualityRule> dqs, List<string> notes)
            {
                try
                {
                    ReadExistingRules(dupes.Count > 0, dqs.Count > 0);
                    ReadViews(dupes);
                    ReadPeople(dupes, dqs);
                }
                catch (Exception e)
                {
                    //  A failed prefetch is said rather than swallowed.
                    notes.Add("Some lookups could not be batched (" + e.Message + "); anything they could not answer is reported as needing attention rather than assumed.");
                }
            }

            /// <summary>Every rule already in THIS environment, by id and by name</summary>
            private void ReadExistingRules(bool wantDupes, bool wantDqs)
            {
                // Each table is read only when the bundle has rules of that kind. No state filter
                // is applied, so inactive rules here are matched as well.
                if (wantDupes)
                {
                    var query = new QueryExpression(cow_duplicatedetectionrule.EntityLogicalName)
                    {
                        NoLock = true,
                        ColumnSet = new ColumnSet("cow_name", "statecode")
                    };
                    foreach (var rule in Common.GetAllWithPaging(query, _service))
                        Index(rule, "cow_name", _dupeRulesById, _dupeRulesByName);
                }
                if (wantDqs)
                {
                    var query = new QueryExpression(cow_DataQualityRule.EntityLogicalName)
                    {
                        NoLock = true,
                        ColumnSet = new ColumnSet("cow_name", "cow_entityschemaname",
                            "cow_fieldschemaname", "cow_ruleresultfieldschemaname", "statecode")
                    };
                    foreach (var rule in Common.GetAllWithPaging(query, _service))
                        Index(rule, "cow_name", _dqRulesById, _dqRulesByName);
                }
            }

            /// <summary>
            /// Every rule is indexed by id. Rules with a blank name are indexed by id only, and
            /// several rules sharing a name share one list.
            /// </summary>
            private static void Index(Entity r, string nameAttribute, Dictionary<Guid, Entity> byId, Dictionary<string, List<Entity>> byName)
            {
                byId[r.Id] = r;
                string name = r.GetAttributeValue<string>(nameAttribute);
                if (string.IsNullOrWhiteSpace(name)) return;
                if (!byName.TryGetValue(name, out var list)) byName[name] = list = new List<Entity>();
                list.Add(r);
            }

            public Match ExistingDuplicateRule(string id, string name) => Existing(id, name, _dupeRulesById, _dupeRulesByName);

            /// <summary>
            /// An id match is returned unchanged. Only a name match has to agree on table and field
            /// as well.
            /// </summary>
            public Match ExistingDataQualityRule(string id, string name, string entity, string field)
            {
                var named = Existing(id, name, _dqRulesById, _dqRulesByName);
                if (named == null || !named.ByName) return named;

                //  A rule sharing a name on a DIFFERENT entity or field is not the same
                // rule; treating it as an update would overwrite an unrelated rule that
                // happened to reuse the name.
                if (string.Equals(named.Rule.GetAttributeValue<string>("cow_entityschemaname"), entity, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(named.Rule.GetAttributeValue<string>("cow_fieldschemaname"), field, StringComparison.OrdinalIgnoreCase))
                    return named;
                return null;
            }

            /// <summary>By id first - the bundle came from a copy of this environment - then by name</summary>
            private static Match Existing(string id, string name, Dictionary<Guid, Entity> byId, Dictionary<string, List<Entity>> byName)
            {
                // An id that does not parse skips straight to the name lookup. A name shared by
                // two or more rules here matches nothing, so the rule is judged a create.
                if (Guid.TryParse(id, out var guid) && byId.TryGetValue(guid, out var by))
                    return new Match { Rule = by, ByName = false };
                if (!string.IsNullOrWhiteSpace(name) && byName.TryGetValue(name, out var matches) && matches.Count == 1)
                    return new Match { Rule = matches[0], ByName = true };
                return null;
            }

            /// <summary>
            /// 0 missing, 1 system, 2 exists but is somebody's personal view only.
            /// System views and personal ones share no table, so both are asked.
            /// </summary>
            private void ReadViews(List<ExportedDuplicateRule> dupes)
            {
                // Every view the duplicate rules name is gathered per table, so each table's views
                // are fetched together.
                var wanted = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var rule in dupes)
                {
                    //  Chosen, not recorded: a filter left switched on with no view
                    //  behind it is not something that can be carried, and demanding
                    //  the view below would be demanding something that was never said.
                    Want(wanted, rule.TargetEntity, Chosen(rule.ResultView) ? rule.ResultView : null);
                    Want(wanted, rule.SourceEntity, rule.EntityFilter == SavedViewFilter && Chosen(rule.FilteringView) ? rule.FilteringView : null);
                    Want(wanted, rule.TargetEntity, rule.TargetFilter == SavedViewFilter && Chosen(rule.TargetFilteringView) ? rule.TargetFilteringView : null);
                    Want(wanted, rule.TargetEntity, Chosen(rule.ManualMergeFilterView) ? rule.ManualMergeFilterView : null);
                }

                foreach (var entry in wanted)
                {
                    // Each wanted name starts as missing, so a name that neither query returns
                    // stays missing.
                    foreach (var name in entry.Value) _viewsByName[entry.Key + "|" + name] = ViewIsMissing;

                    //  Chunked: a bundle of many rules asks for many views, and one
                    // query's filter has no reason to grow without bound.
                    foreach (var chunk in Chunks(entry.Value))
                    {
                        // Personal views are queried first so that the system query, which runs
                        // after, overwrites a name that exists both ways.
                        var personal = new QueryExpression(UserQuery.EntityLogicalName) { NoLock = true, ColumnSet = new ColumnSet("name") };
                        personal.Criteria.AddCondition("returnedtypecode", ConditionOperator.Equal, entry.Key);
                        personal.Criteria.AddCondition("name", ConditionOperator.In, chunk.Cast<object>().ToArray());
                        foreach (var v in Common.GetAllWithPaging(personal, _service))
                            _viewsByName[entry.Key + "|" + v.GetAttributeValue<string>("name")] = ViewIsPersonalOnly;

                        var system = new QueryExpression(SavedQuery.EntityLogicalName) { NoLock = true, ColumnSet = new ColumnSet("name") };
                        system.Criteria.AddCondition("returnedtypecode", ConditionOperator.Equal, entry.Key);
                        system.Criteria.AddCondition("name", ConditionOperator.In, chunk.Cast<object>().ToArray());
                        foreach (var v in Common.GetAllWithPaging(system, _service))
                            _viewsByName[entry.Key + "|" + v.GetAttributeValue<string>("name")] = ViewIsSystem;
                    }
                }
            }

            /// <summary>
            /// Blank tables or names are ignored, and names on a table are kept once, ignoring
            /// case.
            /// </summary>
            private static void Want(Dictionary<string, HashSet<string>> wanted, string entity, string view)
            {
                if (string.IsNullOrWhiteSpace(entity) || string.IsNullOrWhiteSpace(view)) return;
                if (!wanted.TryGetValue(entity, out var names)) wanted[entity] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                names.Add(view);
            }

            /// <summary>Every referenced record of each kind, read by id and by name in chunks</summary>
            private void ReadPeople(List<ExportedDuplicateRule> dupes, List<ExportedDataQualityRule> dqs)
            {
                // The kind strings used here are the referenced tables' logical names. They also
                // name the id column queried below and act as the cache keys Resolve reads.
                var queried = new Dictionary<string, List<RuleReference>>(StringComparer.OrdinalIgnoreCase);
                Action<string, RuleReference> note = (kind, reference) =>
                {
                    if (reference == null) return;
                    if (!queried.TryGetValue(kind, out var list)) queried[kind] = list = new List<RuleReference>();
                    list.Add(reference);
                };

                foreach (var rule in dupes)
                {
                    // A null RunAsSystem is prefetched like false, matching the check in
                    // CheckDuplicateRule.
                    if (rule.RunAsSystem != true) note("systemuser", rule.RunAsUser);
                    foreach (var user in rule.IgnoreUsers ?? new List<RuleReference>()) note("systemuser", user);
                }
                foreach (var rule in dqs)
                {
                    note("businessunit", rule.BusinessUnit);
                    note("team", rule.Team);
                    foreach (var user in rule.IgnoreUsers ?? new List<RuleReference>()) note("systemuser", user);
                }

                foreach (var entry in queried)
                {
                    // Users are named by full name. Every other kind, teams included, is read by
                    // BusinessUnit.Fields.Name.
                    string nameAttribute = entry.Key == "systemuser" ? SystemUser.Fields.FullName : BusinessUnit.Fields.Name;
                    var byId = new Dictionary<Guid, string>();
                    var byName = new Dictionary<string, List<RuleReference>>(StringComparer.OrdinalIgnoreCase);

                    var ids = new List<Guid>();
                    var names = new List<string>();
                    foreach (var reference in entry.Value)
                    {
                        // An id that does not parse is not queried by id. Its name, if any, is
                        // still queried.
                        if (Guid.TryParse(reference.Id, out var guid)) ids.Add(guid);
                        if (!string.IsNullOrWhiteSpace(reference.Name)) names.Add(reference.Name);
                    }

                    // Only users fetch the disabled column, which Take uses to fill the disabled
                    // flags.
                    var columns = entry.Key == "systemuser"
                        ? new ColumnSet(nameAttribute, SystemUser.Fields.IsDisabled)
                        : new ColumnSet(nameAttribute);

                    // The id and name queries fill the same two dictionaries, so a record found
                    // both ways is merged by Take.
                    foreach (var chunk in Chunks(ids.Distinct()))
                    {
                        var query = new QueryExpression(entry.Key) { NoLock = true, ColumnSet = columns };
                        query.Criteria.AddCondition(entry.Key + "id", ConditionOperator.In, chunk.Cast<object>().ToArray());
                        foreach (var user in Common.GetAllWithPaging(query, _service)) Take(user, nameAttribute, byId, byName);
                    }
                    foreach (var chunk in Chunks(names.Distinct()))
                    {
                        var query = new QueryExpression(entry.Key) { NoLock = true, ColumnSet = columns };
                        query.Criteria.AddCondition(nameAttribute, ConditionOperator.In, chunk.Cast<object>().ToArray());
                        foreach (var user in Common.GetAllWithPaging(query, _service)) Take(user, nameAttribute, byId, byName);
                    }

                    // The dictionaries are stored even when empty, so Resolve finds the kind and
                    // reports "none" instead of skipping it.
                    _byId[entry.Key] = byId;
                    _byName[entry.Key] = byName;
                }
            }

            /// <summary>
            /// A record found by both id and name is listed once under its name, because the id
            /// test below skips repeats.
            /// </summary>
            private void Take(Entity e, string nameAttribute, Dictionary<Guid, string> byId, Dictionary<string, List<RuleReference>> byName)
            {
                var name = e.GetAttributeValue<string>(nameAttribute);
                byId[e.Id] = name;
                if (e.Contains(SystemUser.Fields.IsDisabled))
                    _userDisabled[e.Id] = e.GetAttributeValue<bool?>(SystemUser.Fields.IsDisabled) ?? false;
                if (string.IsNullOrWhiteSpace(name)) return;
                if (!byName.TryGetValue(name, out var list)) byName[name] = list = new List<RuleReference>();
                if (!list.Any(r => string.Equals(r.Id, e.Id.ToString(), StringComparison.OrdinalIgnoreCase)))
                    list.Add(new RuleReference { Id = e.Id.ToString(), Name = name });
            }

            /// <summary>
            /// A blank table gives null, which callers report as a missing table. Any other answer,
            /// null included, is cached for the rest of the check.
            /// </summary>
            public HashSet<string> Attributes(string entity)
            {
                if (string.IsNullOrWhiteSpace(entity)) return null;
                if (_attributes.TryGetValue(entity, out var cached)) return cached;
                var set = _owner.AttributeLookup(_service, entity);
                _attributes[entity] = set;
                return set;
            }

            public int ViewNamed(string entity, string view)
            {
                // A prefetched answer is used whenever there is one, even when it is "missing".
                if (_viewsByName.TryGetValue(entity + "|" + view, out var found)) return found;

                //  Not prefetched: checked directly, system views first.
                if (Named(SavedQuery.EntityLogicalName, entity, view)) return ViewIsSystem;
                if (Named(UserQuery.EntityLogicalName, entity, view)) return ViewIsPersonalOnly;
                return ViewIsMissing;
            }

            private bool Named(string viewEntity, string entity, string view)
            {
                try
                {
                    var query = new QueryExpression(viewEntity)
                    {
                        NoLock = true,
                        TopCount = 1,
                        ColumnSet = new ColumnSet(false)
                    };
                    query.Criteria.AddCondition("returnedtypecode", ConditionOperator.Equal, entity);
                    query.Criteria.AddCondition("name", ConditionOperator.Equal, view);
                    return _service.RetrieveMultiple(query).Entities.Count > 0;
                }
                catch (Exception) { return false; }
            }

            /// <summary>
            /// The disabled warning is added only when the reference resolved to a known record
            /// whose disabled flag is true. The same warning title is used for ignored users too,
            /// and Warn keeps only one.
            /// </summary>
            public ImportResolution ResolveUser(string kind, string label, RuleReference reference, ImportVerdict verdict)
            {
                var resolution = Resolve(kind, label, reference, SystemUser.EntityLogicalName, SystemUser.Fields.FullName, verdict);
                if (resolution != null && resolution.Status != "none"
                    && Guid.TryParse(resolution.ToId, out var userId) && _userDisabled.TryGetValue(userId, out var disabled) && disabled)
                {
                    resolution.Detail += " That user is disabled here, so the rule would not run.";
                    Warn(verdict, "Run-as user disabled", "The user this rule runs as is disabled in this environment. Choose another before importing, or the rule does nothing.");
                }
                return resolution;
            }

            public ImportResolution Resolve(string kind, string label, RuleReference reference,
                string entity, string nameAttribute, ImportVerdict verdict)
            {
                // A null reference gives null, and Settle removes it.
                if (reference == null) return null;

                var resolution = new ImportResolution { Kind = kind, Label = label, FromId = reference.Id, FromName = reference.Name };

                // An id found here resolves without confirmation. This needs both the kind's cache
                // and an id that parses.
                if (_byId.TryGetValue(entity, out var byId) && Guid.TryParse(reference.Id, out var guid) && byId.ContainsKey(guid))
                {
                    resolution.Status = "byId";
                    resolution.ToId = guid.ToString();
                    resolution.ToName = byId[guid];
                    resolution.Confirm = false;
                    resolution.Detail = "The same record exists here, so nothing changes.";
                    return resolution;
                }

                // A name match is used only when the id did not resolve. One record needs
                // confirming, and several need a choice among the options.
                if (!string.IsNullOrWhiteSpace(reference.Name) && _byName.TryGetValue(entity, out var byName)
                    && byName.TryGetValue(reference.Name, out var matches) && matches.Count > 0)
                {
                    if (matches.Count == 1)
                    {
                        resolution.Status = "byName";
                        resolution.ToId = matches[0].Id;
                        resolution.ToName = matches[0].Name;
                        resolution.Confirm = true;
                        resolution.Detail = "That record is not here, but one of the same name is. Confirm this is the right one.";
                    }
                    else
                    {
                        //  More than one is not recoverable by guessing: the rule would
                        // run as, or watch, whichever one wins, and nobody meant to
                        // choose either of them.
                        resolution.Status = "several";
                        resolution.Options = matches;
                        resolution.Confirm = true;
                        resolution.Detail = matches.Count + " records share that name here. Choose which one to use.";
                        Warn(verdict, label + " not unique", "More than one record here has the name this rule points at. Choose which one to use.");
                    }
                    return resolution;
                }

                // Nothing by id or by name: the reference is reported as absent, needs confirming,
                // and the verdict gets a warning.
                resolution.Status = "none";
                resolution.Confirm = true;
                resolution.Detail = "'" + (reference.Name ?? reference.Id) + "' does not exist here. Choose someone else, or the rule imports without it.";
                Warn(verdict, label + " missing", "The " + label.ToLowerInvariant() + " this rule points at does not exist in this environment. Choose another, or the rule is imported without it.");
                return resolution;
            }

            /// <summary>
            /// Items are grouped into lists of up to 500 in order. For example, 1,201 ids give
            /// lists of 500, 500 and 201. A new buffer is started after each yield, so a list
            /// already handed out is not changed.
            /// </summary>
            private static IEnumerable<List<T>> Chunks<T>(IEnumerable<T> items, int size = 500)
            {
                var buffer = new List<T>();
                foreach (var item in items)
                {
                    buffer.Add(item);
                    if (buffer.Count == size) { yield return buffer; buffer = new List<T>(); }
                }
                if (buffer.Count > 0) yield return buffer;
            }
        }

        /// <summary>
        /// Pairs the rule found here with how it was found, where ByName is false for an id match.
        /// </summary>
        private class Match
        {
            public Entity Rule { get; set; }
            public bool ByName { get; set; }
        }
    }
}
