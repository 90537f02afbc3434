/*
 * Returns the fields of a table as JSON, for choosing fields in rules and matching. The whole
 * cow_Request text is the table's logical name, and all attribute metadata is retrieved as the
 * system user. Fields with no display label in the user's language are dropped; the rest are
 * mapped with their type, date behavior, option list and rule support, sorted by label, and
 * written to cow_Response. When the request is blank or the metadata call returns nothing usable,
 * cow_Response is not assigned.
 */
using DuplicateDetection.Plugins.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class GetFieldsOperation : BaseOperation
    {
        /// <summary>
        /// textOnly narrows the result to String and Memo fields and defaults to false.
        /// </summary>
        public void GetFields(PluginContext pluginContext, Data.cow_duplicatedetectionoperation operation, bool textOnly = false)
        {
            string entityLogicalName = operation.cow_Request;
            if (!string.IsNullOrWhiteSpace(entityLogicalName))
            {
                // EntityFilters.Attributes makes the response include the table's attribute list,
                // which the loop below walks.
                var retrieveDetailsEntity = new Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest()
                {
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes,
                    LogicalName = entityLogicalName
                };


                // The as cast yields null for any other response type, in which case nothing is
                // written.
                var response = pluginContext.OrganizationServiceAsSystem.Execute(retrieveDetailsEntity) as Microsoft.Xrm.Sdk.Messages.RetrieveEntityResponse;
                if (response != null && response.EntityMetadata != null && response.EntityMetadata.Attributes != null)
                {
                    List<AttributeInfo> AttributesRaw = new List<AttributeInfo>();

                    foreach (Microsoft.Xrm.Sdk.Metadata.AttributeMetadata attribute in response.EntityMetadata.Attributes)
                    {

                        // A field with no label in the user's language is left out of the list
                        // entirely, whatever its type.
                        if (attribute.DisplayName.UserLocalizedLabel != null)
                        {
                            var attributeType = GetDupeDecAttributeType(attribute.AttributeType);

                            // Stays null for non-date fields and for any date behavior other than
                            // the three mapped here.
                            string dateTimeBehavior = null;
                            Microsoft.Xrm.Sdk.Metadata.DateTimeAttributeMetadata attributeMetadata = attribute as Microsoft.Xrm.Sdk.Metadata.DateTimeAttributeMetadata;
                            if (attributeMetadata != null)
                            {
                                if (attributeMetadata.DateTimeBehavior == Microsoft.Xrm.Sdk.Metadata.DateTimeBehavior.DateOnly)
                                {
                                    dateTimeBehavior = Data.Models.DateTimeBahaviors.DateOnly;
                                }
                                else if (attributeMetadata.DateTimeBehavior == Microsoft.Xrm.Sdk.Metadata.DateTimeBehavior.TimeZoneIndependent)
                                {
                                    dateTimeBehavior = Data.Models.DateTimeBahaviors.TimeZoneIndependent;
                                }
                                else if (attributeMetadata.DateTimeBehavior == Microsoft.Xrm.Sdk.Metadata.DateTimeBehavior.UserLocal)
                                {
                                    dateTimeBehavior = Data.Models.DateTimeBahaviors.UserLocal;
                                }
                            }


                            var typeCode = attribute.AttributeType;
                            bool isTextMatchSupported = typeCode == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.String || typeCode == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Memo;
                            // Applied after the label check, so with textOnly a field needs both a
                            // user-language label and a text type.
                            if (textOnly && !isTextMatchSupported)
                            {
                                continue;
                            }

                            // Rule support and options are worked out for every listed field,
                            // including fields the rules cannot use, so the caller can still show
                            // them.
                            AttributesRaw.Add(new AttributeInfo
                            {
                                SchemaName = attribute.LogicalName,
                                Name = attribute.DisplayName.UserLocalizedLabel.Label,
                                Type = attributeType,
                                AttributeType = typeCode.HasValue ? typeCode.Value.ToString() : null,
                                SupportedByRules = IsSupportedByRules(attribute),
                                LanguageCode = attribute.DisplayName.UserLocalizedLabel.LanguageCode,
                                DateTimeBehavior = dateTimeBehavior,
                                Options = ReadOptions(attribute),
                            });
                        }
                    }

                    var attributes = new List<Data.Models.Field>();
                    // Sorted by display label using the default string comparer; fields with equal
                    // labels keep their metadata order, since OrderBy is stable.
                    foreach (var item in AttributesRaw.OrderBy(i => i.Name))
                    {
                        attributes.Add(new Data.Models.Field
                        {
                            SchemaName = item.SchemaName,
                            Name = item.Name,
                            Type = item.Type,
                            AttributeType = item.AttributeType,
                            SupportedByRules = item.SupportedByRules,
                            DateTimeBehavior = item.DateTimeBehavior,
                            LanguageCode = item.LanguageCode,
                            Options = item.Options,
                        });
                    }
                    // The JSON carries only the Fields array, already in label order.
                    var result = new Data.Models.Responses.GetFieldsResponse
                    {
                        Fields = attributes.ToArray(),
                    };
                    operation.cow_Response = Helpers.JsonConvert.SerializeObject(result);
                }
            }
        }

        /// <summary>
        /// Checks run in order: no type, a deprecated version, a label starting with "(Deprecated)"
        /// in any case, and guid columns are all refused before the type list is consulted.
        /// </summary>
        private static bool IsSupportedByRules(Microsoft.Xrm.Sdk.Metadata.AttributeMetadata attributeMetadata)
        {
            var typeCode = attributeMetadata?.AttributeType;
            if (!typeCode.HasValue)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(attributeMetadata.DeprecatedVersion))
            {
                return false;
            }

            var displayName = attributeMetadata.DisplayName?.UserLocalizedLabel?.Label;
            if (displayName != null && displayName.StartsWith("(Deprecated)", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (typeCode.Value == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Uniqueidentifier)
            {
                return false;
            }
            // Virtual columns are accepted only when they carry options, such as a multi-select
            // choice column; other virtual columns are refused.
            if (typeCode.Value == Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Virtual)
            {
                return attributeMetadata is Microsoft.Xrm.Sdk.Metadata.EnumAttributeMetadata;
            }

            switch (typeCode.Value)
            {
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.BigInt:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Boolean:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Customer:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.DateTime:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Decimal:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Double:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Integer:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Lookup:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Memo:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Money:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Owner:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.String:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Picklist:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.State:
                case Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Status:
                    return true;
                // Any type not listed above cannot be used by rules.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the choices a field offers as label and value text pairs, or null when it has
        /// none.
        /// </summary>
        private static Data.Models.FieldOption[] ReadOptions(Microsoft.Xrm.Sdk.Metadata.AttributeMetadata attributeMetadata)
        {
            var enumAttribute = attributeMetadata as Microsoft.Xrm.Sdk.Metadata.EnumAttributeMetadata;
            if (enumAttribute?.OptionSet?.Options != null)
            {
                // Options without a value or without a user-language label are dropped, and values
                // become text, e.g. 100000000 becomes "100000000".
                return enumAttribute.OptionSet.Options
                    .Where(o => o.Value.HasValue && o.Label?.UserLocalizedLabel != null)
                    .Select(o => new Data.Models.FieldOption
                    {
                        Label = o.Label.UserLocalizedLabel.Label,
                        Value = o.Value.Value.ToString(),
                    })
                    .ToArray();
            }

            // Yes/no fields map to "0" for the false option and "1" for the true option, in that
            // order.
            var booleanAttribute = attributeMetadata as Microsoft.Xrm.Sdk.Metadata.BooleanAttributeMetadata;
            if (booleanAttribute?.OptionSet != null)
            {
                var boolOptions = new List<Data.Models.FieldOption>();
                if (booleanAttribute.OptionSet.FalseOption?.Label?.UserLocalizedLabel != null)
                {
                    boolOptions.Add(new Data.Models.FieldOption
                    {
                        Label = booleanAttribute.OptionSet.FalseOption.Label.UserLocalizedLabel.Label,
                        Value = "0",
                    });
                }
                if (booleanAttribute.OptionSet.TrueOption?.Label?.UserLocalizedLabel != null)
                {
                    boolOptions.Add(new Data.Models.FieldOption
                    {
                        Label = booleanAttribute.OptionSet.TrueOption.Label.UserLocalizedLabel.Label,
                        Value = "1",
                    });
                }
                // Returns null rather than an empty array when neither option has a user-language
                // label.
                return boolOptions.Count > 0 ? boolOptions.ToArray() : null;
            }

            // Every field type without an option set has no options.
            return null;
        }
    }
}
