/*
 * Base class for operations, supplying the two delimiter strings used to build packed text
 * responses and a sanitiser that keeps field values from colliding with them. It also maps
 * attribute type codes to numeric option values and offers create/update helpers that route
 * single-record writes through Common.ExecuteQuiet.
 */
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public abstract class BaseOperation
    {
        public static readonly string SplitCharacter = "###";
        public static readonly string SplitCharacter2 = "@@@";
        /// <summary>
        /// Replaces every '#' and '@' character with a space, not only full delimiter runs, so a
        /// value can never form "###" or "@@@". Example: "a#b@c" becomes "a b c". Null and empty
        /// input is returned unchanged.
        /// </summary>
        public static string SanitiseForDelimitedResponse(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return value.Replace(SplitCharacter[0], ' ').Replace(SplitCharacter2[0], ' ');
        }
        /// <summary>
        /// Whole-number, lookup-like and option-like codes are grouped onto shared values. Null and
        /// any unlisted code, such as String or Memo, fall through to 100000000.
        /// </summary>
        public int GetDupeDecAttributeType(AttributeTypeCode? attributeTypeCode)
        {
            if (attributeTypeCode != null)
            {
                switch (attributeTypeCode)
                {
                    case AttributeTypeCode.Integer:
                    case AttributeTypeCode.BigInt:
                        return 100000008;
                    case AttributeTypeCode.Boolean:
                        return 100000002;
                    case AttributeTypeCode.Customer:
                    case AttributeTypeCode.Lookup:
                    case AttributeTypeCode.Owner:
                        return 100000007;
                    case AttributeTypeCode.DateTime:
                        return 100000006;
                    case AttributeTypeCode.Decimal:
                        return 100000004;
                    case AttributeTypeCode.Money:
                        return 100000005;
                    case AttributeTypeCode.Double:
                        return 100000003;
                    case AttributeTypeCode.Picklist:
                    case AttributeTypeCode.State:
                    case AttributeTypeCode.Status:
                        return 100000001;
                    default:
                        break;
                }
            }
            return 100000000;
        }
        /// <summary>
        /// Wraps the entity in a CreateRequest rather than calling Create, so the write goes
        /// through Common.ExecuteQuiet. UpdateNoPlugins does the same with an UpdateRequest.
        /// </summary>
        public void CreateNoPlugins(IOrganizationService orgService, Entity target)
        {
            CreateRequest request = new CreateRequest
            {
                Target = target
            };
            Common.ExecuteQuiet(orgService, request);
        }

        public void UpdateNoPlugins(IOrganizationService orgService, Entity target)
        {
            UpdateRequest request = new UpdateRequest
            {
                Target = target
            };
            Common.ExecuteQuiet(orgService, request);
        }
    }
}
