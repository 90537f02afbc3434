/*
 * Lists the tables that have a display label in the user's language for a picker, with flags
 * saying whether each is an activity, is usable and can take new columns. All entity metadata is
 * fetched once with the system service, and each labelled table becomes a Row. The rows are sorted
 * by label and written as delimited text to the operation's response. IsUsable decides usability,
 * relying on LooksDeprecated and HasBracketedDeprecated to spot labels that mark a table as
 * deprecated.
 */
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System.Linq;
using System.Text;
using System;
using Microsoft.Xrm.Sdk.Metadata;
using System.Collections.Generic;

namespace DuplicateDetection.Plugins.Operations
{
    public class GetEntitiesOperations : BaseOperation
    {
        public void GetEntities(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Only entity-level metadata is requested; no attributes or relationships are loaded.
            var metadata = new RetrieveAllEntitiesRequest()
            {
                EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity
            };

            var entities = (RetrieveAllEntitiesResponse)pluginContext.OrganizationServiceAsSystem.Execute(metadata);
            if (entities != null)
            {
                var returnValue = new StringBuilder();

                var rows = new List<Row>();

                foreach (EntityMetadata entity in entities.EntityMetadata)
                {
                    // Tables without a label in the user's language are left out of the list
                    // entirely, not just marked unusable.
                    if (entity.DisplayName.UserLocalizedLabel != null)
                    {
                        string label = entity.DisplayName.UserLocalizedLabel.Label;
                        // A null IsActivity or CanCreateAttributes is reported as false.
                        rows.Add(new Row()
                        {
                            Logical = entity.LogicalName,
                            Label = label,
                            IsActivity = entity.IsActivity.GetValueOrDefault(),
                            Usable = IsUsable(entity, label),
                            CanAddColumn = entity.CanCreateAttributes != null && entity.CanCreateAttributes.Value
                        });
                    }
                }

                // Each row is written as logical name, label, activity, usable and can-add-column,
                // separated by SplitCharacter2 and closed by SplitCharacter, so the text ends with
                // a trailing SplitCharacter; booleans are written as lowercase "true" or "false".
                foreach (Row row in rows.OrderBy(i => i.Label))
                {
                    returnValue.Append(row.Logical);
                    returnValue.Append(SplitCharacter2);
                    returnValue.Append(row.Label);          // may already carry the "Deprecated" marker, shown as-is
                    returnValue.Append(SplitCharacter2);
                    returnValue.Append(row.IsActivity ? "true" : "false");
                    returnValue.Append(SplitCharacter2);
                    returnValue.Append(row.Usable ? "true" : "false");
                    returnValue.Append(SplitCharacter2);
                    returnValue.Append(row.CanAddColumn ? "true" : "false");
                    returnValue.Append(SplitCharacter);
                }

                // With no labelled tables the response is an empty string.
                operation.cow_Response = returnValue.ToString();
            }
        }

        /// <summary>
        /// Holds one table's values between collection and the sorted write-out.
        /// </summary>
        private sealed class Row
        {
            public string Logical;
            public string Label;
            public bool IsActivity;
            public bool Usable;
            public bool CanAddColumn;
        }

        // A table is not usable when it is:
        //   - private;
        //   - an intersect table (the n:n join tables);
        //   - not valid for Advanced Find;
        //   - without a primary name column;
        //   - marked as deprecated in its label.
        private static bool IsUsable(EntityMetadata metadata, string label)
        {
            // Checks run in the listed order and the first one that fails decides; a null flag
            // counts as false, so a table with no IsValidForAdvancedFind value is unusable.
            if (metadata.IsPrivate.GetValueOrDefault())
            {
                return false;
            }

            if (metadata.IsIntersect.GetValueOrDefault())
            {
                return false;
            }

            if (!metadata.IsValidForAdvancedFind.GetValueOrDefault())
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(metadata.PrimaryNameAttribute))
            {
                return false;
            }

            if (LooksDeprecated(label))
            {
                return false;
            }

            return true;
        }

        // A table counts as deprecated when its label contains Deprecated in brackets or
        // parentheses, or starts with the word "deprecated".
        private static bool LooksDeprecated(string label)
        {
            // A blank label is never treated as deprecated.
            if (string.IsNullOrWhiteSpace(label))
            {
                return false;
            }

            if (HasBracketedDeprecated(label))
            {
                return true;
            }

            // Leading spaces are ignored, and the word must end the label or be followed by
            // whitespace: "Deprecated Orders" and "  deprecated" match, "DeprecatedOrders" and
            // "Deprecated-Orders" do not.
            string trimmed = label.TrimStart();
            return trimmed.StartsWith("deprecated", StringComparison.OrdinalIgnoreCase)
                && (trimmed.Length == "deprecated".Length || char.IsWhiteSpace(trimmed["deprecated".Length]));
        }

        // True when the label contains (deprecated), [Deprecated], etc.
        private static bool HasBracketedDeprecated(string label)
        {
            // Each '(' or '[' is paired with the first matching closer after it, and the trimmed
            // text between them must equal deprecated, ignoring case; for "x (y (Deprecated))" the
            // first '(' gives "y (Deprecated" and fails, and the second gives "Deprecated" and
            // succeeds.
            for (int i = 0; i < label.Length; i++)
            {
                char opener = label[i];
                if (opener != '(' && opener != '[')
                {
                    continue;
                }

                char closer = opener == '(' ? ')' : ']';
                int end = label.IndexOf(closer, i + 1);
                // An opener with no matching closer after it is skipped, and mixed pairs never
                // match, so "(deprecated]" is false.
                if (end < 0)
                {
                    continue;
                }

                if (string.Equals(label.Substring(i + 1, end - i - 1).Trim(), "deprecated", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
