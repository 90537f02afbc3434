/*
 * Builds the export bundle that the import check and the import read back. Match keys, match
 * synonyms, duplicate detection rules with their fields, and data quality rules are each read with
 * the caller's service. A manifest is then added from data read with the system service. Lookups
 * to users, teams and business units are written as an id plus a name, and the name is resolved
 * with an extra read when the lookup lacks it. Ignore lists are read over their many-to-many
 * relationships. The small readers at the end return null for any unset column, so the bundle
 * keeps unset apart from empty, zero or false.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Writes the rule bundle that <see cref="RuleImportCheckOperation"/> checks and
    /// <see cref="RuleImportOperation"/> imports: the duplicate detection rules with their match
    /// fields, the data quality rules, the active match keys and the active match synonyms, under a
    /// manifest naming this organisation.
    ///
    /// Every column the import writes is read back here. The people, teams and business units a rule
    /// names go in by id and name, so the import can find them again in another environment.
    /// </summary>
    public class RuleExportOperation : BaseOperation
    {
        /// <summary>The bundle format the import reads; the check refuses above 5.</summary>
        public const string Format = "dqa-rules";
        /// <summary>
        /// Written into every manifest as Version, next to Format.
        /// </summary>
        public const int FormatVersion = 4;

        /// <summary>The product's solutions, the first one installed giving the product version.</summary>
        private static readonly string[] ProductSolutions = { "DataQualityApp", "DuplicateDetection" };

        /// <summary>
        /// The ids are strings. Ids() turns them into GUIDs and throws on the first one that does
        /// not parse, which fails the whole export.
        /// </summary>
        [DataContract]
        public class Request
        {
            /// <summary>Duplicate detection rules to export; none given exports every one.</summary>
            [DataMember(Name = "duplicateRuleIds")]
            public string[] DuplicateRuleIds { get; set; }

            /// <summary>Data quality rules to export; none given exports every one.</summary>
            [DataMember(Name = "dataQualityRuleIds")]
            public string[] DataQualityRuleIds { get; set; }
        }

        /// <summary>
        /// The bundle. The member names are those of <see cref="RuleImportCheckRequest"/>, so the
        /// response can be sent back as the check and import request as it is.
        /// </summary>
        [DataContract]
        public class Response
        {
            [DataMember(Name = "error")]
            public string Error { get; set; }

            /// <summary>
            /// Filled in last, because its counts are taken from the lists.
            /// </summary>
            [DataMember(Name = "manifest")]
            public RuleBundleManifest Manifest { get; set; }

            [DataMember(Name = "matchKeys")]
            public List<ExportedMatchKey> MatchKeys { get; set; }

            [DataMember(Name = "matchSynonyms")]
            public List<ExportedMatchSynonym> MatchSynonyms { get; set; }

            [DataMember(Name = "duplicateRules")]
            public List<ExportedDuplicateRule> DuplicateRules { get; set; }

            [DataMember(Name = "dataQualityRules")]
            public List<ExportedDataQualityRule> DataQualityRules { get; set; }
        }

        /// <summary>
        /// Always writes a response; on a failure only Error is set. The rules are read with the
        /// caller's service, so a bundle holds only what the caller can read.
        /// </summary>
        public void Export(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Response response;
            try
            {
                // A blank request is read as "{}", and a null deserialization result as an empty
                // Request, which exports every rule of both kinds.
                Request request = JsonConvert.DeserializeObject<Request>(string.IsNullOrWhiteSpace(operation.cow_Request) ? "{}" : operation.cow_Request) ?? new Request();
                // The caller's service reads the bundle content, while the system service reads
                // the organisation, the solutions and the user name for the manifest.
                response = Export(pluginContext.OrganizationService, pluginContext.OrganizationServiceAsSystem, pluginContext.InitiatingUserId, request);
            }
            catch (Exception ex)
            {
                // Only Error is set, so the manifest and all four lists are left null.
                response = new Response { Error = ex.Message };
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public Response Export(IOrganizationService userService, IOrganizationService systemService, Guid userId, Request request)
        {
            // The four reads run in the order written. A failure in any of them ends the export
            // before a response is returned, so no partial bundle is built.
            Response response = new Response
            {
                MatchKeys = ExportMatchKeys(userService),
                MatchSynonyms = ExportMatchSynonyms(userService),
                DuplicateRules = ExportDuplicateRules(userService, Ids(request.DuplicateRuleIds)),
                DataQualityRules = ExportDataQualityRules(userService, Ids(request.DataQualityRuleIds))
            };

            // TopCount 1 takes a single organization row. When none comes back, the manifest's
            // organisation id and name are null.
            QueryExpression organisationQuery = new QueryExpression("organization")
            {
                NoLock = true,
                TopCount = 1,
                ColumnSet = new ColumnSet("organizationid", "name")
            };
            Entity organisation = systemService.RetrieveMultiple(organisationQuery).Entities.FirstOrDefault();

            // SourceOrganisationId uses format "N", 32 hex digits with no dashes or braces.
            // ExportedOn is the UTC time in round-trip "o" format. The counts come from the lists
            // just built.
            response.Manifest = new RuleBundleManifest
            {
                Format = Format,
                Version = FormatVersion,
                SourceOrganisationId = organisation == null ? null : organisation.Id.ToString("N"),
                SourceOrganisationName = organisation == null ? null : organisation.GetAttributeValue<string>("name"),
                ProductVersion = ProductVersion(systemService),
                ExportedOn = DateTime.UtcNow.ToString("o"),
                ExportedBy = UserName(systemService, userId),
                DuplicateRuleCount = response.DuplicateRules.Count,
                DataQualityRuleCount = response.DataQualityRules.Count,
                MatchKeyCount = response.MatchKeys.Count
            };

            return response;
        }

        /// <summary>
        /// The version of the product installed here: the version of its solution, or null when it
        /// cannot be read. Never throws.
        /// </summary>
        public static string ProductVersion(IOrganizationService service)
        {
            try
            {
                QueryExpression query = new QueryExpression("solution")
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet("uniquename", "version")
                };
                // Both solution names are asked for in one query.
                query.Criteria.AddCondition("uniquename", ConditionOperator.In, ProductSolutions.Cast<object>().ToArray());
                List<Entity> solutions = service.RetrieveMultiple(query).Entities.ToList();

                // Walking ProductSolutions in its own order, not in query order, makes the first
                // listed solution win when both are installed. Names are compared ignoring case,
                // and a solution with a blank version is passed over in favour of the next one.
                foreach (string name in ProductSolutions)
                {
                    Entity solution = solutions.FirstOrDefault(s => string.Equals(s.GetAttributeValue<string>("uniquename"), name, StringComparison.OrdinalIgnoreCase));
                    if (solution != null && !string.IsNullOrWhiteSpace(solution.GetAttributeValue<string>("version")))
                    {
                        return solution.GetAttributeValue<string>("version");
                    }
                }
            }
            catch (Exception)
            {
                // No version is no reason to refuse a bundle.
            }
            return null;
        }

        /// <summary>
        /// Reads every active match key with all its columns, ordered by name. Option columns go
        /// through Option, so a value stored either as a choice or as a whole number comes out as
        /// an int.
        /// </summary>
        private List<ExportedMatchKey> ExportMatchKeys(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression("cow_phoneticmatchfield")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(true)
            };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.AddOrder("cow_name", OrderType.Ascending);

            return Common.GetAllWithPaging(query, service).Select(row => new ExportedMatchKey
            {
                Id = row.Id.ToString(),
                Name = Text(row, "cow_name"),
                Entity = Text(row, "cow_entityschemaname"),
                EntityDisplayName = Text(row, "cow_entitydisplayname"),
                Field = Text(row, "cow_fieldschemaname"),
                FieldDisplayName = Text(row, "cow_fielddisplayname"),
                KeyColumn = Text(row, "cow_phoneticfieldschemaname"),
                KeyColumnDisplayName = Text(row, "cow_phoneticfielddisplayname"),
                AlternateColumn = Text(row, "cow_alternatefieldschemaname"),
                KeyType = Option(row, "cow_keytype"),
                Language = Option(row, "cow_language"),
                Region = Text(row, "cow_keyregion"),
                Options = Text(row, "cow_keyoptions")
            }).ToList();
        }

        private List<ExportedMatchSynonym> ExportMatchSynonyms(IOrganizationService service)
        {
            QueryExpression query = new QueryExpression("cow_matchsynonym")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(true)
            };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            query.AddOrder("cow_from", OrderType.Ascending);

            // Rows without a cow_kind are dropped, which lets Kind read .Value without a null
            // check.
            return Common.GetAllWithPaging(query, service)
                .Where(row => Option(row, "cow_kind") != null)
                .Select(row => new ExportedMatchSynonym
                {
                    Id = row.Id.ToString(),
                    Name = Text(row, "cow_name"),
                    Kind = Option(row, "cow_kind").Value,
                    From = Text(row, "cow_from"),
                    To = Text(row, "cow_to"),
                    Region = Text(row, "cow_region")
                }).ToList();
        }

        private List<ExportedDuplicateRule> ExportDuplicateRules(IOrganizationService service, List<Guid> ids)
        {
            // ColumnSet(true) reads every column, because the import writes many of them back.
            QueryExpression query = new QueryExpression("cow_duplicatedetectionrule")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(true)
            };
            // An empty id list adds no condition, so every rule is exported, active or not.
            if (ids.Count > 0)
            {
                query.Criteria.AddCondition("cow_duplicatedetectionruleid", ConditionOperator.In, ids.Cast<object>().ToArray());
            }
            query.AddOrder("cow_name", OrderType.Ascending);

            List<ExportedDuplicateRule> rules = new List<ExportedDuplicateRule>();
            foreach (Entity row in Common.GetAllWithPaging(query, service))
            {
                // When the rule runs as system, RunAsUser is written as null whatever
                // cow_runasuserid holds.
                bool runAsSystem = Flag(row, "cow_runassystem") ?? false;
                // Each rule costs extra calls: one for its fields, one for its ignored users, and
                // possibly one for the run-as user's name. Active is true when statecode is 0, and
                // also when statecode is absent, because GetValueOrDefault gives 0.
                rules.Add(new ExportedDuplicateRule
                {
                    Id = row.Id.ToString(),
                    Name = Text(row, "cow_name"),
                    Active = Option(row, "statecode").GetValueOrDefault() == 0,
                    SourceEntity = Text(row, "cow_sourceentity"),
                    TargetEntity = Text(row, "cow_targetentity"),
                    Trigger = Option(row, "cow_trigger"),
                    ResultView = Text(row, "cow_resultview"),
                    EntityFilter = Option(row, "cow_entityfilter"),
                    TargetFilter = Option(row, "cow_targetfilter"),
                    FilteringView = Text(row, "cow_filteringview"),
                    FilteringFetchXml = Text(row, "cow_filteringfetchxml"),
                    TargetFilteringView = Text(row, "cow_targetfilteringview"),
                    TargetFilteringFetchXml = Text(row, "cow_targetfilteringfetchxml"),
                    AllowSaveDuplicate = Flag(row, "cow_allowsaveduplicate"),
                    IncludeInactive = Flag(row, "cow_includeinactive"),
                    EnableForListView = Flag(row, "cow_enableforlistview"),
                    StoreMergedWithOnMergedRecord = Flag(row, "cow_storemergedwithonmergedrecord"),
                    HighBar = Number(row, "cow_highbar"),
                    ReviewBar = Number(row, "cow_reviewbar"),
                    ManualMergeFilterView = Text(row, "cow_manualmergefilterview"),
                    ManualMergeSkipSyncPlugins = Flag(row, "cow_manualmergeskipsyncplugins"),
                    ManualMergeSkipAsyncPlugins = Flag(row, "cow_manualmergeskipasyncplugins"),
                    ManualMergeSkipPowerAutomate = Flag(row, "cow_manualmergeskippowerautomate"),
                    ManualMergeExtraLogging = Flag(row, "cow_manualmergeextralogging"),
                    RegisterFormScripts = Flag(row, "cow_registerformscripts"),
                    RunAsSystem = runAsSystem,
                    RunAsUser = runAsSystem ? null : Reference(service, row.GetAttributeValue<EntityReference>("cow_runasuserid"), "fullname"),
                    IgnoreUsers = IgnoredUsers(service, "cow_duplicatedetectionrule", row.Id, "cow_ddrule_ignore_systemusers"),
                    AutoMergeConfigured = Flag(row, "cow_automergeconfigured"),
                    BackgroundAutoMergeConfigured = Flag(row, "cow_backgroundautomergeconfigured"),
                    Fields = ExportFields(service, row.Id)
                });
            }
            return rules;
        }

        private List<ExportedDuplicateField> ExportFields(IOrganizationService service, Guid ruleId)
        {
            QueryExpression query = new QueryExpression("cow_duplicatedetectionfield")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(true)
            };
            // Every field row of the rule is read, inactive ones too, ordered by match group and
            // then by name. Active records each row's state.
            query.Criteria.AddCondition("cow_duplicatedetectionruleid", ConditionOperator.Equal, ruleId);
            query.AddOrder("cow_matchgroup", OrderType.Ascending);
            query.AddOrder("cow_name", OrderType.Ascending);

            return Common.GetAllWithPaging(query, service).Select(row => new ExportedDuplicateField
            {
                Id = row.Id.ToString(),
                Name = Text(row, "cow_name"),
                SourceField = Text(row, "cow_sourcefield"),
                TargetField = Text(row, "cow_targetfield"),
                FieldType = Option(row, "cow_fieldtype"),
                TextComparison = Option(row, "cow_textcomparison"),
                TextComparisonN = Number(row, "cow_textcomparisonn"),
                IgnoreWords = Text(row, "cow_ignorewords"),
                CompareLookupsAsText = Flag(row, "cow_comparelookupsastext"),
                DateTimeBehaviour = Text(row, "cow_datetimebahavior"),
                CompareBlankValues = Flag(row, "cow_compareblankvalues"),
                RemoveWhitespace = Flag(row, "cow_removewhitespace"),
                TrimText = Flag(row, "cow_trimtext"),
                MatchGroup = Number(row, "cow_matchgroup"),
                MatchWeight = Number(row, "cow_matchweight"),
                Active = Option(row, "statecode").GetValueOrDefault() == 0
            }).ToList();
        }

        private List<ExportedDataQualityRule> ExportDataQualityRules(IOrganizationService service, List<Guid> ids)
        {
            QueryExpression query = new QueryExpression("cow_dataqualityrule")
            {
                NoLock = true,
                ColumnSet = new ColumnSet(true)
            };
            if (ids.Count > 0)
            {
                query.Criteria.AddCondition("cow_dataqualityruleid", ConditionOperator.In, ids.Cast<object>().ToArray());
            }
            query.AddOrder("cow_name", OrderType.Ascending);

            // The filter and ordering follow the same rules as the duplicate rules: no ids means
            // every rule, active or not. ScoreWeight is read as a decimal, the other numbers as
            // int. The business unit and team names come from their "name" column.
            return Common.GetAllWithPaging(query, service).Select(row => new ExportedDataQualityRule
            {
                Id = row.Id.ToString(),
                Name = Text(row, "cow_name"),
                Description = Text(row, "cow_description"),
                Active = Option(row, "statecode").GetValueOrDefault() == 0,
                EntitySchemaName = Text(row, "cow_entityschemaname"),
                EntityDisplayName = Text(row, "cow_entitydisplayname"),
                FieldSchemaName = Text(row, "cow_fieldschemaname"),
                FieldDisplayName = Text(row, "cow_fielddisplayname"),
                RuleType = Option(row, "cow_ruletype"),
                Severity = Option(row, "cow_severity"),
                BlockOnError = Option(row, "cow_blockonerror"),
                Parameters = Text(row, "cow_parameters"),
                Regex = Text(row, "cow_regex"),
                MinimumValue = Number(row, "cow_minimumvalue"),
                NotOlderThanXDays = Number(row, "cow_notolderthanxdays"),
                ActivityTypeSchemaName = Text(row, "cow_activitytypeschemaname"),
                ActivityTypeDisplayName = Text(row, "cow_activitytypedisplayname"),
                ActivityState = Option(row, "cow_activitystate"),
                ActivityDirection = Option(row, "cow_activitydirection"),
                OnlyForFieldSchemaName = Text(row, "cow_onlyforfieldschemaname"),
                OnlyForFieldDisplayName = Text(row, "cow_onlyforfielddisplayname"),
                OnlyForFieldRule = Option(row, "cow_onlyforfieldrule"),
                OnlyForFieldValue = Text(row, "cow_onlyforfieldvalue"),
                ResultFieldSchemaName = Text(row, "cow_ruleresultfieldschemaname"),
                ResultFieldDisplayName = Text(row, "cow_ruleresultfielddisplayname"),
                PartOfScore = Flag(row, "cow_partofscore"),
                ScoreWeight = row.GetAttributeValue<decimal?>("cow_scoreweight"),
                WebhookUrl = Text(row, "cow_webhookurl"),
                WebhookUrlOnOpen = Text(row, "cow_webhookurlonopen"),
                AISuggestionWebhookUrl = Text(row, "cow_aisuggestionwebhookurl"),
                TriggerWebhookWhenRecordOpened = Flag(row, "cow_triggerwebhookwhenrecordopened"),
                BusinessUnit = Reference(service, row.GetAttributeValue<EntityReference>("cow_onlyforbusinessunitid"), "name"),
                Team = Reference(service, row.GetAttributeValue<EntityReference>("cow_onlyforteamid"), "name"),
                IgnoreUsers = IgnoredUsers(service, "cow_dataqualityrule", row.Id, "cow_cow_dataqualityrule_ignore_systemuser")
            }).ToList();
        }

        /// <summary>
        /// The users linked to a rule through <paramref name="relationship"/>, by id and full name.
        /// </summary>
        private static List<RuleReference> IgnoredUsers(IOrganizationService service, string entity, Guid id, string relationship)
        {
            // A single Retrieve of the rule asks for none of its own columns, plus a related query
            // over the relationship that returns each user with its fullname.
            RetrieveRequest request = new RetrieveRequest
            {
                Target = new EntityReference(entity, id),
                ColumnSet = new ColumnSet(false),
                RelatedEntitiesQuery = new RelationshipQueryCollection
                {
                    [new Relationship(relationship)] = new QueryExpression("systemuser") { ColumnSet = new ColumnSet("fullname") }
                }
            };

            List<RuleReference> users = new List<RuleReference>();
            Entity current = ((RetrieveResponse)service.Execute(request)).Entity;
            // When no related entities come back, the list is empty.
            if (current.RelatedEntities == null)
            {
                return users;
            }

            // Every returned collection is walked, though the request asks for one relationship
            // only.
            foreach (EntityCollection related in current.RelatedEntities.Values)
            {
                foreach (Entity user in related.Entities)
                {
                    users.Add(new RuleReference { Id = user.Id.ToString(), Name = user.GetAttributeValue<string>("fullname") });
                }
            }
            return users;
        }

        /// <summary>
        /// A lookup as id and name; the name is read when the lookup does not carry it. Null for no lookup.
        /// </summary>
        private static RuleReference Reference(IOrganizationService service, EntityReference lookup, string nameAttribute)
        {
            // An empty GUID counts as no lookup, the same as null.
            if (lookup == null || lookup.Id == Guid.Empty)
            {
                return null;
            }

            // The lookup's own Name is used when present, which saves a read.
            string name = lookup.Name;
            if (string.IsNullOrEmpty(name))
            {
                try
                {
                    name = service.Retrieve(lookup.LogicalName, lookup.Id, new ColumnSet(nameAttribute)).GetAttributeValue<string>(nameAttribute);
                }
                catch (Exception)
                {
                    // A record the caller cannot read still goes in by id.
                }
            }
            return new RuleReference { Id = lookup.Id.ToString(), Name = name };
        }

        /// <summary>
        /// The full name of the initiating user, read with the system service. Any failure gives
        /// null instead of failing the export.
        /// </summary>
        private static string UserName(IOrganizationService service, Guid userId)
        {
            try
            {
                return service.Retrieve("systemuser", userId, new ColumnSet("fullname")).GetAttributeValue<string>("fullname");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A null array gives an empty list, which the callers treat as "export every rule". Each
        /// value must parse as a GUID; formats with or without dashes or braces are accepted. One
        /// bad value throws, and the message names that value.
        /// </summary>
        private static List<Guid> Ids(string[] values)
        {
            List<Guid> ids = new List<Guid>();
            foreach (string value in values ?? new string[0])
            {
                Guid id;
                if (!Guid.TryParse(value, out id))
                {
                    throw new InvalidPluginExecutionException("'" + value + "' is not a rule id.");
                }
                ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Gives any column as text. An absent or null column gives null, a choice gives its number
        /// as text (option 3 becomes "3"), and any other value uses its ToString.
        /// </summary>
        private static string Text(Entity row, string attribute)
        {
            object value = row.Contains(attribute) ? row[attribute] : null;
            if (value == null)
            {
                return null;
            }
            OptionSetValue option = value as OptionSetValue;
            return option != null ? option.Value.ToString() : value.ToString();
        }

        /// <summary>An option value, stored as a choice or as a whole number.</summary>
        private static int? Option(Entity row, string attribute)
        {
            // A choice or a whole number gives its int. Anything else, including an absent column
            // or a value of another type, gives null.
            object value = row.Contains(attribute) ? row[attribute] : null;
            if (value is OptionSetValue)
            {
                return ((OptionSetValue)value).Value;
            }
            if (value is int)
            {
                return (int)value;
            }
            return null;
        }

        /// <summary>
        /// Null when the column is absent or unset, which keeps unset apart from false.
        /// </summary>
        private static bool? Flag(Entity row, string attribute)
        {
            return row.GetAttributeValue<bool?>(attribute);
        }

        /// <summary>
        /// Null when the column is absent or unset, which keeps unset apart from zero.
        /// </summary>
        private static int? Number(Entity row, string attribute)
        {
            return row.GetAttributeValue<int?>(attribute);
        }
    }
}
