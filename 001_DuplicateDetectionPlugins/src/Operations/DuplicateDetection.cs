/*
 * Finds records that duplicate a record being created or updated, using configured rules, and
 * works out how strongly each one matches. FindDuplicates picks the active rules for the entity
 * and message, with blocking rules first. It runs ProcessRule for each rule, then RemoveSuppressed
 * drops pairs stored as "not a duplicate". The first blocking rule with matches wins; otherwise
 * the best-scoring rule that allows saving is returned. ProcessRule turns each match group into an
 * AND filter and joins the groups with OR. Plain comparisons run as one fetch. Anything else is
 * paged, checked again in memory by FilterByMatchGroups, and read back with the view columns by
 * BuildResultForCandidates. The synonym book and the suppression reader stay with the instance
 * across calls.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Plugins.Helpers;
using DuplicateDetection.Plugins.Helpers.MatchKeys;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// One instance holds the tracing service, the synonym book and the suppression reader. The
    /// last two are set up on first use and then kept for every later call on the same instance.
    /// </summary>
    public class DuplicateDetection
    {
        /// <summary>
        /// May be null; Trace then does nothing, so tracing is optional for every caller.
        /// </summary>
        private ITracingService tracingService;

        // Upper bound on the candidates read back when the query has to be checked in memory.
        private const int SlowRouteCandidateCeiling = 10000;

        // Upper bound on the candidate ids put into the re-read query.
        private const int CandidateIdListCeiling = 500;

        /// <summary>
        /// Created in RemoveSuppressed with the first service passed to it. Later calls on this
        /// instance reuse the same reader, even if they pass a different service.
        /// </summary>
        private NotDuplicateSuppression suppression;

        // The similarity bar used when a rule does not carry a valid one of its own.
        public const int DefaultSimilarThreshold = 85;

        // ISO-8601 universal format string, used wherever a date is compared textually.
        private const string IsoUtcFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";

        public DuplicateDetection(ITracingService tracingService = null)
        {
            this.tracingService = tracingService;
        }

        /// <summary>
        /// Writes a line only when a tracing service was supplied.
        /// </summary>
        private void Trace(string text)
        {
            if (this.tracingService != null)
            {
                this.tracingService.Trace(text);
            }
        }

        /// <summary>
        /// Wrapped in Lazy so a loaded overlay is fetched only when something first reads Synonyms.
        /// Until a setter or UseSynonymsFrom replaces it, reading gives SynonymOverlay.Empty.
        /// </summary>
        private Lazy<SynonymOverlay> synonyms = new Lazy<SynonymOverlay>(() => SynonymOverlay.Empty);

        /// <summary>
        /// The synonym book for the current run. Unless set or loaded, it is the empty book.
        /// </summary>
        public SynonymOverlay Synonyms
        {
            get { return this.synonyms.Value; }
            // A null value is stored as the empty book, so readers of Synonyms never get null. A
            // new Lazy replaces any pending load set up by UseSynonymsFrom.
            set
            {
                var fixedValue = value ?? SynonymOverlay.Empty;
                this.synonyms = new Lazy<SynonymOverlay>(() => fixedValue);
            }
        }

        /// <summary>
        /// Load the overlay from the organization on first use.
        /// </summary>
        public void UseSynonymsFrom(IOrganizationService service)
        {
            // The service is captured now, but Load runs only on the first read of Synonyms. That
            // read happens when a Similar comparison builds blocking prefixes or scores candidates
            // in memory, so rules without Similar fields never load it.
            this.synonyms = new Lazy<SynonymOverlay>(() => SynonymOverlay.Load(service));
        }

        /// <summary>
        /// Given a record that has either been created or is soon to be updated,
        /// check for matching records.
        /// </summary>
        /// <para>
        /// A rule that does not allow saving a duplicate and finds matches is returned at once.
        /// </para>
        /// <para>
        /// Of the rules that allow saving, the result with the best score is returned.
        /// </para>
        /// <param name="entity">
        /// Either a created CRM record or one that is about to be updated.
        /// </param>
        /// <param name="messageName">
        /// create or update
        /// </param>
        /// <returns>
        /// duplicateRecords for the matching rule.
        /// </returns>
        public DuplicateDetectionResult FindDuplicates(Entity entity, Entity preImage, string messageName, bool allowSave, IOrganizationServiceFactory serviceFactory, Guid currentUserId, Rules configuredRules, bool processIgnoreUsersList = false)
        {
            // Holds the best result among rules that allow saving. Starting the score at -1,
            // together with the null check below, means the first such result is always taken.
            DuplicateDetectionResult requestManualReview = null;
            int bestReviewScore = -1;

            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            if (serviceFactory == null)
            {
                throw new ArgumentNullException("serviceFactory");
            }

            // Lower-cased so "Create" or "UPDATE" are accepted. ProcessRule receives the
            // lower-cased value and compares it with "update".
            messageName = messageName.ToLower();

            if (messageName != "create" && messageName != "update")
            {
                throw new ArgumentException("Supported messages are create and update", "messageName");
            }

            // A null user id gives a service that runs as the system account. It is used for the
            // rule data, for the pre-image reads and for the suppression lookup.
            IOrganizationService orgService = serviceFactory.CreateOrganizationService(null);
            serviceFactory.CreateOrganizationService(currentUserId);
            var dataNoLock = new DataContextNoLock(orgService);

            // Excludes only rules whose trigger equals the other message's value. On create, rules
            // triggered on update are skipped, and the reverse on update; rules with any other
            // trigger value run for both.
            int notTriggerFilter = 0;
            if (messageName == "create") { notTriggerFilter = (int)SerializedRule.TriggerValue.OnUpdate; } else { notTriggerFilter = (int)SerializedRule.TriggerValue.OnCreate; }
            List<SerializedRule> rules = configuredRules.ActiveRules.Where(ddr => (ddr.SourceEntity == entity.LogicalName && ddr.Trigger != notTriggerFilter)).ToList();
            // The "N" format is 32 hex digits without hyphens, so IgnoreUsersList entries must be
            // written in that form to be recognised.
            String currentUserString = currentUserId.ToString("N");

            // OrderBy on a bool puts false first, so rules that block saving run before rules that
            // allow it. OrderBy is stable, so configured order is kept within each set.
            foreach (SerializedRule rule in rules.OrderBy(r => r.AllowSaveDuplicate))
            {
                // When the caller does not allow saving, only blocking rules are considered at
                // all.
                if (!allowSave && rule.AllowSaveDuplicate)
                {
                    continue;
                }

                if (processIgnoreUsersList && rule.IgnoreUsersList.Contains(currentUserString))
                {
                    continue;
                }

                var duplicateDetectionFields = rule.Fields.ToList();

                // ProcessRule returns null when the rule cannot be applied or finds nothing.
                // RemoveSuppressed also returns null when every match was stored as not a
                // duplicate, so the null check below covers both.
                var dupesFound = ProcessRule(entity, preImage, messageName, serviceFactory, currentUserId, orgService, dataNoLock, rule, duplicateDetectionFields);
                dupesFound = RemoveSuppressed(dupesFound, entity, rule, orgService);
                if (dupesFound != null)
                {
                    // Rules that stop the save are ordered first; the first one that matches ends the check.
                    if (!rule.AllowSaveDuplicate)
                    {
                        return dupesFound;
                    }

                    // Of the rules that allow saving, keep the result with the best score; a tie keeps the earlier rule.
                    int candidateScore = BestScore(dupesFound);
                    // Worked case: rule A scores 70 and is kept; rule B scores 90 and replaces it;
                    // rule C also scores 90 and does not, because only a strictly greater score
                    // wins.
                    if (requestManualReview == null || candidateScore > bestReviewScore)
                    {
                        requestManualReview = dupesFound;
                        bestReviewScore = candidateScore;
                    }
                }
            }

            // Null when no rule found anything; otherwise the best result from a rule that allows
            // saving.
            return requestManualReview;
        }

        /// <summary>
        /// The highest candidate score of a result, else its base score.
        /// </summary>
        private static int BestScore(DuplicateDetectionResult result)
        {
            // Null scores 0, so it loses to any real result.
            if (result == null)
            {
                return 0;
            }

            // Example: candidate scores {60, 80} with base score 50 give 80. With no per-candidate
            // scores the base score of 50 is used.
            if (result.ScoreByCandidate != null && result.ScoreByCandidate.Count > 0)
            {
                return result.ScoreByCandidate.Values.Max();
            }

            return result.BaseScore;
        }

        public DuplicateDetectionRule GetRule(DataContextNoLock dataNoLock, Guid ruleId)
        {
            // Returns null when no rule record has this id. Unset booleans become false,
            // EntityFilter becomes -1, and a blank view id becomes Guid.Empty. new Guid throws
            // FormatException if the stored view id is not a GUID.
            return dataNoLock.cow_duplicatedetectionruleSet.Where(ddr => ddr.cow_duplicatedetectionruleId == ruleId).Select(ddr => new DuplicateDetectionRule
            {
                DuplicateDetectionRuleId = ddr.cow_duplicatedetectionruleId.Value,
                Name = ddr.cow_name,
                TargetEntity = ddr.cow_TargetEntity,
                AllowSaveDuplicate = ddr.cow_AllowSaveDuplicate ?? false,
                IncludeInactive = ddr.cow_IncludeInactive ?? false,
                HighBar = ddr.cow_HighBar,
                ReviewBar = ddr.cow_ReviewBar,
                ResultViewId = string.IsNullOrWhiteSpace(ddr.cow_ResultViewId) ? Guid.Empty : new Guid(ddr.cow_ResultViewId),
                RunAsSystem = ddr.cow_RunAsSystem ?? false,
                RunAsUserId = ddr.cow_RunAsUserId,
                MetadataXml = ddr.cow_MetadataXML ?? "",
                LayoutXml = ddr.cow_LayoutXML ?? "",
                SourcePrimaryIdAttribute = ddr.cow_SourcePrimaryIdAttribute ?? "",
                PrimaryIdAttribute = ddr.cow_PrimaryIdAttribute ?? "",
                SourcePrimaryField = ddr.cow_SourcePrimaryField ?? "",
                TargetPrimaryField = ddr.cow_TargetPrimaryField ?? "",
                OrganizationOwned = ddr.cow_SourceOrganizationOwned ?? false,
                EntityFilter = ddr.cow_EntityFilter == null ? -1 : ddr.cow_EntityFilter.Value,
                SourceFilteringFetchXml = ddr.cow_FilteringFetchXML,
                TargetFilteringFetchXml = ddr.cow_TargetFilteringFetchXML
            }).FirstOrDefault();
        }

        /// <summary>
        /// Append one attribute to a fetch's column list, but only the first time that attribute
        /// appears - a letter-case difference is the same column.
        /// </summary>
        private static void AppendAttribute(StringBuilder builder, HashSet<string> alreadySelected, string attributeName)
        {
            // Blank names are skipped. Whether two names count as the same column depends on the
            // comparer of the set the caller passes; ProcessRule's set ignores letter case. The
            // name is written into the XML as given.
            if (string.IsNullOrWhiteSpace(attributeName)) { return; }
            if (!alreadySelected.Add(attributeName)) { return; }
            builder.AppendFormat("<attribute name='{0}' />{1}", attributeName, Environment.NewLine);
        }

        private DuplicateDetectionResult RemoveSuppressed(DuplicateDetectionResult result, Entity entity, SerializedRule rule, IOrganizationService orgServiceAsSystem)
        {
            // Each guard returns the result unchanged. Without result rows, a source record id, or
            // the target's id column and entity name, there is no pair key to look up.
            if (result == null || string.IsNullOrEmpty(result.ResultXml)) { return result; }
            if (entity == null || entity.Id == Guid.Empty) { return result; }
            if (string.IsNullOrWhiteSpace(rule.PrimaryIdAttribute) || string.IsNullOrWhiteSpace(rule.TargetEntity)) { return result; }

            // Each "result" element is one candidate row. Its id is read from the child element
            // named after the rule's primary id attribute.
            var resultXElement = System.Xml.Linq.XElement.Parse(result.ResultXml);
            var rows = resultXElement.Elements("result").ToList();
            if (rows.Count == 0) { return result; }

            // row -> key of the pair it forms with the source record
            var keyByRow = new Dictionary<System.Xml.Linq.XElement, string>();
            foreach (var row in rows)
            {
                var candidateId = row.Element(rule.PrimaryIdAttribute);
                if (candidateId == null) { continue; }
                // NotDuplicateKey.For can return null; such rows get no key and are never removed.
                var key = NotDuplicateKey.For(entity.LogicalName, entity.Id.ToString(), rule.TargetEntity, candidateId.Value);
                if (key != null) { keyByRow[row] = key; }
            }
            if (keyByRow.Count == 0) { return result; }

            // Built with the system service passed on the first call and then kept for this
            // instance.
            if (suppression == null)
            {
                suppression = new NotDuplicateSuppression(orgServiceAsSystem);
            }

            // Only read once there is a match to check.
            var suppressed = suppression.Suppressed(keyByRow.Values);
            if (suppressed.Count == 0) { return result; }

            var removedIds = new List<Guid>();
            // Rows are removed from the parsed XML, not from the dictionary, so iterating keyByRow
            // while removing is allowed. If an id fails to parse, its row is still removed, but
            // its per-candidate entries stay in the maps.
            foreach (var row in keyByRow)
            {
                if (suppressed.Contains(row.Value))
                {
                    var candidateId = row.Key.Element(rule.PrimaryIdAttribute);
                    Guid parsedId;
                    if (candidateId != null && Guid.TryParse(candidateId.Value, out parsedId))
                    {
                        removedIds.Add(parsedId);
                    }
                    row.Key.Remove();
                }
            }

            var remaining = resultXElement.Elements("result").ToList();
            // When every row was suppressed the rule counts as having no match, so FindDuplicates
            // moves on to the next rule.
            if (remaining.Count == 0) { return null; }

            // DupeCount becomes the number of rows left. Truncated and the scores are carried
            // over, less the removed candidates.
            return WithoutCandidates(result, resultXElement.ToString(), remaining.Count, removedIds);
        }

        /// <summary>
        /// A result rebuilt on fewer rows, with the per-candidate data of the removed records
        /// dropped as well.
        /// </summary>
        public static DuplicateDetectionResult WithoutCandidates(
            DuplicateDetectionResult result, string resultXml, int dupeCount, ICollection<Guid> removedIds)
        {
            // When nothing is removed, the new result shares the same dictionary instances as the
            // old one. Otherwise each map is copied without the removed ids.
            var matchedGroupByCandidate = result.MatchedGroupByCandidate;
            var scoreByCandidate = result.ScoreByCandidate;
            var breakdownByCandidate = result.BreakdownByCandidate;

            if (removedIds != null && removedIds.Count > 0)
            {
                if (matchedGroupByCandidate != null)
                {
                    matchedGroupByCandidate = matchedGroupByCandidate
                        .Where(g => !removedIds.Contains(g.Key)).ToDictionary(g => g.Key, g => g.Value);
                }
                if (scoreByCandidate != null)
                {
                    scoreByCandidate = scoreByCandidate
                        .Where(g => !removedIds.Contains(g.Key)).ToDictionary(g => g.Key, g => g.Value);
                }
                if (breakdownByCandidate != null)
                {
                    breakdownByCandidate = breakdownByCandidate
                        .Where(g => !removedIds.Contains(g.Key)).ToDictionary(g => g.Key, g => g.Value);
                }
            }

            return new DuplicateDetectionResult
            {
                LayoutXml = result.LayoutXml,
                ResultXml = resultXml,
                MetadataXml = result.MetadataXml,
                RuleMet = result.RuleMet,
                DupeCount = dupeCount,
                Truncated = result.Truncated,
                MatchedGroupByCandidate = matchedGroupByCandidate,
                BaseScore = result.BaseScore,
                ScoreByCandidate = scoreByCandidate,
                BaseBreakdown = result.BaseBreakdown,
                BreakdownByCandidate = breakdownByCandidate
            };
        }

        /// <summary>
        /// Keeps at most recordCount rows of a fetch result. Example: recordCount 50 with 51 rows
        /// returned drops the row at index 50, sets Truncated, and gives DupeCount 50. No rows
        /// gives null. With recordCount 1 no extra row is fetched, so Truncated comes only from
        /// alreadyTruncated.
        /// </summary>
        private static DuplicateDetectionResult BuildResult(
            SerializedRule rule, string fetchXmlResult, int recordCount, bool alreadyTruncated = false)
        {
            var resultXElement = System.Xml.Linq.XElement.Parse(fetchXmlResult);
            var results = resultXElement.Elements("result").ToList();
            if (results.Count == 0) { return null; }

            // alreadyTruncated carries a cap hit earlier, in candidate paging or the id list, into
            // the final result.
            var truncated = alreadyTruncated || results.Count > recordCount;
            var returnFetchXmlResult = fetchXmlResult;

            if (results.Count > recordCount)
            {
                for (var i = recordCount; i < results.Count; i++) { results[i].Remove(); }
                returnFetchXmlResult = resultXElement.ToString();
            }

            return new DuplicateDetectionResult
            {
                LayoutXml = rule.LayoutXml,
                ResultXml = returnFetchXmlResult,
                MetadataXml = rule.MetadataXml,
                RuleMet = rule,
                DupeCount = Math.Min(results.Count, recordCount),
                Truncated = truncated
            };
        }

        /// <summary>
        /// Applies one rule to one record. It builds the fetch, runs it as the rule's user, and
        /// checks rows in memory where the query cannot be exact. It returns a scored result or
        /// null. recordCount caps the rows returned. includeViewFields chooses between the view's
        /// columns and a fixed column set. filterTargetRecords limits candidates to given ids.
        /// maxCandidates replaces the paging ceiling.
        /// </summary>
        public DuplicateDetectionResult ProcessRule(Entity entity, Entity preImage, string messageName, IOrganizationServiceFactory serviceFactory, Guid currentUserId, IOrganizationService orgServiceAsSystem, DataContextNoLock dataNoLock, SerializedRule rule, List<DuplicateDetectionField> duplicateDetectionFields, int recordCount = 50, bool includeViewFields = true, bool noLockQuery = false, Guid[] filterTargetRecords = null, string additionalFilteringViewFetchXml = null, int? maxCandidates = null)
        {
            if (duplicateDetectionFields == null || duplicateDetectionFields.Count == 0)
            {
                return null;
            }

            // The source filter is checked with a system service. If the record falls outside it,
            // the rule does not apply.
            if (RecordIgnoredDueToSourceFiltering(serviceFactory.CreateOrganizationService(null), entity, rule.SourceFilteringFetchXml, rule.SourcePrimaryIdAttribute))
            {
                return null;
            }

            // Enrich writes the missing attributes into the same Entity instance it receives. The
            // caller's target therefore also gains the values copied from the pre-image.
            if (RecordShouldBeEnriched(messageName, rule))
            {
                entity = Enrich(orgServiceAsSystem, entity, preImage, rule);
            }

            //Set the user that the query should run as
            IOrganizationService orgServiceToRunAs = null;
            // The queries for candidates run under this service. Unless the rule runs as system,
            // the records the chosen user can read limit what is found.
            if (rule.RunAsSystem)
            {
                orgServiceToRunAs = serviceFactory.CreateOrganizationService(null);
            }
            else if (rule.RunAsUserId != null)
            {
                orgServiceToRunAs = serviceFactory.CreateOrganizationService(rule.RunAsUserId.Id);
            }
            else
            {
                orgServiceToRunAs = serviceFactory.CreateOrganizationService(currentUserId);
            }

            // Columns of the results view come first; AppendAttribute leaves out any repeated column.
            StringBuilder sbQueryViewFields = new StringBuilder();
            var alreadySelected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The primary id always comes first. RemoveSuppressed and BuildResultForCandidates
            // find each row by this column.
            AppendAttribute(sbQueryViewFields, alreadySelected, rule.PrimaryIdAttribute.ToLower());
            string sbStateCodeFieldDefault = "";
            // With view fields, the result carries the view's columns. Otherwise it carries a
            // fixed set: name, state, created and modified data, and owner when the rule is not
            // organisation-owned.
            if (includeViewFields)
            {
                foreach (string viewField in GetViewFields(rule.LayoutXml))
                {
                    AppendAttribute(sbQueryViewFields, alreadySelected, viewField);
                }
            }
            else
            {
                AppendAttribute(sbQueryViewFields, alreadySelected, rule.TargetPrimaryField.ToLower());
                // This text is exactly what AppendAttribute writes for statecode. The statecode
                // retry can therefore cut it out of the fetch with a plain Replace; in the
                // view-field case it stays empty and nothing is cut.
                sbStateCodeFieldDefault = string.Format("<attribute name='statecode' />{0}", Environment.NewLine);
                AppendAttribute(sbQueryViewFields, alreadySelected, "statecode");
                AppendAttribute(sbQueryViewFields, alreadySelected, "createdon");
                AppendAttribute(sbQueryViewFields, alreadySelected, "createdby");
                AppendAttribute(sbQueryViewFields, alreadySelected, "modifiedon");
                if (!rule.OrganizationOwned) { AppendAttribute(sbQueryViewFields, alreadySelected, "ownerid"); }
            }

            // Example: match groups 0, 0 and 1 give two distinct groups, so the rule has
            // alternatives.
            bool ruleHasAlternatives = duplicateDetectionFields.Select(f => f.MatchGroup).Distinct().Count() > 1;

            // Fields that are re-checked in memory need their values in the result
            foreach (DuplicateDetectionField field in duplicateDetectionFields.Where(f => (f.TextComparison != -1 || ruleHasAlternatives)
                && (ruleHasAlternatives
                    || f.TextComparison == (int)WordComparisonMethod.Similar
                    || f.TextComparison == (int)WordComparisonMethod.TwoWords
                    || !string.IsNullOrEmpty(f.IgnoreWords)
                    || f.RemoveWhiteSpace)))
            {
                if (string.IsNullOrWhiteSpace(field.TargetField)) { continue; }
                AppendAttribute(sbQueryViewFields, alreadySelected, field.TargetField.ToLower());
                if (!string.IsNullOrWhiteSpace(field.TargetAlternateField))
                {
                    AppendAttribute(sbQueryViewFields, alreadySelected, field.TargetAlternateField.ToLower());
                }
            }

            //Restrict results to records in view
            StringBuilder sbFilterTargetRecords = new StringBuilder();
            // The ids are written in "B" format, with braces, inside one "in" condition on the
            // target's primary id.
            if (filterTargetRecords != null && filterTargetRecords.Length > 0)
            {
                sbFilterTargetRecords.Append("<condition attribute='" + rule.PrimaryIdAttribute + "' operator='in'>");
                foreach (var f in filterTargetRecords)
                {
                    sbFilterTargetRecords.Append("<value>" + f.ToString("B") + "</value>" + Environment.NewLine);
                }
                sbFilterTargetRecords.Append("</condition>" + Environment.NewLine);
            }

            //Start building the criteria for comparisons
            StringBuilder sbQueryCriteria = new StringBuilder();

            // The source record's stored alternate column is only a column of the target entity
            // when source and target are the same entity.
            bool sameEntities = string.Equals(rule.SourceEntity, rule.TargetEntity, StringComparison.OrdinalIgnoreCase);

            //Get pre-image if needed
            if (preImage == null)
            {
                // When no pre-image was supplied, one read fetches the source fields missing from
                // the entity. For same-entity rules it also fetches stored alternate columns. If
                // nothing is missing, preImage stays null and every value comes from the entity.
                ColumnSet columns = new ColumnSet();
                foreach (var field in duplicateDetectionFields)
                {
                    if (!entity.Attributes.ContainsKey(field.SourceField))
                    {
                        columns.AddColumn(field.SourceField);
                    }
                    if (sameEntities && entity.Id != Guid.Empty && !string.IsNullOrWhiteSpace(field.TargetAlternateField)
                        && !entity.Attributes.ContainsKey(field.TargetAlternateField) && !columns.Columns.Contains(field.TargetAlternateField))
                    {
                        columns.AddColumn(field.TargetAlternateField);
                    }
                }

                if (columns.Columns.Count > 0)
                {
                    preImage = orgServiceAsSystem.Retrieve(entity.LogicalName, entity.Id, columns);
                }
            }

            // fieldsForMatch and usableGroupKeys grow together, one entry per group that produced
            // conditions. normalisedSourceValues collects fields whose registration number
            // validated, for scoring.
            var fieldsForMatch = new List<string>();
            var usableGroupKeys = new List<int>();
            var normalisedSourceValues = new HashSet<DuplicateDetectionField>();
            // Groups run in key order. Each group becomes an AND of its fields' conditions, and
            // any field that cannot take part drops its whole group while the other groups go on.
            foreach (var group in duplicateDetectionFields.GroupBy(f => f.MatchGroup).OrderBy(g => g.Key))
            {
                var fieldQuery = new StringBuilder();
                bool andGroup = true;
                bool anyFieldInGroup = false;

                foreach (var field in group)
                {
                    // Compared with the length after the branches, to tell whether this field
                    // added any condition.
                    var priorLength = fieldQuery.Length;
                    string sourceValue = "";

                    // The helpers get a copy, so nothing done to the array here reaches the
                    // field's own list.
                    string[] ignoreWordsArray = (string[])field.IgnoreWordsArray.Clone();

                    //Get value from target entity
                    if (entity.Attributes.ContainsKey(field.SourceField))
                    {
                        // GetAttributeValueAsString returns null for a stored null. The blank
                        // checks below treat that the same as an empty string.
                        sourceValue = GetAttributeValueAsString(orgServiceAsSystem, entity, field.FieldType, field.SourceField, field.CompareLookupsAsText, field.DateTimeBehavior);
                    }
                    else if (preImage.Attributes.ContainsKey(field.SourceField))
                    {
                        sourceValue = GetAttributeValueAsString(orgServiceAsSystem, preImage, field.FieldType, field.SourceField, field.CompareLookupsAsText, field.DateTimeBehavior);
                    }

                    // A registration number that validates is scored on its normalised form
                    if (field.IsGeneratedKey && field.GeneratedKeyType == MatchKeyEncoder.RegistrationNumber
                        && !string.IsNullOrWhiteSpace(sourceValue)
                        && MatchKeyTransforms.RegistrationNumber(sourceValue, field.GeneratedKeyRegion).Validated)
                    {
                        normalisedSourceValues.Add(field);
                    }

                    // Example: a group of email and phone where email is empty and blanks are not
                    // compared is dropped. A second group on name is still used.
                    if (string.IsNullOrWhiteSpace(sourceValue) && !field.CompareBlankValues)
                    {
                        andGroup = false;
                        break;
                    }

                    // A blank text value matches targets that are null or empty. Other types can
                    // only be tested for null, as the trailing note explains.
                    if (string.IsNullOrWhiteSpace(sourceValue) && field.CompareBlankValues)
                    {
                        if (field.FieldType == (int)FieldTypes.Text)
                        {
                            fieldQuery.Append("<filter type='or'>" + Environment.NewLine);
                            fieldQuery.Append("<condition attribute='" + field.TargetField + "' operator='null' />" + Environment.NewLine);
                            fieldQuery.Append("<condition attribute='" + field.TargetField + "' operator='eq' value='' />" + Environment.NewLine);
                            fieldQuery.Append("</filter>" + Environment.NewLine);
                        }
                        else
                        {
                            fieldQuery.Append("<condition attribute='" + field.TargetField + "' operator='null' />" + Environment.NewLine); //Can't use operator='eq' value='' as not valid for Money, DateTime, Lookup, or OptionSet
                        }
                    }
                    else if (
                        (field.FieldType == (int)FieldTypes.Text)
                        || (field.FieldType == (int)FieldTypes.Lookup && field.CompareLookupsAsText)
                    )
                    {
                        // With no comparison method set (-1), a non-blank text field adds no
                        // condition here, and the check after the branches drops its group.
                        if (field.TextComparison != -1)
                        {
                            //Get comparison modifiers
                            string addWhereClause = "";
                            // A lookup compared as text is matched on its name column. For
                            // example, "primarycontactid" becomes "primarycontactidname".
                            if (field.FieldType == (int)FieldTypes.Lookup) { addWhereClause += "name"; }

                            // && binds tighter than ||. This branch runs for TwoWords, for
                            // Similar, or when there are no ignore words and white space is kept.
                            // Other cases use the character pattern in the else branch.
                            if (ignoreWordsArray.Length == 0 && !field.RemoveWhiteSpace || field.TextComparison == (int)WordComparisonMethod.TwoWords || field.TextComparison == (int)WordComparisonMethod.Similar)
                            {
                                // The blocking prefixes are built from the untrimmed original
                                // value, before any trimming or white-space removal.
                                string alternateValue = sourceValue;

                                if (field.TrimText) { sourceValue = sourceValue.Trim(); }
                                // TwoWords keeps its spaces because it needs word boundaries to
                                // build word pairs.
                                if (field.RemoveWhiteSpace && field.TextComparison != (int)WordComparisonMethod.TwoWords) { sourceValue = Regex.Replace(sourceValue, @"\s+", ""); }

                                if (field.TextComparison == (int)WordComparisonMethod.Similar)
                                {
                                    // Blocking conditions on the generated key columns; the scoring pass decides the match
                                    var blockingConditions = new List<string>();
                                    foreach (BlockingKeyInfo blockingKey in field.AllBlockingKeys())
                                    {
                                        // The synonym book is read here, which triggers any
                                        // pending load.
                                        string[] prefixes = MatchKeyEncoder.BlockingPrefixes(blockingKey, alternateValue, Synonyms);
                                        if (prefixes.Length > 0 && !string.IsNullOrWhiteSpace(blockingKey.Column))
                                        {
                                            var blockingColumns = new List<string> { blockingKey.Column };
                                            if (!string.IsNullOrWhiteSpace(blockingKey.AlternateColumn))
                                            {
                                                blockingColumns.Add(blockingKey.AlternateColumn);
                                            }
                                            foreach (var column in blockingColumns)
                                            {
                                                foreach (var prefix in prefixes)
                                                {
                                                    // LikeEscaping neutralises the value's LIKE
                                                    // wildcards first, and SecurityElement.Escape then
                                                    // makes it fit inside the XML attribute. Each
                                                    // column-and-prefix pair adds one OR branch, so a
                                                    // row matching any prefix on either column is a
                                                    // candidate.
                                                    blockingConditions.Add("<condition attribute='" + column + "' operator='like' value='" + SecurityElement.Escape(LikeEscaping.ForLike(prefix)) + "%' />" + Environment.NewLine);
                                                }
                                            }
                                        }
                                    }

                                    if (blockingConditions.Count > 0)
                                    {
                                        fieldQuery.Append("<filter type='or'>" + Environment.NewLine);
                                        foreach (var condition in blockingConditions)
                                        {
                                            fieldQuery.Append(condition);
                                        }
                                        fieldQuery.Append("</filter>" + Environment.NewLine);
                                    }
                                }
                                else if (field.TextComparison == (int)WordComparisonMethod.FirstWord && field.TextComparisonN > 0)
                                {
                                    //Compare first N chars
                                    if (field.TextComparisonN <= sourceValue.Length)
                                    {
                                        sourceValue = SafeSubstring(sourceValue, 0, field.TextComparisonN);
                                        fieldQuery.Append("<condition attribute='" + field.TargetField + addWhereClause + "' operator='like' value='" + SecurityElement.Escape(LikeEscaping.ForLike(sourceValue)) + "%' />" + Environment.NewLine);
                                    }
                                    else
                                    {
                                        fieldQuery.Append("<condition attribute='" + field.TargetField + addWhereClause + "' operator='eq' value='" + SecurityElement.Escape(sourceValue) + "' />" + Environment.NewLine);
                                    }
                                }
                                else if (field.TextComparison == (int)WordComparisonMethod.LastWord && field.TextComparisonN > 0)
                                {
                                    //Compare last N chars
                                    if (field.TextComparisonN <= sourceValue.Length)
                                    {
                                        // Example with N=3: "Smithson" keeps "son" and becomes
                                        // like '%son'. SafeSubstring takes a count, and asking for
                                        // more than is left is harmless.
                                        sourceValue = SafeSubstring(sourceValue, sourceValue.Length - field.TextComparisonN, sourceValue.Length);
                                        fieldQuery.Append("<condition attribute='" + field.TargetField + addWhereClause + "' operator='like' value='%" + SecurityElement.Escape(LikeEscaping.ForLike(sourceValue)) + "' />" + Environment.NewLine);
                                    }
                                    else
                                    {
                                        fieldQuery.Append("<condition attribute='" + field.TargetField + addWhereClause + "' operator='eq' value='" + SecurityElement.Escape(sourceValue) + "' />" + Environment.NewLine);
                                    }
                                }
                                else if (field.TextComparison == (int)WordComparisonMethod.Contains)
                                {
                                    fieldQuery.Append("<condition attribute='" + field.TargetField + addWhereClause + "' operator='like' value='%" + SecurityElement.Escape(LikeEscaping.ForLike(sourceValue)) + "%' />" + Environment.NewLine);
                                }
                                else if (field.TextComparison == (int)WordComparisonMethod.TwoWords)
                                {
                                    // Both words of any pair in any order; the in-memory check confirms them
                                    TwoWordCombination[] wordCombinations = WordCombinator.Build2WordCombinations(sourceValue, ignoreWordsArray, 10);
                                    if (wordCombinations.Length > 0)
                                    {
                                        fieldQuery.Append("<filter type='or'>" + Environment.NewLine);
                                        foreach (var combination in wordCombinations)
                                        {
                                            fieldQuery.Append("<filter>" + Environment.NewLine);
                                            fieldQuery.Append("<condition attribute='" + field.TargetField + addWhereClause + "' operator='like' value='%" + SecurityElement.Escape(LikeEscaping.ForLike(combination.Word1)) + "%' />" + Environment.NewLine);
                                            fieldQuery.Append("<condition attribute='" + field.TargetField + addWhereClause + "' operator='like' value='%" + SecurityElement.Escape(LikeEscaping.ForLike(combination.Word2)) + "%' />" + Environment.NewLine);
                                            fieldQuery.Append("</filter>" + Environment.NewLine);
                                        }
                                        fieldQuery.Append("</filter>" + Environment.NewLine);
                                    }
                                    else
                                    {
                                        andGroup = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    //Compare entire string - or the alternate key value where one is available
                                    var alternateString = ReadAlternateKey(entity, preImage, field.SourceField, sameEntities ? field.TargetAlternateField : null);

                                    var alternateField = field.TargetAlternateField;

                                    var mainCondition = "<condition attribute='" + field.TargetField + addWhereClause + "' operator='eq' value='" + SecurityElement.Escape(sourceValue) + "' />" + Environment.NewLine;

                                    var addAlternateKey = "";
                                    // A target matches when any of these is true. Its field equals
                                    // the source value. Its alternate column equals the source
                                    // value. Its field or alternate column equals the source's
                                    // alternate value.
                                    if (!string.IsNullOrWhiteSpace(alternateField) && !string.IsNullOrEmpty(sourceValue))
                                    {
                                        addAlternateKey = "<condition attribute='" + alternateField + "' operator='eq' value='" + SecurityElement.Escape(sourceValue) + "' />" + Environment.NewLine;
                                    }

                                    var addAlternateKeyValue = "";

                                    if (!string.IsNullOrEmpty(alternateString))
                                    {
                                        addAlternateKeyValue = "<condition attribute='" + field.TargetField + addWhereClause + "' operator='eq' value='" + SecurityElement.Escape(alternateString) + "' />" + Environment.NewLine;

                                        if (!string.IsNullOrWhiteSpace(alternateField))
                                        {
                                            addAlternateKeyValue += "<condition attribute='" + alternateField + "' operator='eq' value='" + SecurityElement.Escape(alternateString) + "' />" + Environment.NewLine;
                                        }
                                    }

                                    // Any of these conditions is a match
                                    var alternates = new List<string>();
                                    if (!string.IsNullOrWhiteSpace(addAlternateKey)) { alternates.Add(addAlternateKey); }
                                    if (!string.IsNullOrEmpty(addAlternateKeyValue)) { alternates.Add(addAlternateKeyValue); }

                                    if (alternates.Count == 0)
                                    {
                                        fieldQuery.Append(mainCondition);
                                    }
                                    else
                                    {
                                        fieldQuery.Append("<filter type='or'>" + Environment.NewLine);
                                        fieldQuery.Append(mainCondition);
                                        foreach (var alt in alternates)
                                        {
                                            fieldQuery.Append(alt);
                                        }
                                        fieldQuery.Append("</filter>" + Environment.NewLine);
                                    }
                                }
                            }
                            else
                            {
                                //Compare contains in any 'order'
                                var remainingText = sourceValue;
                                // Ignore words are removed before the pattern is built. A value
                                // with nothing left drops the group, because an all-wildcard
                                // pattern would match every row.
                                if (remainingText == null) { remainingText = ""; }
                                var likeValue = new StringBuilder();
                                remainingText = RemoveIgnoreWords(remainingText, ignoreWordsArray);
                                if (!remainingText.Any(c => !Char.IsWhiteSpace(c)))
                                {
                                    andGroup = false;
                                    break;
                                }

                                // The first or last N characters are applied after removing ignore
                                // words and, if asked, white space.
                                var searchString = field.RemoveWhiteSpace ? new string(remainingText.Where(c => !Char.IsWhiteSpace(c)).ToArray()) : remainingText;
                                var cap = field.TextComparisonN;
                                if (cap > 0 && field.TextComparison == (int)WordComparisonMethod.FirstWord && searchString.Length > cap)
                                {
                                    searchString = searchString.Substring(0, cap);
                                }
                                else if (cap > 0 && field.TextComparison == (int)WordComparisonMethod.LastWord && searchString.Length > cap)
                                {
                                    searchString = searchString.Substring(searchString.Length - cap);
                                }

                                // Each non-space character is separated by %. Example: "Acme Ltd"
                                // with "Ltd" ignored gives '%A%c%m%e%'. That matches any value
                                // holding those letters in that order, so the in-memory check then
                                // confirms the match.
                                likeValue.Append("%");
                                foreach (var c in searchString.Where(c => !Char.IsWhiteSpace(c)))
                                {
                                    likeValue.Append(LikeEscaping.ForLike(c.ToString()));
                                    likeValue.Append("%");
                                }
                                fieldQuery.Append("<condition attribute='" + field.TargetField + addWhereClause + "' operator='like' value='" + SecurityElement.Escape(likeValue.ToString()) + "' />" + Environment.NewLine);
                            }
                        }
                    }
                    else
                    {
                        // Not a text comparison: the exact stored value
                        fieldQuery.Append("<condition attribute='" + field.TargetField + "' operator='eq' value='" + SecurityElement.Escape(sourceValue) + "' />" + Environment.NewLine);
                    }

                    // Nothing was added for this field. Any field but a Similar one drops the
                    // group, because the query could not select on it.
                    if (fieldQuery.Length == priorLength)
                    {
                        if (field.TextComparison == (int)WordComparisonMethod.Similar)
                        {
                            // Without blocking conditions the similarity is judged in memory only
                            continue;
                        }

                        andGroup = false;
                        break;
                    }

                    anyFieldInGroup = true;
                }

                // A group made only of Similar fields without blocking prefixes adds no condition,
                // so it is dropped rather than matching every row.
                if (andGroup && !anyFieldInGroup)
                {
                    andGroup = false;
                }

                if (andGroup)
                {
                    fieldsForMatch.Add(fieldQuery.ToString());
                    usableGroupKeys.Add(group.Key);
                }

            }

            if (fieldsForMatch.Count == 0) { return null; }

            // Scores and per-field points are computed only for groups that made it into the
            // query.
            Dictionary<int, int> groupScores = MatchScoring.ScoresByGroup(duplicateDetectionFields, usableGroupKeys, normalisedSourceValues);

            Dictionary<int, MatchBreakdownField[]> fieldPoints = MatchBreakdownBuilder.FieldPoints(
                duplicateDetectionFields, usableGroupKeys, normalisedSourceValues, ComparisonName);

            // Per record, the alternative groups whose fields all matched
            Dictionary<Guid, List<int>> satisfiedGroupsByCandidate = ruleHasAlternatives ? new Dictionary<Guid, List<int>>() : null;

            // The best group score stands for the rule as a whole; 0 when there are no scores.
            int ruleBestCorrespondence = groupScores.Count == 0 ? 0 : groupScores.Values.Max();

            // A single group's conditions go straight into the outer AND filter. Several groups
            // are each wrapped in an AND and joined by one OR.
            if (fieldsForMatch.Count == 1)
            {
                sbQueryCriteria.Append(fieldsForMatch[0]);
            }
            else
            {
                //NOTE: Ands and ors will join inline
                sbQueryCriteria.Append("<filter type='or'>" + Environment.NewLine);
                foreach (string fieldQuery in fieldsForMatch)
                {
                    sbQueryCriteria.Append("<filter type='and'>" + Environment.NewLine);
                    sbQueryCriteria.Append(fieldQuery);
                    sbQueryCriteria.Append("</filter>" + Environment.NewLine);
                }
                sbQueryCriteria.Append("</filter>" + Environment.NewLine);
            }

            //Set state condition
            string sbStateCodeFieldActive = "";
            if (!rule.IncludeInactive)
            {
                // This text is kept so the statecode retry can strip it out of the fetch.
                sbStateCodeFieldActive = string.Format("<condition attribute='statecode' operator='eq' value='0' />{0}", Environment.NewLine);
                sbQueryCriteria.Append(sbStateCodeFieldActive);
            }

            //Set update / ignore same entity
            if (messageName == "update")
            {
                // On update the record itself is always excluded by id, whatever the id attribute
                // names are.
                sbQueryCriteria.AppendFormat("<condition attribute='{0}' operator='ne' value='{1}' />{2}", rule.PrimaryIdAttribute, entity.Id.ToString("N"), Environment.NewLine);
            }

            //fetch more so can find if there are more records than requested
            int fetchCount = recordCount > 1 ? recordCount + 1 : recordCount;

            //Add in any target filtering
            string targetFilterWhereClause = "";
            if (!string.IsNullOrWhiteSpace(rule.TargetFilteringFetchXml))
            {
                // Only the first filter of the stored fetch is taken, and it is ANDed with the
                // match criteria. An unreadable fetch adds nothing.
                targetFilterWhereClause = GetFilterFromFetch(rule.TargetFilteringFetchXml);
            }

            string additionalFilteringViewWhereClause = "";
            if (additionalFilteringViewFetchXml != null)
            {
                additionalFilteringViewWhereClause = GetFilterFromFetch(additionalFilteringViewFetchXml);
            }

            // A self-match is excluded by the source record's own key, when it is the target's key too
            string excludeSelfCondition = rule.SourcePrimaryIdAttribute == rule.PrimaryIdAttribute
                ? "<condition attribute='" + rule.SourcePrimaryIdAttribute + "' operator='ne' value='" + SecurityElement.Escape(entity.Id.ToString("N")) + "' />"
                : "";

            // The placeholders are: top, the no-lock flag, the target entity, the columns, then
            // the self-exclusion, the id restriction, the match criteria, the target filter and
            // the view filter, all inside one AND.
            string fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' top='{0}' {1}>
                                  <entity name='{2}'>
                                    {3}
                                    <filter type='and'>
                                      {4}  
                                      {5}
                                      {6}
                                      {7}
                                      {8}
                                    </filter>
                                  </entity>
                                </fetch>"
                                  , fetchCount, noLockQuery ? "no-lock='true'" : ""
                                  , rule.TargetEntity
                                  , sbQueryViewFields.ToString()
                                  , excludeSelfCondition
                                  , sbFilterTargetRecords.ToString()
                                  , sbQueryCriteria.ToString()
                                  , targetFilterWhereClause
                                  , additionalFilteringViewWhereClause
                                  );

            ExecuteFetchResponse response = null;

            List<Entity> dupes = null;
            bool candidatesWereCapped = false;

            // The alternative group each record was matched by, for rules with alternatives
            Dictionary<Guid, int> matchedGroupByCandidate = ruleHasAlternatives
                ? new Dictionary<Guid, int>()
                : null;

            // A single-alternative rule of plain comparisons is decided by the query alone
            bool queryIsExact = !ruleHasAlternatives && duplicateDetectionFields.All(f =>
                f.IgnoreWordsArray.Length == 0
                && !f.RemoveWhiteSpace
                && f.TextComparison != (int)WordComparisonMethod.TwoWords
                && f.TextComparison != (int)WordComparisonMethod.Similar);

            try
            {
                // The exact route lets the platform apply top and returns XML directly. The other
                // route converts the fetch to a QueryExpression and clears TopCount so paging can
                // read past it. Reaching the ceiling sets candidatesWereCapped.
                if (queryIsExact)
                {
                    var request = new ExecuteFetchRequest() { FetchXml = fetchXml };
                    response = orgServiceToRunAs.Execute(request) as ExecuteFetchResponse;
                }
                else
                {
                    QueryExpression queryFromFetch = Common.FetchXmlToQuery(orgServiceAsSystem, fetchXml);
                    queryFromFetch.TopCount = null;
                    dupes = GetAllWithPaging(queryFromFetch, orgServiceToRunAs, maxCandidates ?? SlowRouteCandidateCeiling);
                    candidatesWereCapped = dupes.Count >= (maxCandidates ?? SlowRouteCandidateCeiling);
                }
            }
            catch (Exception ex)
            {
                // An error mentioning statecode is read as the target having no such column. Both
                // statecode fragments are stripped and the query is run once more. A failure on
                // that retry, or any other error, reaches the caller.
                if (ex.Message.Contains("statecode"))
                {
                    //Remove state fields as that might be the problem
                    if (!string.IsNullOrWhiteSpace(fetchXml) && !string.IsNullOrWhiteSpace(sbStateCodeFieldActive))
                    {
                        fetchXml = fetchXml.Replace(sbStateCodeFieldActive, "");
                    }
                    if (!string.IsNullOrWhiteSpace(fetchXml) && !string.IsNullOrWhiteSpace(sbStateCodeFieldDefault))
                    {
                        fetchXml = fetchXml.Replace(sbStateCodeFieldDefault, "");
                    }

                    if (queryIsExact)
                    {
                        var request = new ExecuteFetchRequest() { FetchXml = fetchXml };
                        response = orgServiceToRunAs.Execute(request) as ExecuteFetchResponse;
                    }
                    else
                    {
                        QueryExpression queryFromFetch = Common.FetchXmlToQuery(orgServiceAsSystem, fetchXml);
                        queryFromFetch.TopCount = null;
                        dupes = GetAllWithPaging(queryFromFetch, orgServiceToRunAs, maxCandidates ?? SlowRouteCandidateCeiling);
                        candidatesWereCapped = dupes.Count >= (maxCandidates ?? SlowRouteCandidateCeiling);
                    }
                }
                else //Rethrow
                {
                    throw;
                }
            }

            if (queryIsExact)
            {
                // No per-candidate scores here: every row met the single group, so the base score
                // and its breakdown describe them all.
                if (response != null && !string.IsNullOrWhiteSpace(response.FetchXmlResult))
                {
                    DuplicateDetectionResult directResult = BuildResult(rule, response.FetchXmlResult, recordCount);
                    if (directResult != null)
                    {
                        directResult.BaseScore = ruleBestCorrespondence;
                        directResult.BaseBreakdown = SingleAlternativeBreakdown(
                            groupScores, duplicateDetectionFields, fieldPoints, usableGroupKeys);
                        return directResult;
                    }
                }
            }
            else if (duplicateDetectionFields.All(f => f.TextComparison == (int)WordComparisonMethod.TwoWords))
            {
                // Both words of a pair, in any order, confirmed on the returned candidates
                var rows = dupes ?? new List<Entity>();
                rows = FilterByMatchGroups(
                    orgServiceAsSystem, entity, preImage, rows, duplicateDetectionFields, usableGroupKeys, matchedGroupByCandidate, satisfiedGroupsByCandidate);

                DuplicateDetectionResult result = BuildResultForCandidates(
                    rule, rows, fetchCount, noLockQuery, sbQueryViewFields, orgServiceToRunAs, recordCount, candidatesWereCapped, matchedGroupByCandidate);

                if (result != null)
                {
                    ApplyScores(result, ruleBestCorrespondence, groupScores, matchedGroupByCandidate, duplicateDetectionFields, satisfiedGroupsByCandidate, fieldPoints, usableGroupKeys);
                    return result;
                }
            }
            else
            {
                //Match the candidate set significantly better using the RETURNED candidates
                var rows = dupes ?? new List<Entity>();
                // Rows that fail the recheck are dropped here, before the id list is built. A rule
                // whose rows all fail returns null.
                rows = FilterByMatchGroups(
                    orgServiceAsSystem, entity, preImage, rows, duplicateDetectionFields, usableGroupKeys, matchedGroupByCandidate, satisfiedGroupsByCandidate);

                DuplicateDetectionResult result = BuildResultForCandidates(
                    rule, rows, fetchCount, noLockQuery, sbQueryViewFields, orgServiceToRunAs, recordCount, candidatesWereCapped, matchedGroupByCandidate);

                if (result != null)
                {
                    ApplyScores(result, ruleBestCorrespondence, groupScores, matchedGroupByCandidate, duplicateDetectionFields, satisfiedGroupsByCandidate, fieldPoints, usableGroupKeys);
                    return result;
                }
            }

            // Reached when no row survived, or when the exact query returned nothing.
            return null;//Nothing to see here
        }

        private List<Entity> FilterByMatchGroups(IOrganizationService orgServiceAsSystem, Entity entity, Entity preImage, List<Entity> dupes, List<DuplicateDetectionField> duplicateDetectionFields, List<int> usableGroupKeys, Dictionary<Guid, int> matchedGroupByCandidate = null, Dictionary<Guid, List<int>> satisfiedGroupsByCandidate = null)
        {
            // Only groups that produced query conditions are checked, in key order, so the first
            // group met is the lowest key.
            var groups = duplicateDetectionFields
                .Where(f => usableGroupKeys.Contains(f.MatchGroup))
                .GroupBy(f => f.MatchGroup)
                .OrderBy(g => g.Key)
                .Select(g => g.ToArray())
                .ToList();

            if (groups.Count == 0) { return new List<Entity>(); }

            // With several alternative groups a record is kept when it satisfies any one of them in full.
            bool satisfiedTrackingNeeded = groups.Count > 1;

            // Taken over all fields, including those in dropped groups.
            bool queryNeedsInMemoryCheck = duplicateDetectionFields.Any(NeedsInMemoryCheck);

            // Nothing to verify or track: every result of the query is a match.
            if (groups.Count == 1 && matchedGroupByCandidate == null && !queryNeedsInMemoryCheck) { return dupes; }

            List<Entity> keptDupes = new List<Entity>();

            foreach (var dupe in dupes)
            {
                bool dupeMatched = false;

                foreach (var group in groups)
                {
                    bool andGroupMatched = true;
                    foreach (var field in group)
                    {
                        // With one group, only fields the query could not express are checked; the
                        // rest were enforced by the query. With several groups every field is
                        // checked, because the OR query does not say which group a row met.
                        if (!satisfiedTrackingNeeded && !NeedsInMemoryCheck(field)) { continue; }

                        // A blank value held nothing to compare against: the null condition above carried it
                        if (field.FieldType == (int)FieldTypes.Text && field.TextComparison == -1) { continue; }

                        if (!FieldMatchesInMemory(orgServiceAsSystem, entity, preImage, dupe, field))
                        {
                            andGroupMatched = false;
                            break;
                        }
                    }

                    if (andGroupMatched)
                    {
                        // A row meeting several groups is kept once.
                        if (!dupeMatched)
                        {
                            keptDupes.Add(dupe);
                            dupeMatched = true;
                        }

                        // Example: a row meeting groups 1 and 2 is recorded as matched by group 1,
                        // and its satisfied list becomes [1, 2].
                        if (matchedGroupByCandidate != null && !matchedGroupByCandidate.ContainsKey(dupe.Id))
                        {
                            matchedGroupByCandidate[dupe.Id] = GroupKeyOf(group);
                        }

                        // Without satisfied tracking there is no need to test later groups for
                        // this row.
                        if (satisfiedGroupsByCandidate == null) { break; }
                        List<int> satisfied;
                        if (!satisfiedGroupsByCandidate.TryGetValue(dupe.Id, out satisfied))
                        {
                            satisfied = new List<int>();
                            satisfiedGroupsByCandidate[dupe.Id] = satisfied;
                        }
                        satisfied.Add(GroupKeyOf(group));
                    }
                }
            }

            return keptDupes;
        }

        /// <summary>
        /// The comparisons of one match group, in words.
        /// </summary>
        public static string DescribeMatchGroup(List<DuplicateDetectionField> fields, int matchGroup)
        {
            if (fields == null) { return null; }
            // Example: an email field compared exactly and a name field at 90 in group 2 give
            // "emailaddress1 (exact) and name (at least 90% alike)". Null when the group has no
            // fields with a target.
            var parts = fields
                .Where(f => f.MatchGroup == matchGroup && !string.IsNullOrWhiteSpace(f.TargetField))
                .Select(f => f.TargetField + " (" + ComparisonName(f) + ")")
                .ToArray();
            return parts.Length > 0 ? string.Join(" and ", parts) : null;
        }

        private static string ComparisonName(DuplicateDetectionField field)
        {
            return !string.IsNullOrEmpty(field.IgnoreWords)
                ? ComparisonLabel(field) + ", ignoring some words"
                : ComparisonLabel(field);
        }

        /// <summary>
        /// The bar at which the similarity comparison holds: the rule's own value when it is
        /// between 1 and 100, else the default.
        /// </summary>
        public static int SimilarThreshold(DuplicateDetectionField field)
        {
            // Example: N = 70 gives 70, while N = 0 or 150 gives the default of 85.
            return field != null && field.TextComparisonN > 0 && field.TextComparisonN <= 100
                ? field.TextComparisonN
                : DefaultSimilarThreshold;
        }

        private static string ComparisonLabel(DuplicateDetectionField field)
        {
            switch (field.TextComparison)
            {
                case (int)WordComparisonMethod.EntireString: return "exact";
                case (int)WordComparisonMethod.FirstWord: return "first " + field.TextComparisonN + " characters";
                case (int)WordComparisonMethod.LastWord: return "last " + field.TextComparisonN + " characters";
                case (int)WordComparisonMethod.Contains: return "contains";
                case (int)WordComparisonMethod.TwoWords: return "two words in any order";
                case (int)WordComparisonMethod.Similar: return "at least " + SimilarThreshold(field) + "% alike";
                // Includes -1, shown as "comparison -1".
                default: return "comparison " + field.TextComparison;
            }
        }

        private static int GroupKeyOf(DuplicateDetectionField[] group)
        {
            // An empty group reports key 0.
            return group.Length == 0 ? 0 : group[0].MatchGroup;
        }

        private static bool NeedsInMemoryCheck(DuplicateDetectionField field)
        {
            // Comparisons the query cannot express exactly are re-checked on the returned records
            return field.TextComparison == (int)WordComparisonMethod.Similar
                || field.TextComparison == (int)WordComparisonMethod.TwoWords
                || (field.TextComparison != -1 && !string.IsNullOrEmpty(field.IgnoreWords))
                || (field.TextComparison != -1 && field.RemoveWhiteSpace);
        }

        /// <summary>
        /// The alternate key value of the source record: the generated alternate column when
        /// present, else the stored alternate column.
        /// </summary>
        private static string ReadAlternateKey(Entity entity, Entity preImage, string sourceField, string storedAlternateColumn)
        {
            // A value under the source field's name with the "__dqa_alt" suffix takes precedence.
            // It is looked up on the entity first, then on the pre-image.
            var localKey = sourceField + "__dqa_alt";
            if (entity != null && entity.Attributes.ContainsKey(localKey)) { return entity[localKey] as string; }
            if (preImage != null && preImage.Attributes.ContainsKey(localKey)) { return preImage[localKey] as string; }

            // The stored column is passed only when source and target are the same entity. A
            // non-string value reads as null through "as string".
            if (!string.IsNullOrWhiteSpace(storedAlternateColumn) && entity != null && entity.Attributes.ContainsKey(storedAlternateColumn))
            {
                return entity[storedAlternateColumn] as string;
            }
            if (!string.IsNullOrWhiteSpace(storedAlternateColumn) && preImage != null && preImage.Attributes.ContainsKey(storedAlternateColumn))
            {
                return preImage[storedAlternateColumn] as string;
            }

            return null;
        }

        /// <summary>
        /// The value the query matched on the source side: the updated entity where it carries the
        /// attribute, else the pre-image.
        /// </summary>
        private string ReadSourceValue(IOrganizationService orgServiceAsSystem, Entity entity, Entity preImage, DuplicateDetectionField field)
        {
            // "" when neither record holds the field. A stored null still comes back as null, and
            // NormaliseForComparison turns that into "".
            if (entity.Attributes.ContainsKey(field.SourceField))
            {
                return GetAttributeValueAsString(orgServiceAsSystem, entity, field.FieldType, field.SourceField, field.CompareLookupsAsText, field.DateTimeBehavior);
            }
            if (preImage != null && preImage.Attributes.ContainsKey(field.SourceField))
            {
                return GetAttributeValueAsString(orgServiceAsSystem, preImage, field.FieldType, field.SourceField, field.CompareLookupsAsText, field.DateTimeBehavior);
            }
            return "";
        }

        /// <summary>
        /// Re-checks a field against the record's in-memory values, on the normalised form of both
        /// sides.
        /// </summary>
        private bool FieldMatchesInMemory(IOrganizationService orgServiceAsSystem, Entity entity, Entity preImage, Entity dupe, DuplicateDetectionField field)
        {
            if (field.TextComparison == (int)WordComparisonMethod.TwoWords)
            {
                return TwoWordsMatch(orgServiceAsSystem, entity, preImage, dupe, field);
            }

            var sourceValue = ReadSourceValue(orgServiceAsSystem, entity, preImage, field);
            // A candidate without the column counts as empty, so it fails every comparison except
            // an equality with an empty source.
            var dupValue = dupe.Attributes.ContainsKey(field.TargetField) ? GetDupeAttributeValueAsString(orgServiceAsSystem, dupe, field.TargetField, field.CompareLookupsAsText, field.DateTimeBehavior) : "";
            sourceValue = NormaliseForComparison(sourceValue, field);
            dupValue = NormaliseForComparison(dupValue, field);

            // Follows the same rules as the query. Example with N=3: source "Smithson" matches a
            // candidate starting with "Smi"; a source shorter than N must equal the candidate.
            if (field.TextComparison == (int)WordComparisonMethod.FirstWord && field.TextComparisonN > 0)
            {
                return field.TextComparisonN <= sourceValue.Length
                    ? CollationComparison.StartsWith(dupValue, SafeSubstring(sourceValue, 0, field.TextComparisonN))
                    : CollationComparison.AreEqual(dupValue, sourceValue);
            }
            if (field.TextComparison == (int)WordComparisonMethod.LastWord && field.TextComparisonN > 0)
            {
                return field.TextComparisonN <= sourceValue.Length
                    ? CollationComparison.EndsWith(dupValue, SafeSubstring(sourceValue, sourceValue.Length - field.TextComparisonN, sourceValue.Length))
                    : CollationComparison.AreEqual(dupValue, sourceValue);
            }
            if (field.TextComparison == (int)WordComparisonMethod.Contains)
            {
                return CollationComparison.Contains(dupValue, sourceValue);
            }
            if (field.TextComparison == (int)WordComparisonMethod.Similar)
            {
                var threshold = SimilarThreshold(field);

                // Each side may have several readings through the synonym book; the best-scoring
                // pair decides. Example: a threshold of 85 and a best score of 88 match.
                return Similarity.Best(
                    MatchKeyTransforms.SimilarityReadings(dupValue, Synonyms),
                    MatchKeyTransforms.SimilarityReadings(sourceValue, Synonyms)) >= threshold;
            }

            // Every other comparison, including a non-text field in a group with alternatives,
            // comes down to collation equality of the normalised values.
            if (CollationComparison.AreEqual(dupValue, sourceValue))
            {
                return true;
            }

            //  Compare entire string - against the alternate key values where available
            var alternateString = NormaliseForComparison(ReadAlternateKey(entity, preImage, field.SourceField, string.Equals(entity.LogicalName, dupe.LogicalName, StringComparison.OrdinalIgnoreCase) ? field.TargetAlternateField : null) ?? "", field);

            var candidateAlternateValue = "";
            if (!string.IsNullOrWhiteSpace(field.TargetAlternateField) && dupe.Attributes.ContainsKey(field.TargetAlternateField))
            {
                candidateAlternateValue = NormaliseForComparison(dupe[field.TargetAlternateField] as string ?? "", field);
            }

            // An empty alternate agrees with nothing
            bool hasSourceAlternate = alternateString.Length > 0;
            bool hasCandidateAlternate = candidateAlternateValue.Length > 0;

            // Three cross checks: candidate value against source alternate, candidate alternate
            // against source value, and the two alternates. The flags stop two empty alternates
            // from counting as equal.
            if (hasSourceAlternate && CollationComparison.AreEqual(dupValue, alternateString))
            {
                return true;
            }
            if (hasCandidateAlternate && CollationComparison.AreEqual(candidateAlternateValue, sourceValue))
            {
                return true;
            }
            if (hasSourceAlternate && hasCandidateAlternate && CollationComparison.AreEqual(candidateAlternateValue, alternateString))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Re-checks, against the record's in-memory values, that both words of one of the source
        /// value's word pairs are words of the candidate value, in any order.
        /// </summary>
        private bool TwoWordsMatch(IOrganizationService orgServiceAsSystem, Entity entity, Entity preImage, Entity dupe, DuplicateDetectionField field)
        {
            // Unlike the other comparisons, neither value is normalised here; word pairs are built
            // from the raw source.
            string[] ignoreWordsArray = (string[])field.IgnoreWordsArray.Clone();
            var sourceValue = ReadSourceValue(orgServiceAsSystem, entity, preImage, field);
            var dupValue = dupe.Attributes.ContainsKey(field.TargetField) ? GetDupeAttributeValueAsString(orgServiceAsSystem, dupe, field.TargetField, field.CompareLookupsAsText, field.DateTimeBehavior) : "";

            if (string.IsNullOrWhiteSpace(dupValue)) { return false; }

            var dupTokens = WordCombinator.Tokenise(dupValue);

            var combinations = WordCombinator.Build2WordCombinations(sourceValue, ignoreWordsArray, 10);
            for (int i = 0; i < combinations.Length; i++)
            {
                var c = combinations[i];
                // Words are compared whole and case-insensitively. Example: if one pair is (Blue,
                // Trading), a candidate "Trading Blue Ltd" matches whatever else it holds.
                if (!dupTokens.Any(s => s.ToUpperInvariant() == c.Word1.ToUpperInvariant())
                    || !dupTokens.Any(s => s.ToUpperInvariant() == c.Word2.ToUpperInvariant()))
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        private Entity Enrich(IOrganizationService orgServiceAsSystem, Entity entity, Entity preImage, SerializedRule rule)
        {
            //Retrieve any attributes that will be required to run rule that are not in target record
            string[] triggeringFields = TriggeringFieldsHelper.GetAllTriggeringFields(new Rules() { ActiveRules = new SerializedRule[] { rule } }, rule.SourceEntity);
            if (preImage == null)
            {
                // The pre-image is read only when missing, with every triggering field.
                preImage = orgServiceAsSystem.Retrieve(entity.LogicalName, entity.Id, new ColumnSet(triggeringFields));
            }
            foreach (string triggeringField in triggeringFields)
            {
                // Only missing or null attributes are filled, so values being saved always win
                // over stored ones.
                if (!entity.Contains(triggeringField) || entity[triggeringField] == null)
                {
                    if (preImage.Contains(triggeringField) && preImage[triggeringField] != null)
                    {
                        entity[triggeringField] = preImage[triggeringField];
                    }
                }
            }
            return entity;
        }

        private bool RecordShouldBeEnriched(string messageName, DuplicateDetectionRule rule)
        {
            // Enrichment is only needed on update with a source filter, when the target holds just
            // the changed attributes.
            return messageName == "update" && !string.IsNullOrWhiteSpace(rule.SourceFilteringFetchXml);
        }

        private bool RecordIgnoredDueToSourceFiltering(IOrganizationService orgService, Entity entity, string sourceFilteringFetchXml, string primaryKeyName)
        {
            // A record with no Id cannot be filtered by its primary key
            if (entity.Id == Guid.Empty) { return false; }

            if (!string.IsNullOrWhiteSpace(sourceFilteringFetchXml))//Filtering
            {
                // A single row is enough to show the record passes, so the page size is 1.
                var queryFromSourceFiltering = Common.FetchXmlToQuery(orgService, sourceFilteringFetchXml);
                queryFromSourceFiltering.PageInfo = new PagingInfo() { Count = 1, PageNumber = 1 };
                // An AND filter takes the id condition directly. Anything else is wrapped: "A OR
                // B" becomes "id = record AND (A OR B)", so the id condition still narrows the
                // whole filter.
                if (queryFromSourceFiltering.Criteria.FilterOperator == LogicalOperator.And)
                {
                    queryFromSourceFiltering.Criteria.AddCondition(primaryKeyName, ConditionOperator.Equal, entity.Id);
                }
                else //Source filtering is more complicated
                {
                    var originalFilter = CloneFilter(queryFromSourceFiltering.Criteria);
                    queryFromSourceFiltering.Criteria = new FilterExpression(LogicalOperator.And);
                    queryFromSourceFiltering.Criteria.AddCondition(primaryKeyName, ConditionOperator.Equal, entity.Id);
                    queryFromSourceFiltering.Criteria.AddFilter(originalFilter);
                }

                EntityCollection recordsThatComplySourceFiltering = orgService.RetrieveMultiple(queryFromSourceFiltering);
                // No row means the record falls outside the filter and the rule is skipped.
                if (recordsThatComplySourceFiltering.Entities.Count == 0)
                {
                    return true;
                }
            }

            return false;
        }

        private FilterExpression CloneFilter(FilterExpression originalFilter)
        {
            // Copies only the top level; the condition and child filter objects are shared with
            // the original.
            FilterExpression newFilter = new FilterExpression(originalFilter.FilterOperator);

            foreach (ConditionExpression condition in originalFilter.Conditions)
            {
                newFilter.AddCondition(condition);
            }

            foreach (FilterExpression filter in originalFilter.Filters)
            {
                newFilter.AddFilter(filter);
            }

            return newFilter;
        }

        /// <summary>
        /// Builds an unsaved rule record from metadata. From the target it takes primary id,
        /// primary name, type code, the result view's layout and id, and labels for the view's
        /// columns. From the source it takes primary id, primary name, type code and ownership. A
        /// response that is not a RetrieveEntityResponse leaves its fields unset.
        /// </summary>
        public cow_duplicatedetectionrule RefreshMetadata(IOrganizationService orgService, string targetEntity, string resultView, string sourceEntity)
        {
            if (orgService == null) { throw new ArgumentNullException("orgService"); }
            if (targetEntity == null) { throw new ArgumentNullException("targetEntity"); }
            if (resultView == null) { throw new ArgumentNullException("resultView"); }
            if (sourceEntity == null) { throw new ArgumentNullException("sourceEntity"); }

            //We are going to set the metadata and layout xml for the rule at the time the rule is created.
            cow_duplicatedetectionrule duplicateDetectionRule = new cow_duplicatedetectionrule();

            //Get metadata for target entity (needed to provide configuration options to admins)
            RetrieveEntityRequest getMetadataRequest = new RetrieveEntityRequest()
            {
                LogicalName = targetEntity,
                EntityFilters = EntityFilters.Attributes,
            };
            RetrieveEntityResponse getMetadataResponse = orgService.Execute(getMetadataRequest) as RetrieveEntityResponse;
            if (getMetadataResponse != null)
            {
                duplicateDetectionRule.cow_PrimaryIdAttribute = getMetadataResponse.EntityMetadata.PrimaryIdAttribute;
                duplicateDetectionRule.cow_TargetPrimaryField = getMetadataResponse.EntityMetadata.PrimaryNameAttribute;
                Guid resultViewId;
                duplicateDetectionRule.cow_LayoutXML = GetViewLayoutXml(new DataContextNoLock(orgService), targetEntity, resultView, out resultViewId);
                // Stored in "B" format, or as an empty string when no view of that name exists.
                duplicateDetectionRule.cow_ResultViewId = resultViewId != Guid.Empty ? resultViewId.ToString("B") : "";
                duplicateDetectionRule.cow_TargetTypeCode = getMetadataResponse.EntityMetadata.ObjectTypeCode ?? 0;
                // Column metadata is built only when the named view was found.
                if (duplicateDetectionRule.cow_LayoutXML != null)
                {
                    List<string> viewFields = GetViewFields(duplicateDetectionRule.cow_LayoutXML);
                    duplicateDetectionRule.cow_MetadataXML = GetMatadataXmlFromMetadataResponse(getMetadataResponse, viewFields);
                }
            }

            //Get metadata for source entity (needed to provide configuration options to admins)
            RetrieveEntityRequest getSourceMetadataRequest = new RetrieveEntityRequest()
            {
                LogicalName = sourceEntity,
                EntityFilters = EntityFilters.Entity,
            };
            RetrieveEntityResponse getSourceMetadataResponse = orgService.Execute(getSourceMetadataRequest) as RetrieveEntityResponse;
            if (getSourceMetadataResponse != null)
            {
                duplicateDetectionRule.cow_SourcePrimaryIdAttribute = getSourceMetadataResponse.EntityMetadata.PrimaryIdAttribute;
                duplicateDetectionRule.cow_SourcePrimaryField = getSourceMetadataResponse.EntityMetadata.PrimaryNameAttribute;
                duplicateDetectionRule.cow_SourceTypeCode = getSourceMetadataResponse.EntityMetadata.ObjectTypeCode ?? 0;
                duplicateDetectionRule.cow_SourceOrganizationOwned = (getSourceMetadataResponse.EntityMetadata.OwnershipType ?? OwnershipTypes.None) == OwnershipTypes.OrganizationOwned;
            }

            return duplicateDetectionRule; //Do not save yet
        }

        private string GetMatadataXmlFromMetadataResponse(RetrieveEntityResponse response, List<string> viewFields)
        {
            var metadata = new StringBuilder();
            // The entity name and id attribute are written without escaping; only the labels are
            // escaped.
            metadata.AppendFormat("<entity name='{0}' primaryfield='{1}'>", response.EntityMetadata.LogicalName, response.EntityMetadata.PrimaryIdAttribute);
            //Only add view fields
            foreach (AttributeMetadata attribute in response.EntityMetadata.Attributes)
            {
                if (viewFields.Any(vf => vf == attribute.LogicalName))
                {
                    // Apostrophes are removed before escaping, and the label is taken from the
                    // user's localised label.
                    string label = SecurityElement.Escape(attribute.DisplayName.UserLocalizedLabel.Label.Replace("'", ""));
                    metadata.AppendFormat("<attribute name='{0}' label='{1}' />", attribute.LogicalName, label);
                }
            }
            metadata.Append("</entity>");
            return metadata.ToString();
        }

        public List<DuplicateDetectionField> GetFields(DataContext data, Guid duplicateDetectionRuleId)
        {
            // Only active fields with a rule, source field, target field and type are returned.
            // Unset options default to TextComparison -1, TextComparisonN 0, MatchGroup 0, and
            // false for flags.
            return data.cow_duplicatedetectionfieldSet.Where(dr => dr.cow_DuplicateDetectionRuleId != null && dr.cow_DuplicateDetectionRuleId.Id == duplicateDetectionRuleId && dr.cow_SourceField != null && dr.cow_TargetField != null && dr.cow_FieldType != null && dr.statecode == cow_duplicatedetectionfieldState.Active).Select(dr => new DuplicateDetectionField()
            {
                SourceField = dr.cow_SourceField,
                TargetField = dr.cow_TargetField,
                FieldType = dr.cow_FieldType.Value,
                RemoveWhiteSpace = dr.cow_RemoveWhitespace ?? false,
                TextComparison = dr.cow_TextComparison != null ? dr.cow_TextComparison.Value : -1,
                TextComparisonN = dr.cow_TextComparisonN ?? 0,
                TrimText = dr.cow_TrimText ?? false,
                CompareBlankValues = dr.cow_CompareBlankValues ?? false,
                CompareLookupsAsText = dr.cow_CompareLookupsAsText ?? false,
                IgnoreWords = dr.cow_IgnoreWords ?? "",
                DateTimeBehavior = dr.cow_DateTimeBahavior ?? "",
                MatchGroup = dr.cow_MatchGroup ?? 0,
                MatchWeight = dr.cow_MatchWeight
            }).ToList();
        }

        /// <summary>
        /// The fetch XML of a system view, by entity and view name.
        /// </summary>
        public string GetViewFetchXml(IOrganizationService orgService, string entityName, string viewName)
        {
            // Returns the first system view with this name for the entity, or null.
            return new DataContextNoLock(orgService).SavedQuerySet
                .Where(v => v.ReturnedTypeCode == entityName && v.Name == viewName)
                .Select(v => v.FetchXml).FirstOrDefault();
        }

        /// <summary>
        /// The fetch XML of a view by its id: a system view, else a personal view.
        /// </summary>
        public string GetViewGlobalOrPersonalFetchXml(IOrganizationService orgService, Guid viewId)
        {
            var dataNoLock = new DataContextNoLock(orgService);
            // System views are searched first; a personal view is searched only when no system
            // view has this id.
            string fetchXml = dataNoLock.SavedQuerySet
                .Where(v => v.SavedQueryId == viewId)
                .Select(v => v.FetchXml).FirstOrDefault();

            if (string.IsNullOrWhiteSpace(fetchXml))
            {
                fetchXml = dataNoLock.UserQuerySet
                    .Where(v => v.UserQueryId == viewId)
                    .Select(v => v.FetchXml).FirstOrDefault();
            }

            return fetchXml;
        }

        public List<string> GetViewFields(string layoutXml)
        {
            if (string.IsNullOrWhiteSpace(layoutXml))
            {
                return new List<string>();
            }
            // Names containing a dot are left out, so only the entity's own columns are kept. A
            // blank layout gives an empty list.
            return XElement.Parse(layoutXml).Elements("row").Elements("cell")
                .Where(n => !n.Attribute("name").Value.Contains("."))
                .Select(n => n.Attribute("name").Value).ToList();
        }

        public string GetViewLayoutXml(DataContext data, string entityName, string viewName, out Guid resultViewId)
        {
            // Stays Guid.Empty, and the method returns null, when no view has this name.
            resultViewId = Guid.Empty;
            var savedQuery = data.SavedQuerySet.Where(v => v.ReturnedTypeCode == entityName && v.Name == viewName).Select(v => new { LayoutXml = v.LayoutXml, SavedQueryId = v.SavedQueryId.Value }).FirstOrDefault();
            if (savedQuery != null)
            {
                resultViewId = savedQuery.SavedQueryId;
                return savedQuery.LayoutXml;
            }
            return null;
        }

        /// <summary>
        /// Gives the text the query compares, chosen by the configured field type. Callers check
        /// the attribute is present before calling, and a stored null gives null.
        /// </summary>
        private string GetAttributeValueAsString(IOrganizationService orgServiceAsSystem, Entity sourceEntity, int type, string attributeName, bool compareLookupsAsText, string dateTimeBehavior)
        {
            object value = sourceEntity[attributeName];
            if (value != null)
            {
                switch (type)
                {
                    case (int)FieldTypes.Lookup:
                        // The id text matches the value of a lookup condition. As text, two
                        // service calls fetch the referenced entity's primary name column and then
                        // the record's value, for every value read.
                        if (!compareLookupsAsText)
                        {
                            return ((EntityReference)value).Id.ToString();
                        }
                        else
                        {
                            EntityReference er = (EntityReference)value;
                            RetrieveEntityRequest getSourceMetadataRequest = new RetrieveEntityRequest()
                            {
                                LogicalName = er.LogicalName,
                                EntityFilters = EntityFilters.Entity,
                            };
                            var primaryNameColumn = (orgServiceAsSystem.Execute(getSourceMetadataRequest) as RetrieveEntityResponse).EntityMetadata.PrimaryNameAttribute;

                            Entity sourceValue = orgServiceAsSystem.Retrieve(er.LogicalName, er.Id, new ColumnSet(primaryNameColumn));

                            if (!sourceValue.Attributes.ContainsKey(primaryNameColumn))
                            {
                                return "";
                            }
                            else
                            {
                                return (string)sourceValue[primaryNameColumn];
                            }
                        }
                    case (int)FieldTypes.OptionSet:
                        // Invariant culture: a comparison value must not depend on the host's culture
                        return ((OptionSetValue)value).Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    case (int)FieldTypes.Money:
                        return ((Money)value).Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    case (int)FieldTypes.Date:
                        DateTime? dv = (DateTime?)value;

                        // Date-only and time-zone-independent values are formatted as stored.
                        // Other values are converted to universal time first, so both sides share
                        // one time base.
                        if (dateTimeBehavior == DateTimeBahaviors.DateOnly || dateTimeBehavior == DateTimeBahaviors.TimeZoneIndependent)
                        {
                            return dv.Value.ToString(IsoUtcFormat, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            return dv.Value.ToUniversalTime().ToString(IsoUtcFormat, System.Globalization.CultureInfo.InvariantCulture);
                        }
                    default:
                        return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return null;
        }

        private string GetDupeAttributeValueAsString(IOrganizationService orgServiceAsSystem, Entity dupe, string attributeName, bool compareLookupsAsText, string dateTimeBehavior = null)
        {
            // The candidate side picks its conversion by runtime type rather than the configured
            // type. Otherwise it mirrors GetAttributeValueAsString, so both sides produce the same
            // text for the same stored value.
            var value = dupe[attributeName];

            if (value != null)
            {
                if (value is EntityReference)
                {
                    if (!compareLookupsAsText)
                    {
                        return ((EntityReference)value).Id.ToString();
                    }
                    else
                    {
                        // Uses the name the reference already carries, and falls back to reading
                        // the record only when it has none.
                        if (!string.IsNullOrEmpty(((EntityReference)value).Name)) { return ((EntityReference)value).Name; }

                        EntityReference er = (EntityReference)value;
                        RetrieveEntityRequest getSourceMetadataRequest = new RetrieveEntityRequest()
                        {
                            LogicalName = er.LogicalName,
                            EntityFilters = EntityFilters.Entity,
                        };
                        var primaryNameColumn = (orgServiceAsSystem.Execute(getSourceMetadataRequest) as RetrieveEntityResponse).EntityMetadata.PrimaryNameAttribute;

                        Entity sourceValue = orgServiceAsSystem.Retrieve(er.LogicalName, er.Id, new ColumnSet(primaryNameColumn));

                        if (!sourceValue.Attributes.ContainsKey(primaryNameColumn))
                        {
                            return "";
                        }
                        else
                        {
                            return (string)sourceValue[primaryNameColumn];
                        }
                    }
                }
                else if (value is OptionSetValue)
                {
                    return ((OptionSetValue)value).Value.ToString(System.Globalization.CultureInfo.InvariantCulture);//see matching comment above
                }
                else if (value is Money)
                {
                    return ((Money)value).Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (value is DateTime)
                {
                    DateTime dv = (DateTime)value;

                    if (dateTimeBehavior == DateTimeBahaviors.DateOnly || dateTimeBehavior == DateTimeBahaviors.TimeZoneIndependent)
                    {
                        return dv.ToString(IsoUtcFormat, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        return dv.ToUniversalTime().ToString(IsoUtcFormat, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return null;
        }

        public string SafeSubstring(string value, int startIndex, int length)
        {
            // Skip and Take clamp to the string, so it never throws, and the third argument is a
            // count. Example: ("Smith", 3, 5) gives "th", and null gives "".
            return new string((value ?? string.Empty).Skip(startIndex).Take(length).ToArray());
        }

        public QueryExpression GetQueryFromFetch(IOrganizationService orgService, string fetchXml)
        {
            try
            {
                // Any conversion failure yields null instead of an exception.
                return Common.FetchXmlToQuery(orgService, fetchXml);
            }
            catch
            {
                return null;
            }
        }

        // maxRows=null returns every matching row; otherwise paging stops once the ceiling is reached.
        private List<Entity> GetAllWithPaging(QueryExpression query, IOrganizationService orgService, int? maxRows = null)
        {
            if (query == null) { throw new ArgumentNullException("query"); }
            if (orgService == null) { throw new ArgumentNullException("orgService"); }

            var list = new List<Entity>();
            int pageNumber = 1;

            // Pages of 5000 rows are read, and the paging cookie of each page is passed to the
            // next request.
            query.PageInfo = new PagingInfo();
            query.PageInfo.PageNumber = pageNumber;
            query.PageInfo.Count = 5000;

            while (true)
            {
                EntityCollection coll = orgService.RetrieveMultiple(query);
                list.AddRange(coll.Entities);

                // The ceiling is checked after a whole page is added, so the list can pass maxRows
                // by less than one page. Example: maxRows 300 with 5000 matches returns the full
                // first page.
                if ((maxRows.HasValue && list.Count >= maxRows.Value) || !coll.MoreRecords) { break; }

                pageNumber++;
                query.PageInfo.PageNumber = pageNumber;
                query.PageInfo.PagingCookie = coll.PagingCookie;
            }
            return list;
        }

        private string GetAttributeTextValue(Entity entity, string attributeName)
        {
            if (entity == null) { throw new ArgumentNullException("entity"); }
            if (attributeName == null) { throw new ArgumentNullException("attributeName"); }

            // A missing or null value gives "". Only strings and lookup names are accepted; any
            // other type throws.
            if (!entity.Attributes.ContainsKey(attributeName) || entity[attributeName] == null) { return ""; }

            var value = entity[attributeName];
            if (value is string)
            {
                return (string)value;
            }
            else if (value is EntityReference)
            {
                return ((EntityReference)value).Name;
            }
            else
            {
                throw new ArgumentException("Supported types from GetAttributeTextValue are String and EntityReference");
            }
        }

        /// <summary>
        /// The form a value takes before any two are compared in memory: ignore words removed,
        /// trimmed, white space removed when asked, and internal runs of white space collapsed.
        /// </summary>
        private static string NormaliseForComparison(string value, DuplicateDetectionField field)
        {
            // Ignore words go first, so trimming also removes spaces they leave behind. Example: "
            // Acme  Ltd " with "Ltd" ignored and trimming on gives "Acme". Without trimming, runs
            // of white space still collapse to one space.
            value = RemoveIgnoreWords(value ?? "", field.IgnoreWordsArray);
            if (field.TrimText) { value = value.Trim(); }
            if (field.RemoveWhiteSpace) { value = Regex.Replace(value, @"\s+", ""); }
            return Regex.Replace(value, @"\s+", " ");
        }

        public static string RemoveIgnoreWords(string text, string[] ignoreWords)
        {
            // Words are applied in array order, case-insensitively.
            foreach (var ignoreWord in ignoreWords)
            {
                if (!string.IsNullOrEmpty(ignoreWord))
                {
                    // Alphanumeric ignore words match as whole words only
                    if (ignoreWord.All(char.IsLetterOrDigit))
                    {
                        // Example: "Ltd" is removed from "Acme Ltd" but not from "Ltdco", because
                        // \b needs a word boundary on each side.
                        text = Regex.Replace(text, @"\b" + Regex.Escape(ignoreWord) + @"\b", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    }
                    else
                    {
                        // Punctuation and symbols are removed wherever they occur
                        text = Regex.Replace(text, Regex.Escape(ignoreWord), "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Records the rule's base score and breakdown, and the score and breakdown of each
        /// matched candidate.
        /// </summary>
        private static void ApplyScores(
            DuplicateDetectionResult result,
            int baseScore,
            Dictionary<int, int> groupScores,
            Dictionary<Guid, int> matchedGroupByCandidate,
            List<DuplicateDetectionField> fields,
            Dictionary<Guid, List<int>> satisfiedGroupsByCandidate,
            Dictionary<int, MatchBreakdownField[]> fieldPoints = null,
            List<int> usableGroupKeys = null)
        {
            // The base score and its breakdown are set even when there are no per-candidate data.
            result.BaseScore = baseScore;
            result.BaseBreakdown = SingleAlternativeBreakdown(groupScores, fields, fieldPoints, usableGroupKeys);

            if (matchedGroupByCandidate == null || matchedGroupByCandidate.Count == 0) { return; }

            // A candidate without a score of its own falls back to the base score
            int totalUsableGroups = usableGroupKeys != null ? usableGroupKeys.Distinct().Count() : 0;
            var scoreByCandidate = new Dictionary<Guid, int>();
            Dictionary<Guid, MatchBreakdown> breakdownByCandidate = new Dictionary<Guid, MatchBreakdown>();
            foreach (var entry in matchedGroupByCandidate)
            {
                List<int> satisfied = null;
                if (satisfiedGroupsByCandidate != null) { satisfiedGroupsByCandidate.TryGetValue(entry.Key, out satisfied); }

                // Each candidate is scored on the group recorded as matching it, together with
                // every group it satisfied. A score of 0 gets no breakdown.
                MatchScoring.ScoreExplanation explanation = MatchScoring.Explain(
                    groupScores, fields, entry.Value, satisfied);
                int score = explanation != null ? explanation.Score : 0;
                scoreByCandidate[entry.Key] = score > 0 ? score : baseScore;

                if (score > 0)
                {
                    var breakdown = MatchBreakdownBuilder.Build(explanation, fieldPoints, totalUsableGroups);
                    if (breakdown != null) { breakdownByCandidate[entry.Key] = breakdown; }
                }
            }

            result.ScoreByCandidate = scoreByCandidate;
            result.BreakdownByCandidate = breakdownByCandidate;
        }

        /// <summary>
        /// The breakdown of the rule's level when exactly one match group is in play; null otherwise.
        /// </summary>
        private static MatchBreakdown SingleAlternativeBreakdown(
            Dictionary<int, int> groupScores,
            List<DuplicateDetectionField> fields,
            Dictionary<int, MatchBreakdownField[]> fieldPoints,
            List<int> usableGroupKeys)
        {
            // Only one distinct usable group gives a breakdown; with alternatives each candidate
            // has its own.
            if (groupScores == null || usableGroupKeys == null) { return null; }
            List<int> distinct = usableGroupKeys.Distinct().ToList();
            if (distinct.Count != 1) { return null; }

            return MatchBreakdownBuilder.Build(
                MatchScoring.Explain(groupScores, fields, distinct[0], null), fieldPoints, 1);
        }

        private DuplicateDetectionResult BuildResultForCandidates(SerializedRule rule, List<Entity> candidates, int fetchCount, bool noLockQuery, StringBuilder sbQueryViewFields, IOrganizationService ruleOrgService, int recordCount, bool candidatesWereCapped, Dictionary<Guid, int> matchedGroupByCandidate)
        {
            // Re-reads the surviving candidates by id with the result columns, so the rows
            // returned are exactly those that passed the in-memory check.
            if (candidates == null || candidates.Count == 0) { return null; }

            // The re-read is capped at a bounded id list; the result is marked truncated when either bound ended it.
            bool truncated = candidates.Count > CandidateIdListCeiling | candidatesWereCapped;
            var matched = truncated ? candidates.Take(CandidateIdListCeiling).ToList() : candidates;

            var sbCandidateIdConditions = new StringBuilder();
            foreach (var candidate in matched)
            {
                sbCandidateIdConditions.Append("<condition attribute='" + rule.PrimaryIdAttribute + "' operator='eq' value='" + candidate.Id.ToString("N") + "' />");
            }

            string fetchXml = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' top='{0}' {1}>
                                              <entity name='{2}'>
                                                {3}
                                                <filter type='or'>
                                                  {4}
                                                </filter>
                                              </entity>
                                            </fetch>"
                                  , fetchCount, noLockQuery ? "no-lock='true'" : ""
                                  , rule.TargetEntity
                                  , sbQueryViewFields.ToString()
                                  , sbCandidateIdConditions.ToString()
                                  );

            var request = new ExecuteFetchRequest() { FetchXml = fetchXml };
            var response = ruleOrgService.Execute(request) as ExecuteFetchResponse;

            if (response == null || string.IsNullOrWhiteSpace(response.FetchXmlResult)) { return null; }

            DuplicateDetectionResult result = BuildResult(rule, response.FetchXmlResult, recordCount, truncated);
            // The whole matched-group map is attached, including candidates that fell outside
            // recordCount.
            if (result != null) { result.MatchedGroupByCandidate = matchedGroupByCandidate; }
            return result;
        }

        /// <summary>
        /// The first filter element of a fetch's entity, or an empty string.
        /// </summary>
        public static string GetFilterFromFetch(string fetchXml)
        {
            try
            {
                // Found by position: the document's first node, its first child, then the first
                // "filter" among that child's children. Filters inside link-entities are not
                // returned, and any parse or shape error gives "".
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(fetchXml);
                foreach (XmlNode node in xd.ChildNodes[0].ChildNodes[0].ChildNodes)
                {
                    if (node.Name.ToLowerInvariant() == "filter")
                    {
                        return node.OuterXml;
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// What FindDuplicates returns: the rule met, the result rows as fetch XML, and the scores.
        /// LayoutXml and MetadataXml come from the rule. DupeCount is the number of rows in
        /// ResultXml. Truncated says more matches existed than were returned.
        /// </summary>
        public class DuplicateDetectionResult
        {
            public string LayoutXml { get; set; }
            public string ResultXml { get; set; }
            public string MetadataXml { get; set; }
            public DuplicateDetectionRule RuleMet { get; set; }
            public int DupeCount { get; set; }
            public bool Truncated { get; set; }
            /// <summary>
            /// Per candidate, the match group it was matched by. Null where a result has no
            /// candidate set to attach it to.
            /// </summary>
            public Dictionary<Guid, int> MatchedGroupByCandidate { get; set; }

            /// <summary>
            /// The score of the rule's own level.
            /// </summary>
            public int BaseScore { get; set; }

            /// <summary>
            /// Per candidate: the score it earned.
            /// </summary>
            public Dictionary<Guid, int> ScoreByCandidate { get; set; }

            /// <summary>
            /// Per candidate: how its score was made up.
            /// </summary>
            public Dictionary<Guid, MatchBreakdown> BreakdownByCandidate { get; set; }

            /// <summary>
            /// How the rule's own level was made up, where a single match group is in play.
            /// </summary>
            public MatchBreakdown BaseBreakdown { get; set; }
        }
    }
}
