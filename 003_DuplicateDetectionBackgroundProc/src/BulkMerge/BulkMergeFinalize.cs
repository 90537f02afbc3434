/*
 * Last step of a bulk merge chain. It takes no arguments, writes a final log line and working-on
 * text, and closes the background operation record as succeeded.
 */
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using OptionSetValue = Microsoft.Xrm.Sdk.OptionSetValue;

namespace DuplicateDetection.BackgroundProcessor.Operations.BulkMerge
{
    public class BulkMergeFinalize : BaseOperation<BulkMergeFinalize.ArgsContainer>
    {
        public class ArgsContainer
        {
        }

        protected override void AfterProcessing()
        {
        }

        protected override void BeforeProcessing()
        {
        }

        protected override void InternalProcessing()
        {
            AddLogAndsWorkingOn("Bulk merge finished.", "Done");

            Deactivate();
        }
    }
}
