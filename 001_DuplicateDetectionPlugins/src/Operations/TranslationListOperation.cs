using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class TranslationListOperation : BaseOperation
    {
        // Every piece of text the app shows on a screen: all rows of the label table, in every
        // language, active and not, plus the product's built-in wording from its label file for
        // words that have no English row of their own.

        private const string PlaceholderPrefix = "Label:";
        // the language the built-in wording is held in.
        private const int SourceLocale = 1033;

        // the product's own words, taken from its label file rather than from a table.
        // a file that cannot be read, or an area or label with no name, is dropped rather than
        // allowed to fail the whole read.
        private class BuiltInLabel
        {
            public string Area;
            public string Identifier;
            public string Text;
        }

        /// <summary>
        /// Reads only the first file matching that name. Its content arrives base64-encoded and is
        /// decoded as UTF-8 before parsing. The result is an empty list, never null, when the file
        /// is missing, blank or unreadable.
        /// </summary>
        private static List<BuiltInLabel> BuiltInLabels(IOrganizationService orgService)
        {
            var labels = new List<BuiltInLabel>();

            try
            {
                var query = new QueryExpression("webresource")
                {
                    NoLock = true,
                    TopCount = 1,
                    ColumnSet = new ColumnSet("content"),
                };
                query.Criteria.AddCondition("name", ConditionOperator.Equal, "cow_/Misc/labels.xml");
                var file = orgService.RetrieveMultiple(query).Entities.FirstOrDefault();

                var content = file != null ? file.GetAttributeValue<string>("content") : null;
                if (string.IsNullOrWhiteSpace(content)) return labels;

                var xml = Encoding.UTF8.GetString(Convert.FromBase64String(content));

                // XElement.Parse reads the whole text before the first label is added, so
                // malformed XML yields no built-in words at all rather than only some of them.
                foreach (var area in XElement.Parse(xml).Elements("area"))
                {
                    var areaName = (string)area.Attribute("name");
                    if (string.IsNullOrWhiteSpace(areaName)) continue;

                    foreach (var label in area.Elements("label"))
                    {
                        var identifier = (string)label.Attribute("name");
                        if (string.IsNullOrWhiteSpace(identifier)) continue;

                        labels.Add(new BuiltInLabel
                        {
                            Area = areaName,
                            Identifier = identifier,
                            // text inside the element, trimmed
                            Text = (label.Value ?? "").Trim(),
                        });
                    }
                }
            }
            catch (Exception)
            {
                // a file that cannot be read is left out; the rows of the table are still shown.
            }

            return labels;
        }

        /// <summary>
        /// Runs as the system user. Any failure comes back in Error with empty arrays, so the page
        /// always receives the same response shape.
        /// </summary>
        public void List(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            TranslationListResponse response;
            try
            {
                response = List(pluginContext.OrganizationServiceAsSystem);
            }
            catch (Exception ex)
            {
                response = new TranslationListResponse
                {
                    Error = ex.Message,
                    Translations = new TranslationItem[0],
                    Languages = new TranslationLanguage[0],
                    Notes = new string[0],
                };
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public TranslationListResponse List(IOrganizationService orgService)
        {
            // Every row is read, across all pages, with no filter on state or language.
            var labels = Common.GetAllWithPaging(new QueryExpression("cow_label")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_area", "cow_identifier", "cow_label", "cow_localeid", "statecode"),
            }, orgService, null);

            var items = new List<TranslationItem>();

            // which (area, identifier) pairs already have an English row, active or not.
            // a built-in word with such a row is shown once, from that row.
            var savedWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var label in labels)
            {
                // A row with no locale never counts as English here, so it cannot hide a built-in
                // word.
                if (label.GetAttributeValue<int?>("cow_localeid") == SourceLocale)
                {
                    savedWords.Add(label.GetAttributeValue<string>("cow_area")
                                   + "#" + label.GetAttributeValue<string>("cow_identifier"));
                }
            }

            // the words the product carries for itself, in their source language - only for the ones
            // with no row of their own.
            foreach (var builtIn in BuiltInLabels(orgService))
            {
                // Matching ignores case, so "Menu#Save" from the file is hidden by a row saved as
                // "menu#save".
                if (savedWords.Contains(builtIn.Area + "#" + builtIn.Identifier)) continue;
                // Built-in words have no id and always count as active, so they are judged like
                // active rows. One with empty text is reported as Empty.
                items.Add(new TranslationItem
                {
                    Id = null,
                    Active = true,
                    Area = builtIn.Area,
                    Identifier = builtIn.Identifier,
                    Text = builtIn.Text,
                    Locale = SourceLocale,
                    Language = LanguageOf(SourceLocale),
                });
            }

            foreach (var label in labels)
            {
                var state = label.GetAttributeValue<OptionSetValue>("statecode");
                // A row with no locale is listed under locale 0, shown as "Language 0".
                var locale = label.GetAttributeValue<int?>("cow_localeid") ?? 0;

                // A missing state is treated as active.
                items.Add(new TranslationItem
                {
                    Id = label.Id.ToString(),
                    Active = state == null || state.Value == 0,
                    Area = label.GetAttributeValue<string>("cow_area"),
                    Identifier = label.GetAttributeValue<string>("cow_identifier"),
                    Text = label.GetAttributeValue<string>("cow_label"),
                    Locale = locale,
                    Language = LanguageOf(locale),
                });
            }

            // what the wording itself gets wrong, found here so the page does not have to know the
            // rule: a placeholder still in place, no text at all, or the same word held more than
            // once for one area, identifier and language. Only active items are judged.
            var issuesByKey = new Dictionary<string, List<PhoneticFieldIssue>>(StringComparer.OrdinalIgnoreCase);
            var wordsByKey = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // All texts are grouped by Key in one pass first, so each item below sees the full
            // count for its word. A missing text counts as "".
            foreach (var item in items.Where(i => i.Active))
            {
                var key = Key(item);
                List<string> texts;
                if (!wordsByKey.TryGetValue(key, out texts)) wordsByKey[key] = texts = new List<string>();
                texts.Add(item.Text ?? "");
            }

            foreach (var item in items)
            {
                var issues = new List<PhoneticFieldIssue>();

                // Matched ignoring case, so "label:Save" is flagged too.
                if (item.Active && (item.Text ?? "").StartsWith(PlaceholderPrefix,
                                                                StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add(new PhoneticFieldIssue
                    {
                        Problem = "Not translated",
                        Detail = "This still holds its placeholder, so \"" + item.Text
                                 + "\" is what a user sees on that screen.",
                    });
                }

                if (item.Active && string.IsNullOrWhiteSpace(item.Text))
                {
                    issues.Add(new PhoneticFieldIssue
                    {
                        Problem = "Empty",
                        Detail = "There is no text at all, so that place on the screen is blank.",
                    });
                }

                List<string> wordTexts;
                // Every active row in a group is flagged, not just the extra ones, so two rows
                // give two issues. For example, "Save" and "Save " give "Two different versions",
                // while "Save" twice gives "Stored more than once".
                if (item.Active && wordsByKey.TryGetValue(Key(item), out wordTexts) && wordTexts.Count > 1)
                {
                    // texts are compared exactly, so wording that differs only in spacing counts
                    // as different too.
                    var visiblyDifferent = wordTexts.Distinct(StringComparer.Ordinal).Count() > 1;
                    issues.Add(new PhoneticFieldIssue
                    {
                        Problem = visiblyDifferent ? "Two different versions"
                                                   : "Stored more than once",
                        Detail = visiblyDifferent
                            ? "This wording is set " + wordTexts.Count
                              + " times for the same language and the versions do not agree,"
                              + " so which one appears on screen is not decided. Keep one"
                              + " and deactivate the rest."
                            : "This wording is stored " + wordTexts.Count
                              + " times for the same language. They say the same thing,"
                              + " so nothing looks wrong today - but change one and the"
                              + " other may be the one that shows. Keep one and deactivate"
                              + " the rest.",
                    });
                }

                item.Issues = issues.ToArray();
            }

            // Counts only active items per locale, built-in words included.
            var languages = items
                .Where(i => i.Active)
                .GroupBy(i => i.Locale)
                .Select(g => new TranslationLanguage
                {
                    Locale = g.Key,
                    Name = LanguageOf(g.Key),
                    Count = g.Count(),
                })
                .OrderBy(l => l.Name)
                .ToList();

            // OrderBy is stable, so items that tie on area, identifier and locale keep the order
            // they were added in, with built-in words first.
            return new TranslationListResponse
            {
                Translations = items
                    .OrderBy(i => i.Area ?? "")
                    .ThenBy(i => i.Identifier ?? "")
                    .ThenBy(i => i.Locale)
                    .ToArray(),
                Languages = languages.ToArray(),
                Notes = new string[0],
            };
        }

        private static string Key(TranslationItem item)
        {
            // length-prefixed so that two different pairs of area and identifier never join
            // into the same key
            var area = item.Area ?? "";
            var identifier = item.Identifier ?? "";
            // For example, area "Menu", identifier "Save" and locale 1033 give "4:Menu4:Save1033".
            return area.Length + ":" + area + identifier.Length + ":" + identifier + item.Locale;
        }

        private static string LanguageOf(int locale)
        {
            // anything not mapped shows its code rather than a name.
            switch (locale)
            {
                case 1033: return "English";
                case 1030: return "Danish";
                case 1031: return "German";
                case 1036: return "French";
                case 1043: return "Dutch";
                case 1053: return "Swedish";
                case 1044: return "Norwegian";
                case 1035: return "Finnish";
                case 1034: return "Spanish";
                case 1040: return "Italian";
                case 1046: return "Portuguese (Brazil)";
                case 1045: return "Polish";
                default: return "Language " + locale;
            }
        }
    }
}
