/*
 * Links the background operation to the bulk operation created in the previous step by setting its
 * bulk operation lookup, with the update retried through RetryExecutor. It then queues
 * BulkOperationGetAllRecords with the same rule, bulk operation and entity.
 */
using System;
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.BackgroundProcessor.Operations.BulkDetection
{
    public class UpdateBulkOperationOnBackgroundOperation : BaseOperation<UpdateBulkOperationOnBackgroundOperation.ArgsContainer>
    {
        public class ArgsContainer
        {
            public Guid RuleId { get; set; }
            public string EntitySchemaName { get; set; }
            public Guid BulkOperationId { get; set; }
        }

        protected override void InternalProcessing()
        {
            UpdateBulkOperationLookup(this.BackgroundOperationId, this.Args.BulkOperationId);
            // Set after the lookup update call returns, so the next step is only queued once the
            // link has been written.
            this.Next = new BulkOperationGetAllRecords
            {
                Args = new BulkOperationGetAllRecords.ArgsContainer
                {
                    RuleId = this.Args.RuleId,
                    BulkOperationId = this.Args.BulkOperationId,
                    EntitySchemaName = this.Args.EntitySchemaName
                }
            }.GetParameters(this);
        }

        private void UpdateBulkOperationLookup(Guid backgroundOperationId, Guid bulkOperationId)
        {
            new RetryExecutor(NLog.LogManager.GetCurrentClassLogger()).Execute(() =>
            {
                // Only the id and the lookup are set, so the update touches no other column of the
                // background operation row.
                var backgroundOperation = new cow_backgroundoperation
                {
                    Id = this.BackgroundOperationId,
                    cow_BulkOperationId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, bulkOperationId)
                };
                this.OrgService.Update(backgroundOperation);
            });
        }

        protected override void BeforeProcessing()
        {
            this.AddLogAndsWorkingOn("Updating Bulk Operation on Background Operation...", "Updating background operation");
        }

        protected override void AfterProcessing()
        {
            this.AddLogAndsWorkingOn("Updated.");
        }
    }
}
