/*
 * Creates a bulk duplicate-detection record from a JSON request that names a rule, then sets its
 * report link and an optional owner, and returns a JSON response. The rule's name and source
 * entity are read through the system service, the record is created with OrganizationService, and
 * the follow-up update runs as system. GetBulkReportUrl needs the new record's id, so creation and
 * the URL update have to be two separate calls in that order.
 */
namespace DuplicateDetection.Plugins.Operations
{
    using System;
    using System.Linq;
    using global::DuplicateDetection.Data;
    using global::DuplicateDetection.Data.Models.Requests;
    using global::DuplicateDetection.Data.Models.Responses;
    using global::DuplicateDetection.Plugins.Helpers;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using JsonConvert = global::DuplicateDetection.Plugins.Helpers.JsonConvert;

    public class CreateBulkOperationOperation : BaseOperation
    {
        public void CreateBulkOperation(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            // Parsing uses the project's own JsonConvert helper, which the alias above selects by
            // name.
            var request = JsonConvert.DeserializeObject<CreateBulkOperationRequest>(operation.cow_Request);

            var dataContext = new DataContext(pluginContext.OrganizationServiceAsSystem);

            // Only the first rule with the requested id is read, and a null name or source entity
            // becomes an empty string, so the record name and the response never carry null.
            var nameSourceEntity = dataContext.cow_duplicatedetectionruleSet
                .Where(r => r.cow_duplicatedetectionruleId == request.RuleId)
                .Select(r => new { Name = r.cow_name ?? "", SourceEntity = r.cow_SourceEntity ?? "" })
                .FirstOrDefault();

            // No matching rule means nothing is created.
            if (nameSourceEntity == null)
            {
                throw new InvalidPluginExecutionException("Invalid rule ID - rule not found.");
            }

            // The record name is the rule name, a space, then the client's date text, e.g. rule
            // "Accounts" with client text "T" gives "Accounts T".
            var bulkDetection = new cow_duplicatedetectionbulkoperation
            {
                cow_name = nameSourceEntity.Name + " " + request.ClientDateAndTime,
                cow_DuplicateDetectionRuleId = new EntityReference(cow_duplicatedetectionrule.EntityLogicalName, request.RuleId),
                cow_typename = nameSourceEntity.SourceEntity,
                cow_RecordIdsFilter = request.RecordsIdFilter,
                cow_FilteringViewId = request.FilteringViewId
            };

            var bulkOperationId = pluginContext.OrganizationService.Create(bulkDetection);
            // The URL embeds the id returned by Create, so it can only be built once the record
            // exists.
            var reportUrl = this.GetBulkReportUrl(pluginContext, bulkOperationId);

            // This entity carries only the id and the fields to change, so the update touches just
            // the report URL and possibly the owner.
            var update = new cow_duplicatedetectionbulkoperation
            {
                cow_duplicatedetectionbulkoperationId = bulkOperationId,
                cow_ReportURL = reportUrl
            };

            Guid userId;
            // The owner changes only when ScopeUserId is non-blank, parses as a GUID and is not
            // Guid.Empty; otherwise the owner set at creation stays.
            if (!string.IsNullOrWhiteSpace(request.ScopeUserId) && Guid.TryParse(request.ScopeUserId, out userId) && userId != Guid.Empty)
            {
                update.OwnerId = new EntityReference(SystemUser.EntityLogicalName, userId);
            }

            pluginContext.OrganizationServiceAsSystem.Update(update);

            var response = new CreateBulkOperationResponse
            {
                SourceEntity = nameSourceEntity.SourceEntity,
                RuleName = nameSourceEntity.Name,
                BulkOperationId = bulkOperationId,
                ReportUrl = reportUrl
            };

            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        private string GetBulkReportUrl(PluginContext pluginContext, Guid bulkOperationId)
        {
            var context = new DataContextNoLock(pluginContext.OrganizationServiceAsSystem);

            // If no report has this name, FirstOrDefault yields Guid.Empty, which still goes into
            // the URL.
            var reportId = context.ReportSet
                .Where(r => r.Name == "Bulk Detection Duplicates Report")
                .Select(r => r.ReportId.Value)
                .FirstOrDefault();

            var metadataRequest = new RetrieveEntityRequest
            {
                LogicalName = cow_duplicatedetectionbulkoperation.EntityLogicalName,
                EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity
            };

            var metadataResponse = pluginContext.OrganizationServiceAsSystem.Execute(metadataRequest) as RetrieveEntityResponse;
            // The type code stays 0 when the response is not a RetrieveEntityResponse, and
            // GetValueOrDefault also turns a missing code into 0.
            var objectTypeCode = 0;
            if (metadataResponse != null)
            {
                objectTypeCode = metadataResponse.EntityMetadata.ObjectTypeCode.GetValueOrDefault();
            }

            // Ids use the D format (hyphens, no braces) and are wrapped in %7b and %7d, the
            // URL-encoded braces.
            return $"/crmreports/viewer/viewer.aspx?action=run&context=records&helpID=BulkDetectionDuplicates.rdl&id=%7b{reportId:D}%7d&records=%7b{bulkOperationId:D}%7d&recordstype={objectTypeCode}";
        }
    }
}
