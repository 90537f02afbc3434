using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Imports the export bundle <see cref="RuleExportOperation"/> writes.
    /// 
    /// Imports the match synonyms and match keys in the file, then the rules with their match fields. The people, teams and business units a rule
    /// names are found here by id, or replaced by what the administrator chose. A rule is left switched off if something it names is missing and
    /// nobody chose what to use instead.
    /// </summary>
    public class RuleImportOperation : BaseOperation
    {
        /// <summary>One of the words an outcome is reported in.</summary>
        public const string Created = "created";
        /// <summary>One of the words an outcome is reported in.</summary>
        public const string Updated = "updated";
        /// <summary>One of the words an outcome is reported in.</summary>
        public const string Skipped = "skipped";
        /// <summary>One of the words an outcome is reported in.</summary>
        public const string Failed = "failed";

        /// <summary>
        /// The plugin types whose steps <see cref="Suppress"/> pauses for the duration of an import and <see cref="Restore"/> switches back on afterwards.
        /// </summary>
        private static readonly string[] RegistrationPluginTypes =
        {
            "DuplicateDetection.Plugins.UpdatePluginRegistration",
            "DuplicateDetection.Plugins.DataQualityRulePostCreate",
            "DuplicateDetection.Plugins.DataQualityRulePostUpdate",
            "DuplicateDetection.Plugins.DataQualityRulePostDelete"
        };

        /// <summary>An empty list, for a rule that was not active to begin with.</summary>
        private static readonly List<string> Nothing = new List<string>();

        public void Import(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            RuleImportResponse response;

            try
            {
                // A missing request reads as an empty one. That fails the "at least one" check
                // below and comes back as the Error of the response.
                RuleImportRequest request = JsonConvert.DeserializeObject<RuleImportRequest>(operation.cow_Request ?? "{}") ?? new RuleImportRequest();
                response = Import(pluginContext.OrganizationService, pluginContext.OrganizationServiceAsSystem, request);
            }
            catch (Exception ex)
            {
                // Any failure becomes the operation's response instead of propagating, so the
                // operation record always gets a response written.
                response = new RuleImportResponse { Error = ex.Message, Results = new List<ImportResult>(), Notes = new List<string>() };
            }

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Creates or updates every rule in <paramref name="request"/> that was chosen, resolving the people it names to people here. Rules that name someone
        /// who is not here are imported and switched off, and the result says what was missing.
        /// </summary>
        /// <param name="userService">What imports the rule through, so the audit trail shows who did it.</param>
        /// <param name="systemService">
        /// What switches the product's own operations off for the duration of an import and rebuilds the registration afterwards.
        /// </param>
        public RuleImportResponse Import(IOrganizationService userService, IOrganizationService systemService, RuleImportRequest request)
        {
            RuleImportResponse response = new RuleImportResponse { Results = new List<ImportResult>(), Notes = new List<string>() };

            List<ExportedDuplicateRule> duplicateRules = request?.DuplicateRules ?? new List<ExportedDuplicateRule>();
            List<ExportedDataQualityRule> dataQualityRules = request?.DataQualityRules ?? new List<ExportedDataQualityRule>();
            List<ExportedMatchKey> matchKeys = request?.MatchKeys ?? new List<ExportedMatchKey>();
            List<ExportedMatchSynonym> synonyms = request?.MatchSynonyms ?? new List<ExportedMatchSynonym>();

            // Choices alone do not count; a request that brings only choices is refused.
            if (duplicateRules.Count == 0 && dataQualityRules.Count == 0 && matchKeys.Count == 0 && synonyms.Count == 0)
            {
                throw new InvalidPluginExecutionException("Choose at least one rule to import.");
            }

            List<ImportChoice> choices = request?.Choices ?? new List<ImportChoice>();

            // Starts empty so the finally below has a list to hand to Restore even when nothing
            // was paused.
            List<Guid> lockedDuringImport = new List<Guid>();
            if (synonyms.Count > 0)
            {
                List<Entity> here = RuleImportCheckOperation.SynonymsHere(userService);
                foreach (ExportedMatchSynonym synonym in synonyms)
                {
                    response.Results.Add(ImportMatchSynonym(userService, synonym, here));
                }
            }

            // The column map belongs to the instance. It is emptied here so that a second import
            // on the same instance does not point rules at columns a previous bundle's keys
            // reported.
            keyColumnsHere.Clear();
            // Match keys go in before any rule, because ImportFields reads the columns they
            // remember when it names a rule's match fields.
            foreach (ExportedMatchKey key in matchKeys)
            {
                response.Results.Add(ImportMatchKey(userService, key));
            }

            if (duplicateRules.Count == 0 && dataQualityRules.Count == 0)
            {
                // A file that brought nothing but synonyms and match keys has nothing to pause the registration over.
                return response;
            }

            // Synonyms and match keys are written before the pause. Only the rule writes fall
            // between Suppress and Restore.
            try
            {
                lockedDuringImport = Suppress(systemService, response);

                foreach (ExportedDuplicateRule exported in duplicateRules)
                {
                    response.Results.Add(ImportDuplicateRule(userService, exported, Choice(choices, exported.Id)));
                }

                foreach (ExportedDataQualityRule exported in dataQualityRules)
                {
                    response.Results.Add(ImportDataQualityRule(userService, exported, Choice(choices, exported.Id)));
                }
            }
            finally
            {
                // Always switch back on whatever this switched off, or an import that threw leaves the product doing nothing.
                Restore(systemService, lockedDuringImport, response);
            }

            // Runs after Restore, so the registration steps are back on before the rebuild. It is
            // reached only when the file brought at least one rule.
            if (request != null && request.RebuildRegistration)
            {
                // Writing rules means the registration is not in step with the rules any more,
                // and on an environment imported from scratch this is what makes the rules run at all.
                response.RegistrationRebuilt = Rebuild(systemService, response);
            }

            return response;
        }

        /// <summary>
        /// Finds the choices made for one rule in the request.
        /// 
        /// A rule the request has no choices for gets an empty set, so it is imported as the file says.
        /// </summary>
        private static ImportChoice Choice(List<ImportChoice> choices, string id)
        {
            // Rule ids are compared without case. Null entries are passed over, and where several
            // choices name the same id the first wins.
            return choices.FirstOrDefault(c => c != null && string.Equals(c.RuleId, id, StringComparison.OrdinalIgnoreCase)) ?? new ImportChoice { Use = new List<ImportUse>() };
        }

        /// <summary>
        /// Remembers the column this environment keeps a value in, where a match key already here keeps it in another column than the file's.
        /// Empty, or the same name either side, learns nothing.
        /// </summary>
        private void RememberColumnHere(string entity, string bundleColumn, string columnHere)
        {
            if (string.IsNullOrWhiteSpace(bundleColumn) || string.IsNullOrWhiteSpace(columnHere)) { return; }
            if (string.Equals(bundleColumn, columnHere, StringComparison.OrdinalIgnoreCase)) { return; }

            // The key is the entity and the file's column joined by "|", compared without case.
            // For example, "contact" with "cow_namekey" kept here in "cow_namekey2" is stored as
            // "contact|cow_namekey" -> "cow_namekey2".
            keyColumnsHere[entity + "|" + bundleColumn] = columnHere;
        }

        /// <summary>
        /// The column a rule here compares a field by, where a match key here keeps the file's column under another name.
        /// Otherwise the column as the file names it.
        /// </summary>
        private string ColumnHere(string entity, string column, ImportResult result)
        {
            if (string.IsNullOrWhiteSpace(column) || !keyColumnsHere.TryGetValue(entity + "|" + column, out string columnHere))
            {
                return column;
            }

            string note = "'" + column + "' is here as '" + columnHere + "', so the field matches on that column.";
            // Several fields can map through the same column, so the note is added once per
            // result.
            if (result != null && result.Notes != null && !result.Notes.Contains(note))
            {
                result.Notes.Add(note);
            }

            return columnHere;
        }

        /// <summary>
        /// Makes a synonym already here say what the file says, and otherwise creates it here.
        /// </summary>
        private ImportResult ImportMatchSynonym(IOrganizationService service, ExportedMatchSynonym synonym, List<Entity> here)
        {
            ImportResult result = new ImportResult { Id = synonym.Id, Name = synonym.Name ?? synonym.From, Kind = "matchSynonym", Notes = new List<string>() };

            try
            {
                Entity existing = RuleImportCheckOperation.SameSynonym(synonym, here);
                string to = Helpers.MatchKeys.SynonymOverlay.FoldWord(synonym.To);

                if (existing != null)
                {
                    // The same synonym is already here: it is kept, and made to stand for what the file says.
                    result.NewId = existing.Id.ToString();

                    // Compared with the folded form of To, which is how the rows in the list keep
                    // it. An unchanged meaning writes nothing.
                    if (string.Equals(existing.GetAttributeValue<string>("cow_to") ?? "", to, StringComparison.Ordinal))
                    {
                        result.Outcome = Skipped;
                        result.Notes.Add("Already here, meaning the same.");
                        return result;
                    }

                    Entity update = new Entity("cow_matchsynonym", existing.Id);
                    // A To that folds to nothing is written as null rather than as empty text.
                    update["cow_to"] = to.Length == 0 ? (object)null : to;
                    service.Update(update);
                    result.Outcome = Updated;
                    // existing still holds the value read before the update, so the note can give
                    // both the old and the new meaning.
                    result.Notes.Add("'" + synonym.From + "' stood for '" + existing.GetAttributeValue<string>("cow_to") + "' here; now for '" + to + "'.");
                    return result;
                }

                Entity row = new Entity("cow_matchsynonym");
                row["cow_kind"] = new OptionSetValue(synonym.Kind);
                row["cow_from"] = synonym.From;
                row["cow_to"] = string.IsNullOrWhiteSpace(synonym.To) ? null : synonym.To;
                row["cow_region"] = string.IsNullOrWhiteSpace(synonym.Region) ? null : synonym.Region;

                Guid id = service.Create(row);
                // The folded codes kept too, so the next synonym in the same run checks against what is here, not what it was.
                here.Add(new Entity("cow_matchsynonym", id)
                {
                    ["cow_kind"] = new OptionSetValue(synonym.Kind),
                    ["cow_from"] = Helpers.MatchKeys.SynonymOverlay.FoldWord(synonym.From),
                    ["cow_to"] = to,
                    ["cow_region"] = synonym.Region
                });
                result.NewId = id.ToString();
                result.Outcome = Created;
            }
            catch (Exception ex)
            {
                result.Outcome = Failed;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Imports one match key and queues the fill of the records already here.
        /// 
        /// A key of the same kind already here is used as it is, and the columns it keeps its values in are remembered for the rules.
        /// </summary>
        private ImportResult ImportMatchKey(IOrganizationService service, ExportedMatchKey key)
        {
            ImportResult result = new ImportResult { Id = key.Id, Name = key.Name ?? key.Field + " key", Kind = "matchKey", Notes = new List<string>() };

            try
            {
                // Matched on what it is built from rather than on the name.
                Entity existing = RuleImportCheckOperation.ExistingMatchKey(service, key);

                if (existing != null)
                {
                    // The key here is not changed, and the outcome is Skipped, even though its
                    // columns are taken up for the rules.
                    result.Outcome = Skipped;
                    result.NewId = existing.Id.ToString();

                    // The key here may keep its values in other columns than the file's; the rules below are pointed at those.
                    RememberColumnHere(key.Entity, key.KeyColumn, existing.GetAttributeValue<string>("cow_phoneticfieldschemaname"));
                    RememberColumnHere(key.Entity, key.AlternateColumn, existing.GetAttributeValue<string>("cow_alternatefieldschemaname"));

                    result.Notes.Add("A key of this kind on '" + key.Field + "' is already here ('" + existing.GetAttributeValue<string>("cow_name") + "'); the rules use it.");
                    return result;
                }

                Entity row = new Entity("cow_phoneticmatchfield");
                row["cow_name"] = key.Name ?? (key.EntityDisplayName ?? key.Entity) + " - " + (key.FieldDisplayName ?? key.Field);
                Set(row, "cow_entityschemaname", key.Entity);
                Set(row, "cow_entitydisplayname", key.EntityDisplayName ?? key.Entity);
                Set(row, "cow_fieldschemaname", key.Field);
                Set(row, "cow_fielddisplayname", key.FieldDisplayName ?? key.Field);
                Set(row, "cow_phoneticfieldschemaname", key.KeyColumn);
                Set(row, "cow_phoneticfielddisplayname", key.KeyColumnDisplayName ?? (key.FieldDisplayName ?? key.Field) + " (Key)");
                Option(row, "cow_language", key.Language ?? Helpers.Metaphone.PhoneticEncoder.English);
                Option(row, "cow_keytype", key.KeyType);
                Set(row, "cow_keyregion", key.Region);
                Set(row, "cow_keyoptions", key.Options);
                // Marks the new key as one whose existing records still need filling.
                row["cow_existingdataupdaterequired"] = true;

                Guid id = service.Create(row);
                result.NewId = id.ToString();
                result.Outcome = Created;

                // The records already here are filled by a background operation queued now.
                try
                {
                    Entity operation = new Entity("cow_backgroundoperation");
                    operation["cow_name"] = "Match key fill (import) " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm");
                    operation["cow_type"] = new OptionSetValue(BackgroundJobOperations.TypeFillPhonetic); // Add keys to existing records
                    operation["cow_ddphoneticmatchid"] = new EntityReference("cow_phoneticmatchfield", id);
                    service.Create(operation);

                    result.Notes.Add("Created with its columns. Existing records are being filled in the background; until that finishes, rules on this key find only records saved since.");
                }
                catch (Exception fillEx)
                {
                    result.Notes.Add("Created with its columns, but the fill of existing records could not be queued (" + fillEx.Message + "). Open the match key and run 'Fill existing records'.");
                }
            }
            catch (Exception ex)
            {
                result.Outcome = Failed;
                result.Message = ex.Message;
            }

            return result;
        }

        private ImportResult ImportDuplicateRule(IOrganizationService service, ExportedDuplicateRule rule, ImportChoice choice)
        {
            ImportResult result = new ImportResult { Id = rule.Id, Name = rule.Name, Kind = "duplicate", Notes = new List<string>() };

            if (choice.Skip)
            {
                result.Outcome = Skipped;
                return result;
            }

            List<string> unresolved = new List<string>();

            try
            {
                Entity row = new Entity("cow_duplicatedetectionrule");

                Set(row, "cow_name", rule.Name);
                Set(row, "cow_sourceentity", rule.SourceEntity);
                Set(row, "cow_targetentity", rule.TargetEntity);
                Option(row, "cow_trigger", rule.Trigger);
                Set(row, "cow_resultview", rule.ResultView);
                Option(row, "cow_entityfilter", rule.EntityFilter ?? 181470000);
                Option(row, "cow_targetfilter", rule.TargetFilter ?? 181470000);
                Set(row, "cow_filteringview", rule.FilteringView);
                Set(row, "cow_filteringfetchxml", rule.FilteringFetchXml);
                Set(row, "cow_targetfilteringview", rule.TargetFilteringView);
                Set(row, "cow_targetfilteringfetchxml", rule.TargetFilteringFetchXml);
                Flag(row, "cow_allowsaveduplicate", rule.AllowSaveDuplicate);
                Flag(row, "cow_includeinactive", rule.IncludeInactive);
                Flag(row, "cow_enableforlistview", rule.EnableForListView);
                Flag(row, "cow_storemergedwithonmergedrecord", rule.StoreMergedWithOnMergedRecord);
                Number(row, "cow_highbar", rule.HighBar);
                Number(row, "cow_reviewbar", rule.ReviewBar);
                Set(row, "cow_manualmergefilterview", rule.ManualMergeFilterView);
                Flag(row, "cow_manualmergeskipsyncplugins", rule.ManualMergeSkipSyncPlugins);
                Flag(row, "cow_manualmergeskipasyncplugins", rule.ManualMergeSkipAsyncPlugins);
                Flag(row, "cow_manualmergeskippowerautomate", rule.ManualMergeSkipPowerAutomate);
                Flag(row, "cow_manualmergeextralogging", rule.ManualMergeExtraLogging);
                Flag(row, "cow_registerformscripts", rule.RegisterFormScripts);

                // A rule that runs as system has no run-as user resolved, and its bundled user
                // never counts against it.
                bool runAsSystem = rule.RunAsSystem ?? false;
                Flag(row, "cow_runassystem", runAsSystem);

                if (!runAsSystem)
                {
                    bool undecided;
                    Guid? runAsUser = Resolved(service, "systemuser", choice, "runAsUser", rule.RunAsUser, out undecided);
                    if (runAsUser != null)
                    {
                        row["cow_runasuserid"] = new EntityReference("systemuser", runAsUser.Value);
                    }
                    else if (rule.RunAsUser != null)
                    {
                        result.Notes.Add("The user it runs as, '" + (rule.RunAsUser.Name ?? rule.RunAsUser.Id) + "', is not here, so the rule was imported without one.");
                        // An empty choice leaves the rule without a user but does not switch it
                        // off. Only an undecided user does.
                        if (undecided) { unresolved.Add("the user it runs as"); }
                    }
                }

                // The lookup comes after the row is built. It decides only between update and
                // create, not what is written.
                Entity existing = Existing(service, "cow_duplicatedetectionrule", rule.Id, "cow_name", rule.Name);

                Guid id = Save(service, row, existing, result);
                result.NewId = id.ToString();

                // The rule is saved first because its fields point at its id.
                ImportFields(service, rule, id, result);

                if (Ignores(service, "cow_duplicatedetectionrule", id, "cow_ddrule_ignore_systemusers", rule.IgnoreUsers, choice, result))
                {
                    unresolved.Add("the people it should ignore");
                }

                // Switched off where something it names is not here, and left where it is: a rule the bundle had switched off is still switched off.
                State(service, "cow_duplicatedetectionrule", id, rule.Active && unresolved.Count == 0, result);

                // A rule the bundle had switched off passes Nothing. It gets no outstanding note,
                // and an earlier note on it is cleared.
                Note(service, "cow_duplicatedetectionrule", id, rule.Active ? unresolved : Nothing, result);

                Deactivated(result, rule.Active ? unresolved : Nothing);
            }
            catch (Exception ex)
            {
                result.Outcome = Failed;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// What tells one match field of a rule apart from another: its source column, its target column and its match group.
        /// </summary>
        private static string FieldKey(string sourceField, string targetField, int? matchGroup)
        {
            // A null match group and 0 give the same key: ("name", "fullname", null) ->
            // "name|fullname|0".
            return sourceField + "|" + targetField + "|" + matchGroup.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates or updates the rule's match fields.
        /// 
        /// Fields the rule already has that the file does not are left where they are, and the result says so.
        /// </summary>
        private void ImportFields(IOrganizationService service, ExportedDuplicateRule rule, Guid ruleId, ImportResult result)
        {
            List<ExportedDuplicateField> wanted = (rule.Fields ?? new List<ExportedDuplicateField>()).Where(f => f != null).ToList();

            // The rule's fields already here.
            QueryExpression query = new QueryExpression("cow_duplicatedetectionfield")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_sourcefield", "cow_targetfield", "cow_matchgroup", "statecode")
            };
            query.Criteria.AddCondition("cow_duplicatedetectionruleid", ConditionOperator.Equal, ruleId);
            List<Entity> existing = Helpers.Common.GetAllWithPaging(query, service);

            HashSet<string> imported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (ExportedDuplicateField field in wanted)
            {
                // Columns are translated before the key is built, so a field is matched against
                // the rows here under the column used here.
                string sourceField = ColumnHere(rule.SourceEntity, field.SourceField, result);
                string targetField = ColumnHere(rule.TargetEntity, field.TargetField, result);

                string key = FieldKey(sourceField, targetField, field.MatchGroup);
                imported.Add(key);

                // Uses the same comparison as FieldKey, ignoring case and treating a null group as
                // 0, so this lookup and the left-over count agree.
                Entity existingField = existing.FirstOrDefault(e =>
                    string.Equals(e.GetAttributeValue<string>("cow_sourcefield"), sourceField, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.GetAttributeValue<string>("cow_targetfield"), targetField, StringComparison.OrdinalIgnoreCase) &&
                    e.GetAttributeValue<int?>("cow_matchgroup").GetValueOrDefault() == field.MatchGroup.GetValueOrDefault());

                Entity row = new Entity("cow_duplicatedetectionfield");
                Set(row, "cow_name", string.IsNullOrWhiteSpace(field.Name) ? sourceField : field.Name);
                Set(row, "cow_sourcefield", sourceField);
                Set(row, "cow_targetfield", targetField);
                Option(row, "cow_fieldtype", field.FieldType);
                Option(row, "cow_textcomparison", field.TextComparison);
                Number(row, "cow_textcomparisonn", field.TextComparisonN);
                Set(row, "cow_ignorewords", field.IgnoreWords);
                Flag(row, "cow_comparelookupsastext", field.CompareLookupsAsText);
                Set(row, "cow_datetimebahavior", field.DateTimeBehaviour);
                Flag(row, "cow_compareblankvalues", field.CompareBlankValues);
                Flag(row, "cow_removewhitespace", field.RemoveWhitespace);
                Flag(row, "cow_trimtext", field.TrimText);
                Number(row, "cow_matchgroup", field.MatchGroup);
                Number(row, "cow_matchweight", field.MatchWeight);
                row["cow_duplicatedetectionruleid"] = new EntityReference("cow_duplicatedetectionrule", ruleId);

                Guid fieldId;
                if (existingField == null)
                {
                    fieldId = service.Create(row);
                }
                else
                {
                    fieldId = existingField.Id;
                    // The update names the existing row by its id, and only the columns set on row
                    // are sent.
                    row.Id = fieldId;
                    service.Update(row);
                }

                // Each field keeps the active state the file gives it, separately from the rule's.
                State(service, "cow_duplicatedetectionfield", fieldId, field.Active, result);
            }

            // Fields are never removed here; they are only counted and reported.
            int leftOver = existing.Count(e => !imported.Contains(FieldKey(
                e.GetAttributeValue<string>("cow_sourcefield"),
                e.GetAttributeValue<string>("cow_targetfield"),
                e.GetAttributeValue<int?>("cow_matchgroup").GetValueOrDefault())));

            if (leftOver > 0)
            {
                result.Notes.Add(leftOver.ToString() + (leftOver == 1 ? " matching field is" : " matching fields are") + " on the rule here but not in the bundle. They were left alone - remove them yourself if the rule should match only what the bundle says.");
            }
        }

        private ImportResult ImportDataQualityRule(IOrganizationService service, ExportedDataQualityRule rule, ImportChoice choice)
        {
            ImportResult result = new ImportResult { Id = rule.Id, Name = rule.Name, Kind = "dataQuality", Notes = new List<string>() };

            if (choice.Skip)
            {
                result.Outcome = Skipped;
                return result;
            }

            List<string> unresolved = new List<string>();

            try
            {
                // Checked before anything is written, so a rule skipped for a new column leaves
                // nothing behind.
                if (!choice.AcceptNewColumn && WouldCreateColumn(service, rule))
                {
                    result.Outcome = Skipped;
                    result.Message = "Not imported: this rule would add the column '" + rule.ResultFieldSchemaName + "' to '" + rule.EntitySchemaName + "'. Tick the box beside the rule to allow that, then import again.";
                    return result;
                }

                Entity row = new Entity("cow_dataqualityrule");

                Set(row, "cow_name", rule.Name);
                Set(row, "cow_description", rule.Description);
                Set(row, "cow_entityschemaname", rule.EntitySchemaName);
                Set(row, "cow_entitydisplayname", rule.EntityDisplayName);
                Set(row, "cow_fieldschemaname", rule.FieldSchemaName);
                Set(row, "cow_fielddisplayname", rule.FieldDisplayName);
                Option(row, "cow_ruletype", rule.RuleType);
                Option(row, "cow_severity", rule.Severity);
                Option(row, "cow_blockonerror", rule.BlockOnError);
                Set(row, "cow_parameters", rule.Parameters);
                Set(row, "cow_regex", rule.Regex);
                Number(row, "cow_minimumvalue", rule.MinimumValue);
                Number(row, "cow_notolderthanxdays", rule.NotOlderThanXDays);
                Set(row, "cow_activitytypeschemaname", rule.ActivityTypeSchemaName);
                Set(row, "cow_activitytypedisplayname", rule.ActivityTypeDisplayName);
                Option(row, "cow_activitystate", rule.ActivityState);
                Option(row, "cow_activitydirection", rule.ActivityDirection);
                Set(row, "cow_onlyforfieldschemaname", rule.OnlyForFieldSchemaName);
                Set(row, "cow_onlyforfielddisplayname", rule.OnlyForFieldDisplayName);
                Option(row, "cow_onlyforfieldrule", rule.OnlyForFieldRule);
                Set(row, "cow_onlyforfieldvalue", rule.OnlyForFieldValue);
                Set(row, "cow_ruleresultfieldschemaname", rule.ResultFieldSchemaName);
                Set(row, "cow_ruleresultfielddisplayname", rule.ResultFieldDisplayName);
                Flag(row, "cow_partofscore", rule.PartOfScore);
                Decimal(row, "cow_scoreweight", rule.ScoreWeight);

                // A URL the bundle does not have passes. A bundled URL with no replacement chosen
                // switches the rule off.
                if (!Webhook(row, "cow_webhookurl", choice, "webhookUrl", rule.WebhookUrl, result, "the Power Automate URL it calls"))
                {
                    unresolved.Add("the Power Automate URL it calls");
                }
                if (!Webhook(row, "cow_webhookurlonopen", choice, "webhookUrlOnOpen", rule.WebhookUrlOnOpen, result, "the Power Automate URL it calls when a record is opened"))
                {
                    unresolved.Add("the Power Automate URL it calls when a record is opened");
                }
                if (!Webhook(row, "cow_aisuggestionwebhookurl", choice, "aiSuggestionWebhookUrl", rule.AISuggestionWebhookUrl, result, "the AI suggestion URL"))
                {
                    unresolved.Add("the AI suggestion URL");
                }

                Flag(row, "cow_triggerwebhookwhenrecordopened", rule.TriggerWebhookWhenRecordOpened);

                bool undecided;
                // Each Resolved call sets its own out flag, so the business unit and the team each
                // need one; sharing a flag would let the team's answer overwrite the business
                // unit's.
                Reference(row, "cow_onlyforbusinessunitid", "businessunit", Resolved(service, "businessunit", choice, "businessUnit", rule.BusinessUnit, out undecided), rule.BusinessUnit, "Business unit", result);
                bool teamUndecided;
                Reference(row, "cow_onlyforteamid", "team", Resolved(service, "team", choice, "team", rule.Team, out teamUndecided), rule.Team, "Team", result);
                if (undecided) { unresolved.Add("the business unit it is limited to"); }
                if (teamUndecided) { unresolved.Add("the team it is limited to"); }

                // Looked up after building, in the same order as duplicate rules.
                Entity existing = ExistingDataQualityRule(service, rule);

                Guid id = Save(service, row, existing, result);
                result.NewId = id.ToString();

                if (Ignores(service, "cow_dataqualityrule", id, "cow_cow_dataqualityrule_ignore_systemuser", rule.IgnoreUsers, choice, result))
                {
                    unresolved.Add("the people it should ignore");
                }

                State(service, "cow_dataqualityrule", id, rule.Active && unresolved.Count == 0, result);

                Note(service, "cow_dataqualityrule", id, rule.Active ? unresolved : Nothing, result);

                Deactivated(result, rule.Active ? unresolved : Nothing);
            }
            catch (Exception ex)
            {
                result.Outcome = Failed;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Gives a rule a URL only where the people doing the import chose one, and leaves it empty where they did not - a URL is a thing that
        /// calls out, and a call that was acceptable in one environment need not be in another. Returns false where the rule is bundled with one and none
        /// was chosen, so the rule that needed it is left switched off instead of calling nowhere.
        /// </summary>
        private static bool Webhook(Entity row, string attribute, ImportChoice choice, string kind, string original, ImportResult result, string what)
        {
            // Returns true without setting the attribute, so on an update a URL already on the
            // rule here is kept.
            if (string.IsNullOrWhiteSpace(original))
            {
                return true;
            }

            string supplied = Use(choice, kind);

            // Whitespace counts as no URL, so a blank choice switches the rule off the same as no
            // choice.
            if (!string.IsNullOrWhiteSpace(supplied))
            {
                row[attribute] = supplied;
                return true;
            }

            result.Notes.Add("No URL was given for this environment for " + what + ", so the rule was imported without one and will not call anything until you set it.");
            return false;
        }

        /// <summary>
        /// Writes the import note the check page reports from, or clears it where everything was resolved.
        /// 
        /// The note carries today's date, so whoever reads it knows which import it is from.
        /// </summary>
        private void Note(IOrganizationService service, string entity, Guid id, List<string> unmapped, ImportResult result)
        {
            // The note is dated, so a later import with the same unresolved things still rewrites
            // it with that day's date.
            string note = unmapped.Count == 0
                ? null
                : "Imported on " + DateTime.UtcNow.ToString("yyyy-MM-dd") + " and left switched off: nobody chose what to use here for " + Join(unmapped) + ". Fill that in on the rule and set it to Active, or import the file again and answer it there.";

            QueryExpression query = new QueryExpression(entity)
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_importnote"),
                TopCount = 1
            };
            query.Criteria.AddCondition(entity + "id", ConditionOperator.Equal, id);
            Entity current = service.RetrieveMultiple(query).Entities.FirstOrDefault();

            if (current == null)
            {
                return;
            }

            string existing = current.GetAttributeValue<string>("cow_importnote");
            // Compared exactly, so an identical note written the same day is not written again.
            if (string.Equals(existing, note, StringComparison.Ordinal))
            {
                return;
            }

            // A rule that never had a note and needs none is not written to.
            if (existing == null && note == null)
            {
                return;
            }

            Entity update = new Entity(entity, id);
            update["cow_importnote"] = note;
            service.Update(update);

            // Reported only where there was note text to clear.
            if (note == null && !string.IsNullOrEmpty(existing))
            {
                result.Notes.Add("The import note from last time has been cleared - there is nothing outstanding now.");
            }
        }

        /// <summary>
        /// Says the rule was imported switched off, and what nobody chose for it.
        /// </summary>
        private static void Deactivated(ImportResult result, List<string> unmapped)
        {
            if (unmapped.Count == 0)
            {
                return;
            }

            result.Notes.Add("Imported switched off: nobody chose what to use here for " + Join(unmapped) + ". Fill that in on the rule and set it to Active, or import the file again and answer it there.");
        }

        /// <summary>
        /// "a, b and c", which is how the things a rule could not be imported for are named for whoever has to decide.
        /// </summary>
        private static string Join(List<string> parts)
        {
            // Needs at least one part, and every caller checks for an empty list first. ["a"]
            // gives "a"; ["a", "b", "c"] gives "a, b and c".
            if (parts.Count == 1)
            {
                return parts[0];
            }

            return string.Join(", ", parts.Take(parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1];
        }

        /// <summary>
        /// Whether saving this rule would add a column to a table.
        /// 
        /// False where the rule is already here, or where the table already has the column.
        /// </summary>
        private static bool WouldCreateColumn(IOrganizationService service, ExportedDataQualityRule rule)
        {
            if (string.IsNullOrWhiteSpace(rule.ResultFieldSchemaName))
            {
                return false;
            }

            // A rule already here already has its result column, so re-importing it never asks to
            // add one.
            if (ExistingDataQualityRule(service, rule) != null)
            {
                return false;
            }

            try
            {
                // Metadata is asked for by logical name, which is lower case, so the schema name
                // is lowered first.
                RetrieveEntityRequest request = new RetrieveEntityRequest { LogicalName = (rule.EntitySchemaName ?? "").ToLowerInvariant(), EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes };
                RetrieveEntityResponse response = (RetrieveEntityResponse)service.Execute(request);

                // Compared without case, so a column whose schema name differs only in case counts
                // as present.
                return !response.EntityMetadata.Attributes.Any(a => string.Equals(a.LogicalName, rule.ResultFieldSchemaName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                // Could not be checked, and nothing yet says it is already there, so saying it is not added would be a gamble.
                return true;
            }
        }

        private static Guid Save(IOrganizationService service, Entity row, Entity existing, ImportResult result)
        {
            if (existing != null)
            {
                // The update names the row here; columns the bundle left null keep their values
                // here.
                row.Id = existing.Id;
                service.Update(row);
                result.Outcome = Updated;
                return existing.Id;
            }

            // Created under the file's id where it has one, so a later import of the same file finds it again.
            if (Guid.TryParse(result.Id, out Guid preferred) && preferred != Guid.Empty)
            {
                row.Id = preferred;
            }

            Guid id = service.Create(row);
            result.Outcome = Created;
            return id;
        }

        /// <summary>
        /// Finds a data quality rule already here, by its own id where the bundle's is one, otherwise by what the rule checks and its name together - not the
        /// name alone, which is the same for whole families of rules that check a column each.
        /// </summary>
        private static Entity ExistingDataQualityRule(IOrganizationService service, ExportedDataQualityRule rule)
        {
            // An id that does not parse, or is empty, goes straight to the name lookup.
            if (Guid.TryParse(rule.Id, out Guid id) && id != Guid.Empty)
            {
                QueryExpression query = new QueryExpression("cow_dataqualityrule")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("cow_name", "cow_ruleresultfieldschemaname"),
                    TopCount = 1
                };
                query.Criteria.AddCondition("cow_dataqualityruleid", ConditionOperator.Equal, id);
                Entity byId = service.RetrieveMultiple(query).Entities.FirstOrDefault();
                if (byId != null) { return byId; }
            }

            // Otherwise by name, table and column, where that finds exactly one.
            if (string.IsNullOrWhiteSpace(rule.Name)) { return null; }

            QueryExpression matching = new QueryExpression("cow_dataqualityrule")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_name", "cow_ruleresultfieldschemaname"),
                TopCount = 2
            };
            matching.Criteria.AddCondition("cow_name", ConditionOperator.Equal, rule.Name);
            // A missing table or column is compared as empty text.
            matching.Criteria.AddCondition("cow_entityschemaname", ConditionOperator.Equal, rule.EntitySchemaName ?? "");
            matching.Criteria.AddCondition("cow_fieldschemaname", ConditionOperator.Equal, rule.FieldSchemaName ?? "");

            List<Entity> rules = service.RetrieveMultiple(matching).Entities.ToList();
            return rules.Count == 1 ? rules[0] : null;
        }

        /// <summary>
        /// Finds a row in one of the product's tables already here, by its own id where the bundle's is one, otherwise by name where that is not ambiguous.
        /// </summary>
        private static Entity Existing(IOrganizationService service, string entity, string id, string nameAttribute, string name)
        {
            if (Guid.TryParse(id, out Guid guid) && guid != Guid.Empty)
            {
                QueryExpression query = new QueryExpression(entity)
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet(nameAttribute),
                    TopCount = 1
                };
                query.Criteria.AddCondition(entity + "id", ConditionOperator.Equal, guid);
                Entity byId = service.RetrieveMultiple(query).Entities.FirstOrDefault();
                if (byId != null) { return byId; }
            }

            if (string.IsNullOrWhiteSpace(name)) { return null; }

            QueryExpression matching = new QueryExpression(entity)
            {
                NoLock = true,
                ColumnSet = new ColumnSet(nameAttribute),
                TopCount = 2
            };
            matching.Criteria.AddCondition(nameAttribute, ConditionOperator.Equal, name);

            List<Entity> rows = service.RetrieveMultiple(matching).Entities.ToList();
            return rows.Count == 1 ? rows[0] : null;
        }

        private static void State(IOrganizationService service, string entity, Guid id, bool active, ImportResult result)
        {
            QueryExpression query = new QueryExpression(entity)
            {
                NoLock = true,
                ColumnSet = new ColumnSet("statecode"),
                TopCount = 1
            };
            query.Criteria.AddCondition(entity + "id", ConditionOperator.Equal, id);
            Entity row = service.RetrieveMultiple(query).Entities.FirstOrDefault();

            if (row == null)
            {
                return;
            }

            // A row without a statecode is taken as active.
            int current = row.GetAttributeValue<OptionSetValue>("statecode")?.Value ?? 0;
            int desired = active ? 0 : 1; // Active : Inactive

            // Nothing is written when the row is already in the wanted state, so an unchanged rule
            // gets no "switched back on" note.
            if (current == desired)
            {
                return;
            }

            Entity update = new Entity(entity, id);
            update["statecode"] = new OptionSetValue(desired);
            update["statuscode"] = new OptionSetValue(active ? 1 : 2); // Active : Inactive
            service.Update(update);

            // Changes of state on match fields are not reported.
            if (active && entity != "cow_duplicatedetectionfield")
            {
                result.Notes.Add("Switched back on: everything it needs is now here.");
            }
        }

        /// <summary>
        /// Makes a rule ignore the users the file names, or whom the administrator chose in their place, adding them to any it already ignores.
        /// Returns true where someone was wanted but is not here and none was chosen, which is what switches the rule off.
        /// </summary>
        private static bool Ignores(IOrganizationService service, string entity, Guid id, string relationship, List<RuleReference> wanted, ImportChoice choice, ImportResult result)
        {
            if (wanted == null || wanted.Count == 0)
            {
                return false;
            }

            // An empty choice means leave that user off. No choice, and nobody of that id here, leaves the rule undecided.
            List<Guid> toIgnore = new List<Guid>();
            int leftOff = 0;
            bool undecided = false;

            foreach (RuleReference user in wanted)
            {
                // The choice is looked up per user, under "ignoreUser:" followed by the file's id
                // for that user.
                string choosing = Use(choice, "ignoreUser:" + user.Id);
                // An empty choice leaves this user off on purpose and does not switch the rule
                // off.
                if (choosing != null && choosing.Length == 0)
                {
                    leftOff++;
                    continue;
                }

                // A chosen id wins over the file's; either way it must be a user here.
                if (Guid.TryParse(string.IsNullOrEmpty(choosing) ? user.Id : choosing, out Guid userId) && Exists(service, "systemuser", userId))
                {
                    toIgnore.Add(userId);
                }
                else
                {
                    leftOff++;
                    // A chosen user who is not here is left off but counts as decided. Only a user
                    // with no choice and no match here makes the rule undecided.
                    if (choosing == null) { undecided = true; }
                }
            }

            if (toIgnore.Count > 0)
            {
                // Adds only. Users the rule already ignores stay, and pairs already linked are not
                // associated again.
                HashSet<Guid> already = Linked(service, entity, id, relationship);

                foreach (Guid user in toIgnore.Where(u => !already.Contains(u)))
                {
                    service.Associate(entity, id, new Relationship(relationship), new EntityReferenceCollection { new EntityReference("systemuser", user) });
                }
            }

            if (leftOff > 0)
            {
                // The count covers users left off by an empty choice as well as those not found.
                result.Notes.Add(leftOff.ToString() + (leftOff == 1 ? " user the rule ignores is" : " users the rule ignores are") + " not in this environment, so they were left off. The rule will check their records here.");
            }

            return undecided;
        }

        /// <summary>
        /// The users the rule already ignores, found in one read rather than asking about each before the add.
        /// </summary>
        private static HashSet<Guid> Linked(IOrganizationService service, string entity, Guid id, string relationship)
        {
            HashSet<Guid> users = new HashSet<Guid>();

            RetrieveRequest request = new RetrieveRequest
            {
                Target = new EntityReference(entity, id),
                ColumnSet = new ColumnSet(false),
                RelatedEntitiesQuery = new RelationshipQueryCollection
                {
                    [new Relationship(relationship)] = new QueryExpression("systemuser") { ColumnSet = new ColumnSet(false) }
                }
            };

            // Both column sets are empty, so only the related users' ids come back.
            Entity current = ((RetrieveResponse)service.Execute(request)).Entity;
            if (current.RelatedEntities == null)
            {
                return users;
            }

            foreach (EntityCollection related in current.RelatedEntities.Values)
            {
                foreach (Entity user in related.Entities)
                {
                    users.Add(user.Id);
                }
            }

            return users;
        }

        private static bool Exists(IOrganizationService service, string entity, Guid id)
        {
            if (id == Guid.Empty)
            {
                return false;
            }

            QueryExpression query = new QueryExpression(entity)
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false),
                TopCount = 1
            };
            query.Criteria.AddCondition(entity + "id", ConditionOperator.Equal, id);

            return service.RetrieveMultiple(query).Entities.Count > 0;
        }

        /// <summary>
        /// Pauses the enabled steps of the product's registration plugins for the duration of an import, so the rules and fields it writes do not
        /// set them off one by one.
        /// 
        /// Steps found already paused are left alone and not returned, so this import does not switch them back on afterwards.
        /// Returns the steps it paused, for <see cref="Restore"/>.
        /// </summary>
        private static List<Guid> Suppress(IOrganizationService service, RuleImportResponse response)
        {
            List<Guid> stepIds = new List<Guid>();
            int leftOff = 0;

            try
            {
                foreach (Entity step in RegistrationSteps(service))
                {
                    // A step with no statecode is taken as enabled, and is paused.
                    OptionSetValue state = step.GetAttributeValue<OptionSetValue>("statecode");

                    // Already off - by another import running at the same time, or one that did not finish. Taking no note of it here is what
                    // stops this import switching it back on afterwards while the other one still needs it off.
                    if (state != null && state.Value != 0) // Enabled
                    {
                        leftOff++;
                        continue;
                    }

                    Entity update = new Entity("sdkmessageprocessingstep", step.Id);
                    update["statecode"] = new OptionSetValue(1); // Disabled
                    update["statuscode"] = new OptionSetValue(2); // Disabled
                    service.Update(update);
                    // Only steps this call switched off are recorded, so Restore never touches a
                    // step that was off before.
                    stepIds.Add(step.Id);
                }

                if (leftOff > 0)
                {
                    response.Notes.Add("Part of the product was already paused when this import started. Either another import is running right now, or an earlier one stopped part-way. This import left that part alone. If no other import is running, run this one again when it finishes and it will tidy up.");
                }
            }
            catch (Exception ex)
            {
                response.Notes.Add("The import could not pause the product's own bookkeeping (" + ex.Message + "), so it will be slower than usual. Nothing is wrong with the rules.");
            }

            return stepIds;
        }

        private static void Restore(IOrganizationService service, List<Guid> stepIds, RuleImportResponse response)
        {
            List<Guid> stillOff = new List<Guid>();

            // Each step is switched on in its own try, so one failure does not stop the rest.
            foreach (Guid stepId in stepIds)
            {
                try
                {
                    Entity update = new Entity("sdkmessageprocessingstep", stepId);
                    update["statecode"] = new OptionSetValue(0); // Enabled
                    update["statuscode"] = new OptionSetValue(1); // Enabled
                    service.Update(update);
                }
                catch (Exception)
                {
                    stillOff.Add(stepId); // Reported below.
                }
            }

            if (stillOff.Count > 0)
            {
                response.Notes.Add("WARNING: the product did not finish tidying up after this import. Until it does, changes to rules will not take effect here. Run the import again - it finishes the tidying up - and tell your administrator if it happens twice.");
            }
        }

        /// <summary>
        /// Rebuilds the plugin registration the duplicate and data quality rules run through, so the rules just imported take effect.
        /// </summary>
        private bool Rebuild(IOrganizationService service, RuleImportResponse response)
        {
            try
            {
                // The duplicate registration is rebuilt first. If it throws, the data quality one
                // is not attempted and the result is false.
                new DupeDetectionPluginRegistrationUpdater(service).UpdateRegistration();
                new DataQualityRulePluginRegistrationUpdater(service).UpdateRegistration();
                return true;
            }
            catch (Exception ex)
            {
                response.Notes.Add("The rules were imported, but the product could not finish setting them up (" + ex.Message + "). Open any rule and save it, or the new rules will not run.");
                return false;
            }
        }

        /// <summary>
        /// Every step of the registration plugins, with the state each is in now, so that it can be put back afterwards as it was.
        /// </summary>
        private static List<Entity> RegistrationSteps(IOrganizationService service)
        {
            QueryExpression types = new QueryExpression("plugintype")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(false)
            };
            types.Criteria.AddCondition("name", ConditionOperator.In, RegistrationPluginTypes.Cast<object>().ToArray());

            List<Entity> found = service.RetrieveMultiple(types).Entities.ToList();
            // With none of the registration plugin types here there are no steps to read, and
            // nothing is paused.
            if (found.Count == 0)
            {
                return new List<Entity>();
            }

            // Read page by page, so every step is found however many there are.
            QueryExpression steps = new QueryExpression("sdkmessageprocessingstep");
            steps.NoLock = true;
            steps.ColumnSet = new ColumnSet("statecode");
            steps.Criteria.AddCondition("plugintypeid", ConditionOperator.In, found.Select(t => (object)t.Id).ToArray());
            return Common.GetAllWithPaging(steps, service);
        }

        private static Guid? Resolved(IOrganizationService service, string entity, ImportChoice choice, string kind, RuleReference original, out bool undecided)
        {
            undecided = false;

            string supplied = Use(choice, kind);

            // A choice outranks the file's reference, even where the file's id is here.
            if (supplied != null)
            {
                // Something was chosen: that answer stands, and an empty one means none.
                if (supplied.Length == 0 || !Guid.TryParse(supplied, out Guid chosen))
                {
                    return null;
                }

                if (Exists(service, entity, chosen))
                {
                    return chosen;
                }

                // A chosen id that is not here leaves the rule undecided, the same as if nothing
                // had been chosen.
                undecided = true;
                return null;
            }

            // Nothing in the file and nothing chosen is not undecided; the rule simply has no
            // reference.
            if (original == null)
            {
                return null;
            }

            if (Guid.TryParse(original.Id, out Guid id) && Exists(service, entity, id))
            {
                return id;
            }

            undecided = true;
            return null;
        }

        private static string Use(ImportChoice choice, string kind)
        {
            ImportUse use = choice.Use?.FirstOrDefault(u => u != null && string.Equals(u.Kind, kind, StringComparison.OrdinalIgnoreCase));
            // Three answers: null when no entry of that kind was given, "" when the entry has no
            // value, otherwise the value. Callers read null as "nobody chose" and "" as "chose
            // none", so the two must never be merged.
            return use == null ? null : use.Value ?? "";
        }

        private static void Reference(Entity row, string attribute, string entity, Guid? id, RuleReference original, string label, ImportResult result)
        {
            // A scope the file does not have leaves the column unset.
            if (original == null)
            {
                return;
            }

            if (id != null)
            {
                row[attribute] = new EntityReference(entity, id.Value);
                return;
            }

            // Reached both when nobody chose and when an empty choice was made; either way the
            // rule is saved without that scope.
            result.Notes.Add(label + " '" + (original.Name ?? original.Id) + "' is not here and none was chosen, so the rule was imported without that scope - it applies to everyone.");
        }

        private static void Set(Entity row, string attribute, string value)
        {
            // Null values are not set. On an update that leaves the column as it is here instead
            // of clearing it, so the bundle only overwrites what it carries.
            if (value != null)
            {
                row[attribute] = value;
            }
        }

        private static void Option(Entity row, string attribute, int? value)
        {
            if (value != null)
            {
                row[attribute] = new OptionSetValue(value.Value);
            }
        }

        private static void Flag(Entity row, string attribute, bool? value)
        {
            if (value != null)
            {
                row[attribute] = value.Value;
            }
        }

        private static void Number(Entity row, string attribute, int? value)
        {
            if (value != null)
            {
                row[attribute] = value.Value;
            }
        }

        private static void Decimal(Entity row, string attribute, decimal? value)
        {
            if (value != null)
            {
                row[attribute] = value.Value;
            }
        }

        /// <summary>
        /// The columns a match key already here keeps a field's values in, where they differ from the file's, keyed by entity and the column the file named.
        /// Filled by ImportMatchKey before any rule is imported.
        /// </summary>
        private readonly Dictionary<string, string> keyColumnsHere = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
