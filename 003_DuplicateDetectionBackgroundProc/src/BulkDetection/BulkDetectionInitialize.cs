/*
 * Starts a bulk duplicate detection run for one rule. It creates the bulk operation through
 * CreateBulkOperationOperation, reads back the new bulk operation id and source entity, and hands
 * them to UpdateBulkOperationOnBackgroundOperation as the next step. The request carries the rule
 * id, the optional record id filter and filtering view, the processor's local time, and the user
 * the detection records should be owned by. RetryExecutor retries the create call, and its JSON
 * answer is read from LastOperation only after that call has returned.
 */
using System;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using static DuplicateDetection.BackgroundProcessor.Operations.BulkDetection.FindDupesForRecordAndRule;
using Newtonsoft.Json;

namespace DuplicateDetection.BackgroundProcessor.Operations.BulkDetection
{
    public class BulkDetectionInitialize : BaseOperation<BulkDetectionInitialize.ArgsContainer>
    {
        public class ArgsContainer
        {
            public Guid RuleId { get; set; }
            public string RecordsIdFilter { get; set; }
            public string FilteringViewId { get; set; }
        }

        protected override void InternalProcessing()
        {
            var createBulkOperationRequest = new Data.Models.Requests.CreateBulkOperationRequest
            {
                RuleId = this.Args.RuleId,
                ClientDateAndTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                RecordsIdFilter = this.Args.RecordsIdFilter,
                FilteringViewId = this.Args.FilteringViewId,
                // Pin detection record ownership to the background operation owner.
                ScopeUserId = this.SchedulerId()
            };

            // The plugin operation takes its request as JSON, so the request is serialized once
            // here and the same string is reused on every retry.
            var createBulkOpsJson = JsonConvert.SerializeObject(createBulkOperationRequest);

            new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(() =>
            {
                new Plugins.Operations.CreateBulkOperationOperation().CreateBulkOperation(this.PreOperationPluginContext, this.PrepareOperation(createBulkOpsJson));
            });

            // Apart from the rule id, the bulk operation id and source entity from this answer are
            // the only values carried forward.
            var createBulkOpsResponse = JsonConvert.DeserializeObject<Data.Models.Responses.CreateBulkOperationResponse>(this.LastOperation.cow_Response);

            this.Next = new UpdateBulkOperationOnBackgroundOperation
            {
                Args = new UpdateBulkOperationOnBackgroundOperation.ArgsContainer
                {
                    RuleId = this.Args.RuleId,
                    BulkOperationId = createBulkOpsResponse.BulkOperationId,
                    EntitySchemaName = createBulkOpsResponse.SourceEntity
                }
            }.GetParameters(this);
        }

        // Scope user taken from the background operation row (owner, created by); null if it cannot be read.
        private string SchedulerId()
        {
            try { return Plugins.JobQueue.ScopeUserId(this.OrgService.Retrieve("cow_backgroundoperation", this.BackgroundOperationId, new ColumnSet("ownerid", "createdby"))); }
            catch { }
            return null;
        }

        protected override void BeforeProcessing()
        {
            this.AddLogAndsWorkingOn("Starting up...", "Initializing");
        }

        protected override void AfterProcessing()
        {
            this.AddLogAndsWorkingOn("Initialized.");
        }
    }
}
