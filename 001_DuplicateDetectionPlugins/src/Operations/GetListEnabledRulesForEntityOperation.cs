/*
 * Reads the JSON request from the operation record and queries the active rule rows whose source
 * table is the requested one and whose cow_enableforlistview is true. It writes their ids and
 * names back as JSON, ordered by name. The query runs with the system service, so the list does
 * not depend on the caller's access to rules.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// The active duplicate detection rules of a table that are switched on for list views
    /// (cow_enableforlistview), by name.
    /// </summary>
    public class GetListEnabledRulesForEntityOperation : BaseOperation
    {
        public void GetRules(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Only EntityLogicalName is read from the request.
            GetListEnabledRulesForEntityRequest request = JsonConvert.DeserializeObject<GetListEnabledRulesForEntityRequest>(operation.cow_Request);

            QueryExpression query = new QueryExpression("cow_duplicatedetectionrule")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_duplicatedetectionruleid", "cow_name")
            };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            // A null table name is sent as "" instead of a null condition value.
            query.Criteria.AddCondition("cow_sourceentity", ConditionOperator.Equal, request.EntityLogicalName ?? "");
            query.Criteria.AddCondition("cow_enableforlistview", ConditionOperator.Equal, true);
            query.AddOrder("cow_name", OrderType.Ascending);

            // Only the id and the name of each rule are returned, collected over every page
            // Common.GetAllWithPaging gives back.
            GetListEnabledRulesForEntityResponse response = new GetListEnabledRulesForEntityResponse
            {
                AvailableRules = Common.GetAllWithPaging(query, pluginContext.OrganizationServiceAsSystem)
                    .Select(r => new DuplicateDetectionRuleBase
                    {
                        DuplicateDetectionRuleId = r.Id,
                        Name = r.GetAttributeValue<string>("cow_name")
                    })
                    .ToArray()
            };

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }
    }
}
