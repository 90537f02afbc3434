/*
 * Lists the names of saved views for the entity type code given in cow_Request, leaving out views
 * whose FetchXML is user-scoped, sorted by name, each followed by SplitCharacter in cow_Response.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;
using System.Text;

namespace DuplicateDetection.Plugins.Operations
{
    public class GetViewsOperation : BaseOperation
    {
        public void GetViews(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // An empty or whitespace request leaves cow_Response unchanged.
            if (!string.IsNullOrWhiteSpace(operation.cow_Request))
            {
                var dataContext = new DataContextNoLock(pluginContext.OrganizationServiceAsSystem);
                var requestedObjectTypeCode = operation.cow_Request;

                var returnList = dataContext.SavedQuerySet.Where(v => v.ReturnedTypeCode == requestedObjectTypeCode).Select(v => new { v.Name, v.FetchXml }).ToList();
                var responseStringBuilder = new StringBuilder();

                // The user-scope check runs in memory on the fetched list, so the server query
                // filters only by type code.
                foreach (var v in returnList.Where(v => !FetchXmlUserScope.IsUserScoped(v.FetchXml)).OrderBy(v => v.Name))
                {
                    responseStringBuilder.Append(v.Name);
                    // The separator follows every name, including the last, so a non-empty
                    // response ends with SplitCharacter.
                    responseStringBuilder.Append(SplitCharacter);
                }

                operation.cow_Response = responseStringBuilder.ToString();
            }
        }
    }
}
