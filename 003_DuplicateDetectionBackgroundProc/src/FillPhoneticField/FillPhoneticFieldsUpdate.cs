/*
 * Fills phonetic keys one page at a time, each step chaining a new instance of itself with a
 * cursor until a page scans no records. InternalProcessing sends a page request to
 * BulkPhoneticFill in-process and keeps the page's updated count, scanned count and last id in
 * fields. AfterProcessing uses the scanned count to decide whether to stop, adds the updated count
 * to the running total, and passes the last id on as the next cursor. The args extend the
 * initialize step's container, so all settings, counters and the cursor travel between steps.
 */
using System;
using static DuplicateDetection.Plugins.Operations.BulkPhoneticFill;

namespace DuplicateDetection.BackgroundProcessor.Operations.FillPhoneticField
{
    public class FillPhoneticFieldsUpdate : BaseOperation<FillPhoneticFieldsUpdate.ArgsContainer>
    {
        /// <summary>
        /// Adds the running counters and the paging cursor to the shared settings.
        /// </summary>
        public class ArgsContainer : FillPhoneticFieldInitialize.ArgsContainer
        {
            public int TotalCount { get; set; }
            public int UpdatedCount { get; set; }
            public Guid? AfterId { get; set; }
        }

        /// <summary>
        /// Filled by InternalProcessing. The updated count feeds progress, the scanned count
        /// decides whether to continue, and the last id becomes the next step's AfterId.
        /// </summary>
        private int updatedThisRun;
        private int scannedThisRun;
        private Guid? lastIdThisRun;

        protected override void BeforeProcessing()
        {
        }

        protected override void InternalProcessing()
        {
            try
            {
                // Batches are fixed at 100 records. AfterId is null on the first batch.
                var request = new UpdatePhoneticFieldRequest
                {
                    Entity = Args.Entity,
                    Field = this.Args.Field,
                    IdField = Args.IdField,
                    MetaphoneLanguage = Args.MetaphoneLanguage,
                    PhoneticField = Args.PhoneticField,
                    AlternateField = Args.AlternateField,
                    KeyType = Args.KeyType,
                    Region = Args.Region,
                    Options = Args.Options,
                    RefillAll = Args.RefillAll,
                    AfterId = Args.AfterId,
                    Take = 100
                };

                    var plugin = new DuplicateDetection.Plugins.Operations.BulkPhoneticFill();
                    var result = plugin.PerformUpdate(OrgService, request);

                    updatedThisRun = result.UpdatedCount;
                    scannedThisRun = result.Scanned;
                    lastIdThisRun = result.LastId;
            }
            catch (Exception ex)
            {
                UpdatePhoneticMatchFieldProgress(Args.PhoneticMatchFieldId, ex.Message, false, true);
                throw;
            }
        }

        protected override void AfterProcessing()
        {
            try
            {
                // Only records actually changed are added, so the running count can stay below
                // TotalCount even when paging reaches the end.
                var totalUpdatedSoFar = this.Args.UpdatedCount + this.updatedThisRun;
                // The chain pages by cursor, so a batch that scanned records but changed none
                // (records that get no key) still continues; only an empty scan ends it.
                var continueProcessing = scannedThisRun != 0;

                if (!continueProcessing)
                {
                    // Reaching the end reports Done, even when some scanned records got no key.
                    UpdatePhoneticMatchFieldProgress(Args.PhoneticMatchFieldId, "Done", true, false);
                    this.AddLogAndsWorkingOn("Done", null);
                    Deactivate(false);
                    this.Next = null;
                    return;
                }

                // This step's text uses the incoming total, not the raised one computed below.
                UpdatePhoneticMatchFieldProgress(Args.PhoneticMatchFieldId, $"Updated {totalUpdatedSoFar} / {Args.TotalCount}", false, false);
                AddLogAndsWorkingOn($"Updated {totalUpdatedSoFar} / {Args.TotalCount}", "Updating records.");

                // For example, TotalCount 1000 with 1040 updated so far gives the next step 1040,
                // while this step showed 1040 / 1000.
                var nextTotalCount = Args.TotalCount;
                if (nextTotalCount < totalUpdatedSoFar)
                    nextTotalCount = totalUpdatedSoFar;

                // The cursor is carried forward in both modes.
                this.Next = new FillPhoneticFieldsUpdate
                {
                    Args = new FillPhoneticFieldsUpdate.ArgsContainer
                    {
                        PhoneticMatchFieldId = Args.PhoneticMatchFieldId,
                        Entity = Args.Entity,
                        Field = this.Args.Field,
                        PhoneticField = Args.PhoneticField,
                        AlternateField = Args.AlternateField,
                        IdField = Args.IdField,
                        TotalCount = nextTotalCount,
                        UpdatedCount = totalUpdatedSoFar,
                        MetaphoneLanguage = Args.MetaphoneLanguage,
                        KeyType = Args.KeyType,
                        Region = Args.Region,
                        Options = Args.Options,
                        RefillAll = Args.RefillAll,
                        AfterId = lastIdThisRun
                    }
                }.GetParameters(this);
            }
            catch (Exception ex)
            {
                // On failure the match field gets the error message, the log shows ERROR and the
                // operation is deactivated before rethrowing.
                UpdatePhoneticMatchFieldProgress(Args.PhoneticMatchFieldId, ex.Message, false, true);
                AddLogAndsWorkingOn("ERROR", "");
                Deactivate(true);
                throw;
            }
        }
    }
}
