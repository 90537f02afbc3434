/*
 * Records the outcome of a manual merge taken from bulk duplicate-detection results, setting merge
 * flags on a bulk result and on its duplicate rows. The entry point reads the JSON request and
 * runs Process with recursion on. Process then re-runs itself, without recursion, on every bulk
 * result keyed by one of its duplicates, so the walk goes at most one level down. Every write uses
 * the same master id and error flag.
 */
using System;
using System.Linq;
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Operations
{
    public class ManualMergeFromBulkResultFinalize : BaseOperation
    {
        public void FinalizeManualMergeFromBulkResult(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var request = JsonConvert.DeserializeObject<ManualMergeFromBulkResultFinalizeRequest>(operation.cow_Request);
            // Passing recursive=true is the only way the nested bulk results of each duplicate get
            // finalized as well.
            Process(pluginContext.OrganizationServiceAsSystem, request.BulkResultId, request.MasterId, true, request.HadError);
        }

        private void Process(IOrganizationService orgSerice, Guid bulkResultId, Guid masterId, bool recursive = false, bool hadError = false)
        {
            using (var orgContext = new DataContextNoLock(orgSerice))
            {
                // Only cow_id is read here; it is compared with the master near the end to decide
                // whether the result itself becomes inactive.
                var bulkResult = orgContext.cow_duplicatedetectionbulkresultSet.Where(
                        br => br.cow_duplicatedetectionbulkresultId == bulkResultId)
                    .Select(br => new {br.cow_id})
                    .FirstOrDefault();
                var bulkResultDuplicates = orgContext.cow_duplicatedetectionbulkduplicateSet.Where(d =>
                        d.cow_DuplicateDetectionResultId != null &&
                        d.cow_DuplicateDetectionResultId.Id == bulkResultId)
                    .Select(d => new 
                        { Id = d.cow_duplicatedetectionbulkduplicateId.Value, d.cow_ID, d.cow_Merged, d.cow_MergeFailed })
                    .ToArray();

                var masterIdString = new Helpers.GuidStringifier(masterId);
                foreach (var bulkResultDuplicate in bulkResultDuplicates)
                {
                    // The master row keeps its status, and when the merge failed no duplicate row
                    // is touched at all; only the result record below records the failure.
                    if (!masterIdString.IsEqual(bulkResultDuplicate.cow_ID) && hadError == false)
                    {
                        var dupeBulkDuplicate = new cow_duplicatedetectionbulkduplicate
                        {
                            cow_duplicatedetectionbulkduplicateId = bulkResultDuplicate.Id,
                            cow_Status = new OptionSetValue((int)cow_status.Inactive),
                            cow_Merged = true,
                            cow_MergeFailed = false
                        };
                        UpdateNoPlugins(orgSerice, dupeBulkDuplicate);
                    }

                    if (recursive)
                    {
                        var dupeIdStringifier = new Helpers.GuidStringifier(bulkResultDuplicate.cow_ID);
                        // A bulk result stores the record id as text, so all four string forms
                        // from GuidStringifier are matched to find it under any formatting.
                        var dupeResultIds = orgContext.cow_duplicatedetectionbulkresultSet.Where(br =>
                                br.cow_id == dupeIdStringifier.Guid1 ||
                                br.cow_id == dupeIdStringifier.Guid2 ||
                                br.cow_id == dupeIdStringifier.Guid3 ||
                                br.cow_id == dupeIdStringifier.Guid4)
                            .Select(br =>
                                br.cow_duplicatedetectionbulkresultId.Value)
                            .ToArray();
                        foreach (var dupeResultId in dupeResultIds)
                        {
                            // recursive=false stops the descent here, so duplicates of these
                            // nested results are updated but not searched further.
                            Process(orgSerice, dupeResultId, masterId, false, hadError);
                        }
                    }
                }

                // The flags are complementary: hadError=false gives Merged=true and
                // MergeFailed=false, and true gives the reverse.
                var result = new cow_duplicatedetectionbulkresult
                {
                    cow_duplicatedetectionbulkresultId = bulkResultId, cow_Merged = !hadError, cow_MergeFailed = hadError
                };

                if (!masterIdString.IsEqual(bulkResult.cow_id) && hadError == false)
                {
                    result.cow_Status = new OptionSetValue((int)cow_status.Inactive);
                }

                UpdateNoPlugins(orgSerice, result);
            }
        }
    }
}
