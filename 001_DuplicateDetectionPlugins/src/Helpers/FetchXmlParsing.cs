using System.Collections.Generic;
using System.Xml;

namespace DuplicateDetection.Plugins.Helpers
{
    /// <summary>
    /// Reads the field names that a FetchXml query filters on. Only conditions under the entity's
    /// own filter count; filters inside link-entity are not reached.
    /// </summary>
    public static class FetchXmlParsing
    {
        public static string[] GetTopLevelConditionFields(string fetchXml)
        {
            // Any failure gives an empty array instead of an exception. This includes a malformed
            // document and a condition with no attribute.
            try
            {
                // Require that the FetchXml parses correctly
                var doc = new XmlDocument();
                doc.LoadXml(fetchXml);

                // Give me all of the conditions under the top level filter
                var conditionNodes = doc.SelectNodes("/fetch/entity/filter//condition");
                var results = new List<string>();

                // If there are conditions, extract their "attribute" fields
                foreach (XmlNode node in conditionNodes)
                {
                    results.Add(node.Attributes["attribute"].Value);
                }

                return results.ToArray();
            }
            catch
            {
                return new string[0];
            }
        }
    }
}
