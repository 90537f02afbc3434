/*
 * Starts filling a phonetic key field: counts the records to process with BulkPhoneticFill,
 * reports 0 / count on the phonetic match field's progress, and chains the first
 * FillPhoneticFieldsUpdate step. Unlike the data-quality steps, the count runs in-process only,
 * with no server-side action attempt. The field names, metaphone language, key type, region,
 * options and RefillAll flag pass unchanged to the update step, which pages through records from
 * there.
 */
using System;
using static DuplicateDetection.Plugins.Operations.BulkPhoneticFill;

namespace DuplicateDetection.BackgroundProcessor.Operations.FillPhoneticField
{
    public class FillPhoneticFieldInitialize : BaseOperation<FillPhoneticFieldInitialize.ArgsContainer>
    {
        /// <summary>
        /// Settings copied into every update step; FillPhoneticFieldsUpdate.ArgsContainer extends
        /// this class, so a property added here reaches the update steps only if it is also copied
        /// below.
        /// </summary>
        public class ArgsContainer
        {
            public Guid PhoneticMatchFieldId { get; set; }
            public string Entity { get; set; }
            public string Field { get; set; }
            public string PhoneticField { get; set; }
            public string AlternateField { get; set; }
            public string IdField { get; set; }
            public int MetaphoneLanguage { get; set; }
            public int KeyType { get; set; }
            public string Region { get; set; }
            public string Options { get; set; }
            public bool RefillAll { get; set; }
        }

        /// <summary>
        /// Set by InternalProcessing and read by AfterProcessing as the first update step's total.
        /// </summary>
        private int retrievedCount;

        protected override void BeforeProcessing()
        {            
            try
            {
                // Progress is tracked on the phonetic match field record, identified by
                // PhoneticMatchFieldId.
                UpdatePhoneticMatchFieldProgress(Args.PhoneticMatchFieldId, "Getting record count", false, false);
                AddLogAndsWorkingOn("Starting up...", "Getting record count");
            }
            catch (Exception ex)
            {
                UpdatePhoneticMatchFieldProgress(Args.PhoneticMatchFieldId, ex.Message, false, true);
                throw;
            }
        }

        protected override void InternalProcessing()
        {
            try
            {
                // The count gets the same field names and RefillAll flag that the update steps
                // send, so it covers the records that paging will walk.
                var request = new GetTotalCountRequest
                {
                    Entity = this.Args.Entity,
                    Field = this.Args.Field,
                    PhoneticField = this.Args.PhoneticField,
                    AlternateField = this.Args.AlternateField,
                    IdField = this.Args.IdField,
                    RefillAll = this.Args.RefillAll
                };

                    var plugin = new DuplicateDetection.Plugins.Operations.BulkPhoneticFill();
                    var count = plugin.GetTotalCount(this.OrgService, request);
                    retrievedCount = count.Count;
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
                UpdatePhoneticMatchFieldProgress(Args.PhoneticMatchFieldId, $"Updated 0 / {this.retrievedCount}", false, false);
                AddLogAndsWorkingOn($"Updated 0 / {this.retrievedCount}", null);

                // Every setting is copied field by field; a setting missed here reaches the update
                // steps as its default value.
                this.Next = new FillPhoneticFieldsUpdate
                {
                    Args = new FillPhoneticFieldsUpdate.ArgsContainer
                    {
                        PhoneticMatchFieldId = Args.PhoneticMatchFieldId,
                        Entity = this.Args.Entity,
                        Field = this.Args.Field,
                        PhoneticField = this.Args.PhoneticField,
                        AlternateField = this.Args.AlternateField,
                        IdField = this.Args.IdField,
                        TotalCount = this.retrievedCount,
                        UpdatedCount = 0,
                        MetaphoneLanguage = this.Args.MetaphoneLanguage,
                        KeyType = this.Args.KeyType,
                        Region = this.Args.Region,
                        Options = this.Args.Options,
                        RefillAll = this.Args.RefillAll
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
