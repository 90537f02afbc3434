using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// The display names of some columns of a table, in the caller's language.
    /// </summary>
    public class GetLocalizedAttributesNamesOperation : BaseOperation
    {
        /// <summary>
        /// The metadata is read with the caller's service, so the labels are in the caller's
        /// language. A column without a label, or not on the table, keeps its logical name.
        /// </summary>
        public void GetAttributeNames(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            GetLocalizedAttributesNamesRequest request = JsonConvert.DeserializeObject<GetLocalizedAttributesNamesRequest>(operation.cow_Request);

            RetrieveEntityResponse response = (RetrieveEntityResponse)pluginContext.OrganizationService.Execute(new RetrieveEntityRequest
            {
                LogicalName = (request.Entity ?? "").ToLowerInvariant(),
                EntityFilters = EntityFilters.Attributes
            });

            List<GetLocalizedAttributesNamesResponse.LocalizedName> names = new List<GetLocalizedAttributesNamesResponse.LocalizedName>();
            foreach (string attribute in request.Attributes ?? new string[0])
            {
                AttributeMetadata metadata = (response.EntityMetadata.Attributes ?? new AttributeMetadata[0])
                    .FirstOrDefault(a => string.Equals(a.LogicalName, attribute, StringComparison.OrdinalIgnoreCase));

                names.Add(new GetLocalizedAttributesNamesResponse.LocalizedName
                {
                    Attribute = attribute,
                    Name = metadata?.DisplayName?.UserLocalizedLabel?.Label ?? attribute
                });
            }

            operation.cow_Response = JsonConvert.SerializeObject(new GetLocalizedAttributesNamesResponse { Names = names.ToArray() });
        }
    }
}
