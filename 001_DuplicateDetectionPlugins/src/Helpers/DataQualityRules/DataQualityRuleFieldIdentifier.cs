/*
 * Decides whether a column name looks like a generated rule field: a "dd_" prefix, then a GUID
 * segment, then at least one more underscore-separated part.
 */
using System;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public static class DataQualityRuleFieldIdentifier
    {
        public static bool IsDataQualityRuleField(string field)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                // A null or blank name counts as a rule field.
                return true;
            }

            // Quick reject: 35 is the prefix plus a GUID written as 32 digits without hyphens.
            if (field.Length < 35)
            {
                return false;
            }

            if (!field.StartsWith("dd_"))
            {
                return false;
            }

            // Splitting on underscores keeps the GUID whole, because a GUID in either hyphenated
            // or plain form has no underscores.
            string[] fieldParts = field.Replace("dd_", "").Split('_');

            if (fieldParts.Length < 2)
            {
                return false;
            }

            if (!Guid.TryParse(fieldParts[0], out Guid myuuid))
            {
                return false;
            }

            return true;
        }
    }
}
