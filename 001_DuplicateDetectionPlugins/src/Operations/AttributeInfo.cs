/*
 * Holds descriptive data about one attribute: its schema and display names, numeric and text type,
 * rule support, date-time behavior, language code and option values.
 */
namespace DuplicateDetection.Plugins.Operations
{
    using global::DuplicateDetection.Data.Models;

    public class AttributeInfo
    {
        public string SchemaName { get; set; }

        public string Name { get; set; }

        public int Type { get; set; }

        public string AttributeType { get; set; }

        public bool SupportedByRules { get; set; }

        public string DateTimeBehavior { get; set; }

        public int LanguageCode { get; set; }

        public FieldOption[] Options { get; set; }
    }
}
