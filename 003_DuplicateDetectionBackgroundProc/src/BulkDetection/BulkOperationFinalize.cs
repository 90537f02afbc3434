/*
 * Closes a bulk detection run and, if the rule asks for it, queues an automatic bulk merge. It
 * marks the bulk operation complete and stores the processed, result row and duplicate counts
 * passed in its arguments. It then reads the rule's auto merge settings JSON. A blank or missing
 * setting ends the step there. Otherwise that JSON, with this run's bulk operation id filled in,
 * becomes the parameters of a new queued bulk merge background operation owned by the same user as
 * the current one.
 */
using System;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Plugins.Operations;
using Microsoft.Xrm.Sdk;
using Newtonsoft.Json;

namespace DuplicateDetection.BackgroundProcessor.Operations.BulkDetection
{
    public class BulkOperationFinalize : BaseOperation<BulkOperationFinalize.ArgsContainer>
    {
        public class ArgsContainer
        {
            public Guid RuleId { get; set; }
            public Guid BulkOperationId { get; set; }
            public int ProcessedRecords { get; set; }
            public int DupeCount { get; set; }
            public int ResultRowsFound { get; set; }
        }

        protected override void InternalProcessing()
        {
            DetectionRunCompletion.Complete(this.OrgService, this.Args.BulkOperationId);
            DetectionRunCompletion.StoreCounts(this.OrgService, this.Args.BulkOperationId, this.Args.ProcessedRecords, this.Args.ResultRowsFound, this.Args.DupeCount);

            string settingsJson = null;
            using (var context = new DataContext(this.OrgService))
            {
                // FirstOrDefault yields null when no rule has this id, and the blank check below
                // treats that like a rule without auto merge.
                settingsJson = context.cow_duplicatedetectionruleSet
                    .Where(r => r.cow_duplicatedetectionruleId == this.Args.RuleId)
                    .Select(r => r.cow_AutoMergeBackgroundSettings)
                    .FirstOrDefault();
            }

            if (string.IsNullOrWhiteSpace(settingsJson))
            {
                return;
            }

            // The rule stores a background operation template with empty placeholders; fill in this run.
            settingsJson = settingsJson.Replace("\"BulkOperationId\": \"\"", $"\"BulkOperationId\": \"{this.Args.BulkOperationId}\"");
            // The replacement above only matches the placeholder written exactly as
            // "BulkOperationId": "" with one space after the colon; any other spelling leaves the
            // template as it is.
            var backgroundOperation = new cow_backgroundoperation
            {
                cow_name = "Auto bulk merge " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                cow_Type = new OptionSetValue((int)cow_backgroundoperation_Type.BulkMerge),
                statuscode = new OptionSetValue((int)cow_backgroundoperation_statuscode.Queued),
                cow_BulkOperationId = new EntityReference(cow_duplicatedetectionbulkoperation.EntityLogicalName, this.Args.BulkOperationId),
                cow_Repeated = false,
                cow_Parameters = settingsJson
            };
            Plugins.Operations.JobOwnership.CreateOwnedBy(this.OrgService, backgroundOperation, Plugins.Operations.JobOwnership.UserOwner(this.OrgService, this.BackgroundOperationId));
        }

        protected override void BeforeProcessing()
        {
        }

        protected override void AfterProcessing()
        {
            this.AddLogAndsWorkingOn($"Finished. Processed {this.Args.ProcessedRecords} records and found {this.Args.DupeCount} duplicates.", "Done");
            // This class sets no Next step, so the run is deactivated here, after the final log
            // entry.
            this.Deactivate(false);
        }
    }
}
