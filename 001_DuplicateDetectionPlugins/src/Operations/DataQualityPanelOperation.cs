/*
 * Reads a JSON request from an operation record, lists the active, customizable main forms of one
 * table in name order, and reports for each whether its formxml already contains the panel marker.
 * When apply is set, each form in scope that lacks the marker gets a new section built by
 * WithPanel, and its formxml is written back. The panel web resource id is looked up by name once,
 * and only when the first form that needs it is reached. If at least one form was written, the
 * table is published once at the end, and the result or the error message is serialized into the
 * operation's response field.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    // Adds the Data quality panel section to the main forms of a model-driven table and
    // publishes the table when a form changed.
    public class DataQualityPanelOperation : BaseOperation
    {
        /// <summary>
        /// Used twice: as the Url parameter of the new control, and as the name searched for to
        /// find the web resource's id.
        /// </summary>
        public const string PanelWebResource = "cow_/Forms/cow_dataqualitydashboard_ms_fluent";
        /// <summary>
        /// Matched case-insensitively anywhere in formxml; it is contained in PanelWebResource, so
        /// a form whose xml already references that resource counts as having the panel.
        /// </summary>
        const string PanelMarker = "cow_dataqualitydashboard";

        // The class id of a form web resource control.
        const string WebResourceControlClass = "{9FDF5F91-88B1-47F4-AD53-C11EFC01A01D}";

        /// <summary>
        /// JSON shape read from cow_Request.
        /// </summary>
        [DataContract]
        public class Request
        {
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            /// <summary>
            /// False means only report the forms; nothing is written or published.
            /// </summary>
            [DataMember(Name = "apply")]
            public bool Apply { get; set; }

            // Form ids to limit the change to. Empty means every form of the entity.
            [DataMember(Name = "formIds")]
            public string[] FormIds { get; set; }
        }

        /// <summary>
        /// One entry per form the query returns, in name order, whether or not it was in scope.
        /// </summary>
        [DataContract]
        public class FormStatus
        {
            [DataMember(Name = "id")]
            public string Id { get; set; }

            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "hasPanel")]
            public bool HasPanel { get; set; }

            /// <summary>
            /// True only for forms written by this run; HasPanel alone can also mean the panel was
            /// already there.
            /// </summary>
            [DataMember(Name = "added")]
            public bool Added { get; set; }
        }

        [DataContract]
        public class Response
        {
            [DataMember(Name = "error")]
            public string Error { get; set; }

            [DataMember(Name = "forms")]
            public FormStatus[] Forms { get; set; }

            /// <summary>
            /// Number of forms whose formxml this run wrote.
            /// </summary>
            [DataMember(Name = "added")]
            public int Added { get; set; }

            /// <summary>
            /// True exactly when Added is above zero, because publishing follows any write.
            /// </summary>
            [DataMember(Name = "published")]
            public bool Published { get; set; }
        }

        public void Run(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Response response;
            try
            {
                // A null cow_Request is parsed as an empty object, and a null result falls back to
                // an empty Request, so both reach the entity check below.
                var request = JsonConvert.DeserializeObject<Request>(operation.cow_Request ?? "{}")
                              ?? new Request();
                if (string.IsNullOrWhiteSpace(request.Entity))
                {
                    throw new InvalidPluginExecutionException("entity is required.");
                }
                // The entity name is trimmed and lowercased before it is used to filter forms, and
                // the work runs through the system-user service.
                response = Run(pluginContext.OrganizationServiceAsSystem, request.Entity.Trim().ToLowerInvariant(), request.Apply, request.FormIds);
            }
            catch (Exception ex) //NOSONAR
            {
                // Every failure, including a missing entity or a missing web resource, becomes a
                // response with Error set and an empty form list. Forms already updated before the
                // failure stay updated, but none of them are listed.
                response = new Response { Error = ex.Message, Forms = new FormStatus[0] };
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        // When formIds is given, only those forms of this entity get the panel added, and
        // none of the others has its formxml written.
        public Response Run(IOrganizationService orgService, string entity, bool apply, string[] formIds = null)
        {
            // Ids that do not parse as GUIDs are dropped. For example, formIds ["abc"] leaves the
            // scope empty, and an empty scope means every form is in scope.
            var scope = new HashSet<Guid>();
            foreach (var id in formIds ?? new string[0])
            {
                if (Guid.TryParse(id, out var guid))
                {
                    scope.Add(guid);
                }
            }

            // NoLock read of only the name and formxml columns.
            var query = new QueryExpression("systemform")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("name", "formxml")
            };
            query.Criteria.AddCondition("objecttypecode", ConditionOperator.Equal, entity);
            query.Criteria.AddCondition("type", ConditionOperator.Equal, (int)Data.FormType.Main);
            query.Criteria.AddCondition("formactivationstate", ConditionOperator.Equal, (int)Data.FormActivationState.Active);
            // Non-customizable forms are left out, so they never appear in the statuses.
            query.Criteria.AddCondition("iscustomizable", ConditionOperator.Equal, true);
            query.AddOrder("name", OrderType.Ascending);

            var forms = orgService.RetrieveMultiple(query);
            var statuses = new List<FormStatus>();
            // Resolved by name because the id is per environment.
            Guid? panelId = null;
            var added = 0;
            foreach (var form in forms.Entities)
            {
                var xml = form.GetAttributeValue<string>("formxml") ?? "";
                var status = new FormStatus
                {
                    Id = form.Id.ToString(),
                    Name = form.GetAttributeValue<string>("name"),
                    HasPanel = xml.IndexOf(PanelMarker, StringComparison.OrdinalIgnoreCase) >= 0
                };
                statuses.Add(status);

                // Writing needs all three: apply set, no marker found, and the form in scope.
                // Every other form is still reported.
                if (apply && !status.HasPanel && (scope.Count == 0 || scope.Contains(form.Id)))
                {
                    // The lookup happens at most once per run, and not at all when no form needs
                    // the panel.
                    if (!panelId.HasValue)
                    {
                        panelId = PanelWebResourceId(orgService);
                    }
                    if (!panelId.HasValue)
                    {
                        // This stops the whole run mid-loop; the outer Run turns it into the Error
                        // text.
                        throw new InvalidPluginExecutionException("The panel web resource 'cow_/Forms/cow_dataqualitydashboard_ms_fluent' is not in this organisation.");
                    }

                    var formXmlWithPanel = WithPanel(xml, panelId.Value);
                    if (formXmlWithPanel != null) // null: the form has no first tab column to hold the section
                    {
                        // Only the formxml column is sent in the update.
                        orgService.Update(new Entity("systemform", form.Id) { ["formxml"] = formXmlWithPanel });
                        status.HasPanel = true;
                        status.Added = true;
                        added++;
                    }
                }
            }

            var publishedNow = false;
            // A report-only run, or one where every form already had the panel, publishes nothing.
            if (added > 0)
            {
                new FormScriptRegistration(orgService).PublishEntity(entity);
                publishedNow = true;
            }

            return new Response { Forms = statuses.ToArray(), Added = added, Published = publishedNow };
        }

        // The panel web resource's id in this environment, or null when it is missing.
        static Guid? PanelWebResourceId(IOrganizationService orgService)
        {
            // TopCount 1 with no columns: only the id of the first match is needed.
            var query = new QueryExpression("webresource")
            {
                NoLock = true,
                TopCount = 1,
                ColumnSet = new ColumnSet(false)
            };
            query.Criteria.AddCondition("name", ConditionOperator.Equal, PanelWebResource);
            // Null when no web resource has that exact name.
            return orgService.RetrieveMultiple(query).Entities.FirstOrDefault()?.Id;
        }

        // Builds the formxml with the panel added as the last section of the first tab's
        // first column, or null when there is nothing to add it to. The new section is
        // marked IsUserDefined="1".
        public static string WithPanel(string formXml, Guid panelWebResourceId)
        {
            var doc = new System.Xml.XmlDocument();
            // A null formxml arrives here as an empty string, and LoadXml throws on it or on
            // malformed xml.
            doc.LoadXml(formXml);

            // XPath positions are 1-based, so this selects the sections of the first column of the
            // first tab under a root element named form.
            var sections = doc.SelectSingleNode("form/tabs/tab[1]/columns/column[1]/sections");
            if (sections == null)
            {
                return null;
            }

            // Each call creates new brace-formatted GUIDs for the section and the cell, so calling
            // twice yields different ids.
            var section = doc.CreateElement("section");
            SetAttributes(section, new Dictionary<string, string>
            {
                { "name", "DQA_QUALITY_PANEL" },
                { "id", Guid.NewGuid().ToString("B") },
                { "IsUserDefined", "1" },
                { "locklevel", "0" },
                { "showlabel", "false" },
                { "showbar", "false" },
                { "layout", "varwidth" },
                { "celllabelalignment", "Left" },
                { "celllabelposition", "Left" },
                { "columns", "1" },
                { "labelwidth", "115" },
                { "height", "auto" }
            });
            section.AppendChild(Labels(doc, "Data quality"));

            var rows = doc.CreateElement("rows");
            var row = doc.CreateElement("row");
            var cell = doc.CreateElement("cell");
            // A rowspan of 10 covers this row plus the nine empty rows appended below.
            SetAttributes(cell, new Dictionary<string, string>
            {
                { "rowspan", "10" },
                { "id", Guid.NewGuid().ToString("B") },
                { "showlabel", "false" },
                { "colspan", "1" },
                { "auto", "true" }
            });
            cell.AppendChild(Labels(doc, "Data quality"));

            var control = doc.CreateElement("control");
            SetAttributes(control, new Dictionary<string, string>
            {
                { "id", "WebResource_DQAQualityPanel" },
                { "classid", WebResourceControlClass }
            });
            var parameters = doc.CreateElement("parameters");
            // Each pair becomes a child element of parameters, with the value as its text.
            // WebResourceId uses the braced GUID format.
            var values = new Dictionary<string, string>
            {
                { "Url", PanelWebResource },
                { "PassParameters", "true" },
                { "Security", "false" },
                { "Scrolling", "auto" },
                { "Border", "false" },
                { "ShowOnMobileClient", "false" },
                { "WebResourceId", panelWebResourceId.ToString("B") }
            };
            foreach (var item in values)
            {
                var element = doc.CreateElement(item.Key);
                element.InnerText = item.Value;
                parameters.AppendChild(element);
            }
            control.AppendChild(parameters);
            cell.AppendChild(control);
            row.AppendChild(cell);
            rows.AppendChild(row);

            // An empty row for each further line the cell spans, then one whose height is auto.
            for (var i = 0; i < 9; i++)
            {
                rows.AppendChild(doc.CreateElement("row"));
            }
            // Trailing row after the ten spanned rows (one with the cell, nine empty).
            var tail = doc.CreateElement("row");
            tail.SetAttribute("height", "auto");
            rows.AppendChild(tail);

            section.AppendChild(rows);
            // Appended after any existing sections, so the panel becomes the last section of that
            // column.
            sections.AppendChild(section);
            return doc.OuterXml;
        }

        /// <summary>
        /// Wraps the text in labels/label with a fixed language code.
        /// </summary>
        static System.Xml.XmlElement Labels(System.Xml.XmlDocument doc, string text)
        {
            var labels = doc.CreateElement("labels");
            var label = doc.CreateElement("label");
            label.SetAttribute("description", text);
            label.SetAttribute("languagecode", "1033");
            labels.AppendChild(label);
            return labels;
        }

        /// <summary>
        /// Each pair is set in dictionary enumeration order, and SetAttribute replaces a value
        /// already on the element.
        /// </summary>
        static void SetAttributes(System.Xml.XmlElement element, Dictionary<string, string> attributes)
        {
            foreach (var pair in attributes)
            {
                element.SetAttribute(pair.Key, pair.Value);
            }
        }
    }
}
