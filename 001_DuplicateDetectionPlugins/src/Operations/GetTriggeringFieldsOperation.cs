/*
 * Answers a request for an entity's duplicate detection triggering fields. The configured
 * triggering fields and the phonetic-expander source fields are both read with the system
 * organization service. The two lists are merged into one, and the result is written back to the
 * operation as a JSON response.
 */
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    public class GetTriggeringFieldsOperation
    {
        public void GetTriggeringFields(PluginContext pluginContext, Data.cow_duplicatedetectionoperation operation)
        {
            GetTriggeringFieldsRequest request = JsonConvert.DeserializeObject<GetTriggeringFieldsRequest>(operation.cow_Request);

            string[] triggeringFields = TriggeringFieldsHelper.GetAllTriggeringFields(pluginContext.OrganizationServiceAsSystem, request.EntityName);

            // Additively append phonetic-expander source fields.
            string[] expanderSources = EntityPhoneticExpander.GetPhoneticSourceFields(
                pluginContext.OrganizationServiceAsSystem,
                request.EntityName);
            // Union keeps the triggering fields first in their order and appends only source
            // fields not already present. For example, [a,b] with [b,c] gives [a,b,c]. Matching is
            // case-sensitive.
            triggeringFields = triggeringFields.Union(expanderSources).Distinct().ToArray();

            GetTriggeringFieldsResponse response = new GetTriggeringFieldsResponse()
            {
                Fields = triggeringFields
            };

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }
    }
}
