/*
 * Runs a duplicate check for one queued request. The target record arrives as XML in cow_Request
 * and is rebuilt into an Entity using date behaviours taken from the active rules. It is then
 * expanded with synonym and phonetic data and passed to DuplicateDetection.FindDuplicates. The
 * outcome is packed into cow_Response as eight fields joined by "###"; the last two are a score
 * list joined by "@@@" and a Base64 JSON breakdown. Rules and synonyms are loaded once per call
 * and shared by the parser, the expander and the detector.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml;

namespace DuplicateDetection.Plugins.Operations
{
    public class CheckDuplicatesOperation : BaseOperation
    {
        /// <summary>
        /// Compared against cow_operation. Any other value, including null, is treated as an
        /// update.
        /// </summary>
        private readonly string OperationCheckDuplicatesOnCreate = "check_duplicates_on_create";


        public void CheckDuplicates(cow_duplicatedetectionoperation operation, IOrganizationServiceFactory serviceFactory, Guid initiatingUserId)
        {
            // Queries run as the system account, while initiatingUserId is passed to
            // FindDuplicates separately.
            var orgService = serviceFactory.CreateOrganizationService(null);
            var registrationUpdater = new DupeDetectionPluginRegistrationUpdater(orgService);
            registrationUpdater.GetRules(false, out Data.Models.Configuration.Rules retrievedRules, out _);
            var target = EntityFromXml(operation.cow_Request, retrievedRules);
            var synonyms = Helpers.MatchKeys.SynonymOverlay.Load(orgService);
            // The same synonym overlay feeds both the phonetic expansion and the detector, so both
            // see identical data.
            target = Helpers.EntityPhoneticExpander.Expand(orgService, target, synonyms);
            var message = operation.cow_operation == OperationCheckDuplicatesOnCreate ? "create" : "update";
            Entity preImage = null;
            // On create, the rebuilt target doubles as the pre-image. On update, preImage stays
            // null.
            if (message == "create") preImage = target;
            var result = new DuplicateDetection(null) { Synonyms = synonyms }.FindDuplicates(target, preImage, message, true, serviceFactory, initiatingUserId, retrievedRules);
            // When FindDuplicates returns null, cow_Response keeps its previous value. The method
            // only sets the property on the passed object and saves nothing itself.
            if (result != null)
            {
                // The field order is fixed: layout, result and metadata XML, the allow-save flag
                // as "true" or "false", rule name, rule id, scores, then breakdowns. A reader
                // splitting on "###" gets these by position, so reordering or inserting a field
                // shifts every later index.
                operation.cow_Response = $"{result.LayoutXml}{SplitCharacter}" +
                                         $"{result.ResultXml}{SplitCharacter}" +
                                         $"{result.MetadataXml}{SplitCharacter}" +
                                         $"{(result.RuleMet.AllowSaveDuplicate ? "true" : "false")}{SplitCharacter}" +
                                         $"{result.RuleMet.Name}{SplitCharacter}" +
                                         $"{result.RuleMet.DuplicateDetectionRuleId}{SplitCharacter}" +
                                         $"{Scores(result)}{SplitCharacter}" +
                                         $"{Breakdowns(result, orgService)}";
            }
        }

        /// Score payload: the high and review bars, then every candidate's score as id:score, and
        /// finally the base score keyed as "*".
        private static string Scores(DuplicateDetection.DuplicateDetectionResult result)
        {
            // Example: bars 80 and 60, one candidate scoring 75 and a base score of 40 give
            // "80@@@60@@@<id>:75@@@*:40", with the id in hyphenated D format. A null
            // ScoreByCandidate leaves only the bars and the "*" entry.
            var sb = new StringBuilder();
            Helpers.MatchScoring.BarsFor(result.RuleMet?.HighBar, result.RuleMet?.ReviewBar, out int high, out int review);
            sb.Append(high).Append(SplitCharacter2).Append(review);
            if (result.ScoreByCandidate != null)
                foreach (var kv in result.ScoreByCandidate)
                    sb.Append(SplitCharacter2).Append(kv.Key.ToString("D")).Append(':').Append(kv.Value);
            sb.Append(SplitCharacter2).Append("*:").Append(result.BaseScore);
            return sb.ToString();
        }

        /// <summary>
        /// Base64 JSON array of every candidate's breakdown (the base breakdown keyed as "*"), with
        /// labels applied. Any failure (or an empty result) degrades to "".
        /// </summary>
        public static string Breakdowns(DuplicateDetection.DuplicateDetectionResult result, IOrganizationService orgService)
        {
            try
            {
                // Candidates with a null breakdown are dropped, and the base entry, keyed "*", is
                // added last.
                var items = new List<Data.Models.CandidateBreakdown>();
                if (result.BreakdownByCandidate != null)
                    foreach (var kv in result.BreakdownByCandidate)
                        if (kv.Value != null)
                            items.Add(new Data.Models.CandidateBreakdown { Id = kv.Key.ToString("D"), Breakdown = kv.Value });
                if (result.BaseBreakdown != null)
                    items.Add(new Data.Models.CandidateBreakdown { Id = "*", Breakdown = result.BaseBreakdown });
                if (items.Count == 0)
                    return "";

                var targetEntity = result.RuleMet?.TargetEntity;
                // Labels are applied to the breakdown objects for the rule's target entity before
                // serialising. A null RuleMet passes a null entity name.
                Helpers.MatchBreakdownBuilder.ApplyLabels(orgService, targetEntity, items.Select(c => c.Breakdown));
                // Base64 output contains only letters, digits, '+', '/' and '=', so this field can
                // never contain the "###" or "@@@" separators.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    Helpers.JsonConvert.SerializeObject(items.ToArray())));
            }
            catch (Exception)
            {
                // Any exception from labelling or serialising yields an empty field instead of
                // failing the whole check.
                return "";
            }
        }

        /// <summary>
        /// Rebuilds the target entity from its request XML. Date fields with a non-user-local
        /// behavior are read unshifted from value2.
        /// </summary>
        private Entity EntityFromXml(string xml, Rules retrievedRules)
        {
            // Expects a root element whose name attribute is the entity logical name, with one
            // child per field. Each child carries name, an optional value and isnull, and a type
            // for every field except id and null fields. The child named id sets Entity.Id; an
            // unparsable id leaves Guid.Empty.
            var doc = new XmlDocument();
            doc.LoadXml(xml);

            var node = doc.ChildNodes[0];
            var attributeBehaviorDictionary = GetDateFieldsWithBehavior(retrievedRules);

            var entity = new Entity();
            entity.LogicalName = node.Attributes["name"].Value;

            for (int i = 0; i < node.ChildNodes.Count; i++)
            {
                // A missing value attribute reads as "". That turns boolean fields false and
                // string fields empty, but makes number, date, lookup and option-set parsing
                // throw.
                string source = (node.ChildNodes[i]).Attributes["name"].Value;
                string value = (node.ChildNodes[i]).Attributes["value"] != null ? (node.ChildNodes[i]).Attributes["value"].Value : "";
                string isNull = (node.ChildNodes[i]).Attributes["isnull"] != null ? (node.ChildNodes[i]).Attributes["isnull"].Value : "";

                if (source == "id")
                {
                    System.Guid.TryParse(value, out var guid);
                    entity.Id = guid;
                    continue;
                }
                // isnull="true" takes precedence over any value and stores an explicit null, so
                // the attribute is present but empty rather than absent.
                if (isNull == "true")
                {
                    entity[source] = null;
                    continue;
                }
                var type = (node.ChildNodes[i]).Attributes["type"].Value;
                switch (type)
                {
                    case "boolean":
                        entity[source] = value == "true";
                        break;
                    case "datetime":
                        // Fields listed with a behavior other than UserLocal read value2 with the
                        // Z removed and keep DateTimeKind.Unspecified, so no time-zone shift is
                        // applied. All other dates read value and are marked UTC. FFF accepts up
                        // to three fraction digits.
                        if (attributeBehaviorDictionary.ContainsKey(source) && attributeBehaviorDictionary[source] != Data.Models.DateTimeBahaviors.UserLocal)
                            entity[source] = DateTime.ParseExact(((node.ChildNodes)[i]).Attributes["value2"].Value.Replace("Z", ""), "yyyy-MM-ddTHH:mm:ss.FFF", CultureInfo.InvariantCulture);
                        else
                            entity[source] = DateTime.SpecifyKind(DateTime.ParseExact(value.Replace("Z", ""), "yyyy-MM-ddTHH:mm:ss.FFF", CultureInfo.InvariantCulture), DateTimeKind.Utc);
                        break;
                    // decimal, double and money parse with en-US, so '.' is the decimal separator
                    // whatever the server culture. integer and optionset use int.Parse with the
                    // current culture.
                    case "decimal":
                        entity[source] = decimal.Parse(value, CultureInfo.CreateSpecificCulture("en-US"));
                        break;
                    case "double":
                        entity[source] = double.Parse(value, CultureInfo.CreateSpecificCulture("en-US"));
                        break;
                    case "integer":
                        entity[source] = int.Parse(value);
                        break;
                    // value holds the referenced Guid and value2 the referenced entity's logical
                    // name.
                    case "lookup":
                        entity[source] = new EntityReference { Id = new Guid(value), LogicalName = ((node.ChildNodes)[i]).Attributes["value2"].Value };
                        break;
                    case "money":
                        entity[source] = new Money(decimal.Parse(value, CultureInfo.CreateSpecificCulture("en-US")));
                        break;
                    case "optionset":
                        entity[source] = new OptionSetValue(int.Parse(value));
                        break;
                    // Any unlisted type, including plain text, is stored as a string after
                    // XmlDecode.
                    default:
                        entity[source] = XmlDecode(value);
                        break;
                }
            }

            return entity;
        }

        private Dictionary<string, string> GetDateFieldsWithBehavior(Rules retrievedRules)
        {
            // Maps each Date field's source name to its behavior across all active rules. When
            // several rules name the same field, the first with a non-blank behavior wins, and
            // later ones are skipped rather than throwing on a duplicate key.
            var dict = new Dictionary<string, string>();
            foreach (var rule in retrievedRules.ActiveRules)
                foreach (var field in rule.Fields)
                    if (field.FieldType == (int)FieldTypes.Date &&
                        !dict.ContainsKey(field.SourceField) &&
                        !string.IsNullOrWhiteSpace(field.DateTimeBehavior))
                        dict.Add(field.SourceField, field.DateTimeBehavior);
            return dict;
        }

        private static string XmlDecode(string value)
        {
            try
            {
                var d = new XmlDocument();
                // Wrapping in a root element decodes entity references such as "&amp;" and keeps
                // only the text of any markup. Input that fails to parse is returned raw.
                d.LoadXml("<root>" + value + "</root>");
                return d.InnerText;
            }
            catch
            {
                return value;
            }
        }
    }
}
