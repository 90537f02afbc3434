/*
 * Creates label records for one locale from a reference XML web resource, adding only area and
 * identifier pairs that have no active label for that locale yet. CreateLabels reads the locale
 * from the request and builds a key set of existing labels. It then deserializes the XML into
 * LabelsRoot, Area and Label, and creates one cow_label for each missing pair. Running it again
 * creates only the labels still missing.
 */
using System.Linq;
using System.Text;
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DuplicateDetection.Plugins.Operations
{
    public class CreateLabelsOperation
    {
        public void CreateLabels(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // The request carries the locale id as a decimal string, so "1036" gives 1036.
            var lcid = int.Parse(operation.cow_Request);

            var data = new DataContext(pluginContext.OrganizationServiceAsSystem);
            // Only active labels of this locale are counted, so an inactive label does not stop a
            // new one from being created.
            var existing = GetHashSetOfExisting(data, lcid);

            var referenceLabels = GetReferenceLabels(data);

            foreach (var area in referenceLabels.Areas)
            {
                foreach (var i in area.Labels)
                {
                    var key = ToKey(area.Name, i.Name);

                    // Pairs already present are skipped, so existing label text is never
                    // overwritten.
                    if(existing.Contains(key)){ continue; }

                    // For area "Errors", label "Required" and locale 1036, the name is
                    // "Errors\Required (1036)"; the label text is trimmed of surrounding
                    // whitespace.
                    var label = new cow_label() {
                        cow_name = $"{area.Name}\\{i.Name} ({lcid})",
                        cow_Area = area.Name,
                        cow_Identifier = i.Name,
                        cow_Label = i.Value.Trim(),
                        cow_LocaleID = lcid,
                        statecode = cow_labelState.Active
                    };

                    pluginContext.OrganizationServiceAsSystem.Create(label);
                }
            }
        }

        private HashSet<string> GetHashSetOfExisting(DataContext data, int lcid)
        {
            var rows = data.cow_labelSet
                .Where(l => l.cow_LocaleID == lcid && l.statecode == cow_labelState.Active)
                .Select(l => new { Area = l.cow_Area ?? "", Identifier = l.cow_Identifier ?? "" })
                .ToArray();

            var existing = new HashSet<string>();

            foreach (var i in rows)
            {
                var key = ToKey(i.Area, i.Identifier);

                if (existing.Contains(key)) { continue; }

                existing.Add(key);
            }

            return existing;
        }

        private LabelsRoot GetReferenceLabels(DataContext data)
        {
            // The web resource content is base64 text; it is decoded to bytes and then read as
            // UTF-8 XML.
            var bytes = Convert.FromBase64String(
                data.WebResourceSet
                    .Where(wr => wr.Name == "cow_/Misc/labels.xml")
                    .Select(wr => wr.Content)
                    .FirstOrDefault()
            );

            var xml = Encoding.UTF8.GetString(bytes);

            var xs = new XmlSerializer(typeof(LabelsRoot));

            return (LabelsRoot) xs.Deserialize(new StringReader(xml));
        }

        private string ToKey(string area, string identifier)
        {
            // Area "Errors" and identifier "Required" give the key "Errors#Required".
            return area + "#" + identifier;
        }

        /// <summary>
        /// The expected shape is a labels root holding area elements with a name attribute, each
        /// holding label elements whose name attribute is the identifier and whose text is the
        /// label.
        /// </summary>
        [XmlRoot("labels")]
        public class LabelsRoot
        {
            [XmlElement("area")]
            public Area[] Areas { get; set; }
        }

        public class Area
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlElement("label")]
            public Label[] Labels { get; set; }
        }

        public class Label
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlText]
            public string Value { get; set; }
        }
    }
}
