using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// The status reasons of a table that belong to an inactive state, which a merge can give the
    /// record it merges away.
    /// </summary>
    public class GetInactiveStatusesOperation : BaseOperation
    {
        /// <summary>
        /// The request is the table's logical name. A blank request leaves cow_Response unset.
        /// </summary>
        public void GetInactiveStatuses(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            string logical = operation.cow_Request;
            if (string.IsNullOrWhiteSpace(logical))
            {
                return;
            }

            GetInactiveStatusesResponse response = GetInactiveStatusesFormatted(pluginContext.OrganizationService, pluginContext.OrganizationServiceAsSystem, logical.Trim().ToLowerInvariant());
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Every statuscode option whose state is not 0 (active), labelled in the user's language.
        /// The metadata is read with <paramref name="userService"/> for that language, and with
        /// <paramref name="systemService"/> when the user's read fails.
        /// </summary>
        public GetInactiveStatusesResponse GetInactiveStatusesFormatted(IOrganizationService userService, IOrganizationService systemService, string entity)
        {
            RetrieveAttributeRequest request = new RetrieveAttributeRequest
            {
                EntityLogicalName = entity,
                LogicalName = "statuscode",
                RetrieveAsIfPublished = true
            };

            RetrieveAttributeResponse response;
            try
            {
                response = (RetrieveAttributeResponse)userService.Execute(request);
            }
            catch (Exception)
            {
                response = (RetrieveAttributeResponse)systemService.Execute(request);
            }

            List<GetInactiveStatusesResponse.InactiveStatus> statuses = new List<GetInactiveStatusesResponse.InactiveStatus>();
            StatusAttributeMetadata metadata = response.AttributeMetadata as StatusAttributeMetadata;
            if (metadata != null && metadata.OptionSet != null)
            {
                foreach (OptionMetadata option in metadata.OptionSet.Options)
                {
                    StatusOptionMetadata status = option as StatusOptionMetadata;
                    if (status == null || status.State == null || status.State.Value == 0 || status.Value == null)
                    {
                        continue;
                    }

                    statuses.Add(new GetInactiveStatusesResponse.InactiveStatus
                    {
                        StateCode = status.State.Value,
                        StatusCode = status.Value.Value,
                        StatusName = status.Label?.UserLocalizedLabel?.Label ?? status.Value.Value.ToString()
                    });
                }
            }

            return new GetInactiveStatusesResponse { Statuses = statuses.ToArray() };
        }
    }
}
