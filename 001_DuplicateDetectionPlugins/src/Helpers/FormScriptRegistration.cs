/*
 * Adds a script library and a form event handler to the form XML of an entity's main forms.
 * GetForms fetches the active, customizable main forms. AddLibrary and AddEventHandler only
 * rewrite an XML string and return it. UpdateForm writes the result back, and PublishEntity
 * publishes the entity so the change takes effect. Both rewrite methods reuse nodes that already
 * match, so running them again on the same form adds nothing new.
 */
using DuplicateDetection.Data.Models;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Xml;

namespace DuplicateDetection.Plugins.Helpers
{
    public class FormScriptRegistration
    {
        public enum EventTypes
        {
            OnLoad,
            OnSave
        }

        private readonly IOrganizationService orgService;

        public FormScriptRegistration(IOrganizationService orgService)
        {
            // GetForms, UpdateForm and PublishEntity all call the service, so a null one is
            // refused here at once.
            this.orgService = orgService ?? throw new ArgumentNullException(nameof(orgService));
        }

        public Data.Models.EntityForm[] GetForms(string entity)
        {
            using (var context = new Data.DataContext(orgService))
            {
                // A form is kept only if all four filters hold: its type code equals the given
                // entity name, its type is Main, it is customizable and it is active. Rows with
                // any of these unset are left out.
                return context.SystemFormSet.Where(f => f.ObjectTypeCode == entity && f.Type != null && f.Type.Value == (int)Data.FormType.Main && f.IsCustomizable != null && f.IsCustomizable.Value == true && f.FormActivationState != null && f.FormActivationState.Value == (int)Data.FormActivationState.Active)
                    .Select(f => new Data.Models.EntityForm() { Id = f.Id, FormXml = f.FormXml }).ToArray();
            }
        }

        public void UpdateForm(Guid id, string formXml)
        {
            // Only FormXml is set, so the update changes that column and leaves the rest of the
            // form as it is.
            var entity = new Data.SystemForm() { Id = id, FormXml = formXml };
            orgService.Update(entity);
        }

        public string AddLibrary(string formXml, string libraryName)
        {
            var doc = new XmlDocument();
            doc.LoadXml(formXml);

            // The root element must be named form; anything else throws before any change is made.
            var formNode = doc.SelectSingleNode("form") ?? throw new Exception($@"Expected node ""form"" was not found");

            var formLibrariesNode = EnsureChildNode(formNode, "formLibraries");
            // An existing Library with the same name is kept as it is, so its unique id does not
            // change; only a new one gets a fresh braced GUID.
            EnsureChildNode(formLibrariesNode, "Library[@name = '" + libraryName + "']", "Library",
                new System.Collections.Generic.Dictionary<string, string>() {
                    { "name", libraryName },
                    { "libraryUniqueId", Guid.NewGuid().ToString("B") }
                });

            return doc.OuterXml;
        }

        public string AddEventHandler(string formXml, EventTypes eventType, string libraryName, string functionName, string parameters, bool passExecutionContext, bool enabled)
        {
            var doc = new XmlDocument();
            doc.LoadXml(formXml);

            var eventName = eventType == EventTypes.OnLoad ? "onload" : "onsave";

            var formNode = doc.SelectSingleNode("form") ?? throw new Exception($@"Expected node ""form"" was not found");

            var eventsNode = EnsureChildNode(formNode, "events");
            // A new event node starts with active set to "false"; an existing one keeps its own
            // attributes.
            var eventNode = EnsureChildNode(eventsNode, "event[@name = '" + eventName + "']", "event",
                new System.Collections.Generic.Dictionary<string, string>() {
                    { "name", eventName },
                    { "application", "false" },
                    { "active", "false" }
                });

            var handlersNode = EnsureChildNode(eventNode, "Handlers");
            // A handler is matched by both function name and library name. When one already
            // exists, its enabled, parameters and passExecutionContext values stay as they were,
            // and the arguments passed here are not applied.
            EnsureChildNode(handlersNode, "Handler[@functionName='" + functionName + "' and @libraryName='" + libraryName + "']", "Handler",
                new System.Collections.Generic.Dictionary<string, string>() {
                    { "functionName", functionName },
                    { "libraryName", libraryName },
                    { "handlerUniqueId", Guid.NewGuid().ToString("B") },
                    { "enabled", enabled ? "true" : "false" },
                    { "parameters", parameters },
                    { "passExecutionContext", passExecutionContext ? "true" : "false" }
                });

            return doc.OuterXml;
        }

        public void PublishEntity(string entityName)
        {
            var request = new PublishXmlRequest()
            {
                ParameterXml = $@"<importexportxml><entities><entity>{entityName}</entity></entities></importexportxml>"
            };

            orgService.Execute(request);
        }

        private XmlNode EnsureChildNode(XmlNode parentNode, string childNodeQuery, string childNodeName = null, System.Collections.Generic.Dictionary<string, string> attributes = null)
        {
            // When no element name is given, the query doubles as the name, so it must then be a
            // plain element name such as "events".
            childNodeName = childNodeName ?? childNodeQuery;
            attributes = attributes ?? new System.Collections.Generic.Dictionary<string, string>();

            var childNode = parentNode.SelectSingleNode(childNodeQuery);

            if (childNode == null)
            {
                childNode = parentNode.OwnerDocument.CreateElement(childNodeName);

                foreach (var attribute in attributes.Keys)
                {
                    AddAttribute(childNode, attribute, attributes[attribute]);
                }

                // A new node is appended after any siblings already present.
                parentNode.AppendChild(childNode);
            }

            return childNode;
        }

        private void AddAttribute(XmlNode node, string name, string value)
        {
            var attribute = node.OwnerDocument.CreateAttribute(name);
            attribute.Value = value;
            node.Attributes.Append(attribute);
        }
    }
}
