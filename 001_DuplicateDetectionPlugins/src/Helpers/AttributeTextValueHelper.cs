/*
 * Turns one attribute of a Dataverse record into text by reading its value from the target, then
 * the pre-image, then a retrieve as system. Lookups, option sets, money and dates each get their
 * own format, and everything else goes through an en-US conversion. A lookup without a name and
 * any option set each cost an extra metadata request.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Globalization;
using System.Linq;

namespace DuplicateDetection.Plugins.Helpers
{
	public static class AttributeTextValueHelper
	{
		public static string GetTextValue(Entity record, Entity preImage, Guid recordId, string attribute, IOrganizationService orgServiceAsSystem, bool allowRetrieve = true)
		{
			// The target's value wins over the pre-image, so an update is judged on its new
			// values.
			object value = TryGetAttributeValue(record, preImage, recordId, attribute, orgServiceAsSystem, allowRetrieve);
			if(value == null)
			{
				// A missing or null value comes back as an empty string, never null.
				return "";
			}

			if(value is EntityReference lookup)
			{
				if(!string.IsNullOrWhiteSpace(lookup.Name))
				{
					return lookup.Name; // Returned on create
				}

				// With no name on the reference, the primary name column is looked up from entity
				// metadata and then read from the referenced record.
				string primaryAttribute = GetPrimaryAttributeName(lookup.LogicalName, orgServiceAsSystem);
				Entity lookupEntity = orgServiceAsSystem.Retrieve(lookup.LogicalName, lookup.Id, new ColumnSet(primaryAttribute));
				return lookupEntity.Attributes.ContainsKey(primaryAttribute) ? (string)lookupEntity[primaryAttribute] : "";
			}
			
			if(value is OptionSetValue optionSetValue)
			{
				// The option label is looked up using the record's entity name, so the record must
				// carry a logical name.
				return GetOptionSetValueName(record.LogicalName, attribute, optionSetValue.Value, orgServiceAsSystem);
			}

			if(value is Money moneyValue)
			{
				// The en-US culture keeps the decimal point fixed, so 1234.5 always becomes
				// "1234.5".
				return Convert.ToString(moneyValue.Value, new CultureInfo("en-US"));
			}

			if(value is DateTime dateTime)
			{
				// A time with no zone marked is treated as local before it is converted to UTC.
				return dateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
			}

			return Convert.ToString(value, new CultureInfo("en-US"));
		}

		private static string GetPrimaryAttributeName(string entity, IOrganizationService orgServiceAsSystem)
		{
			var attributeMetadataRequest = new RetrieveEntityRequest
			{
				LogicalName = entity,
				EntityFilters = EntityFilters.Entity
			};

			var response = orgServiceAsSystem.Execute(attributeMetadataRequest) as RetrieveEntityResponse;
			return response.EntityMetadata.PrimaryNameAttribute;
		}

		private static string GetOptionSetValueName(string entity, string attribute, int value, IOrganizationService orgServiceAsSystem)
		{
			var attributeMetadataRequest = new RetrieveAttributeRequest
			{
				EntityLogicalName = entity.ToLower(),
				LogicalName = attribute.ToLower(),
				RetrieveAsIfPublished = true
			};

			var response = (RetrieveAttributeResponse) orgServiceAsSystem.Execute(attributeMetadataRequest);
			var optionMetadata = ((EnumAttributeMetadata) response.AttributeMetadata).OptionSet.Options;

			// This is the user-localized label, so the text follows the caller's language; an
			// unmatched value yields "".
			return optionMetadata
				.Select(o => new {
					Value = o.Value.Value,
					Name = o.Label?.UserLocalizedLabel?.Label
				})
				.ToArray()
				.FirstOrDefault(o => o.Value == value)?
				.Name ?? "";
		}

		private static object TryGetAttributeValue(Entity entity, Entity preImage, Guid recordId, string attribute, IOrganizationService orgServiceAsSystem, bool allowRetrieve)
		{
			object value = null;

			if(entity.Attributes.ContainsKey(attribute))
			{
				value = entity.Attributes[attribute];
			}
			else if(preImage != null && preImage.Attributes.ContainsKey(attribute))
			{
				value = preImage.Attributes[attribute];
			}
			else if(allowRetrieve && recordId != Guid.Empty)
			{
				Entity retrievedEntity = orgServiceAsSystem.Retrieve(entity.LogicalName, recordId, new ColumnSet(attribute));
				if(retrievedEntity.Attributes.ContainsKey(attribute))
				{
					value = retrievedEntity.Attributes[attribute];
                }
			}

			return value;
		}
	}
}
