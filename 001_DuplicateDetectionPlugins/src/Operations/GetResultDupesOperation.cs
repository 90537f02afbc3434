/*
 * Builds the response to a request for the duplicates of one bulk detection result, ordered as the
 * request asks. The request is deserialised from cow_Request, the result's master ID is looked up,
 * and the license sets how many duplicates may be returned. Creation and modification order are
 * sorted and capped by the server in one page; the other orders fetch every duplicate, look up one
 * metric per record where needed, and sort in memory. Both paths write the master ID, related IDs,
 * duplicate record IDs and names into cow_Response as SplitCharacter-separated sections whose
 * items are joined by SplitCharacter2.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DuplicateDetection.Plugins.Operations
{
    public class GetResultDupesOperation : BaseOperation
    {
        public void GetResultDupes(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            var request = JsonConvert.DeserializeObject<GetResultDupesRequest>(operation.cow_Request);
            StringBuilder rtnResponse = new StringBuilder();

            // Reads cow_id from the bulk result named by the request; FirstOrDefault gives null
            // when no row matches or the field is empty, which the next check turns into an
            // exception.
            var Id = new DataContext(pluginContext.OrganizationServiceAsSystem).cow_duplicatedetectionbulkresultSet
                .Where(r => r.cow_duplicatedetectionbulkresultId == request.ResultId)
                .Select(r => r.cow_id)
                .FirstOrDefault();

            if (Id == null)
            {
                throw new InvalidPluginExecutionException("Master ID is null");
            }

            var licenseResult = LicenseValidation.CheckLicenseResultOnly(pluginContext.OrganizationServiceAsSystem);

            // The cap is 5000 for a usable full license, LicenseValidation.MaxMergeRecordsInTrial
            // for a trial, and 0 when the license is not usable; on the in-memory path a cap of 0
            // makes Take return nothing, leaving only the master ID and empty sections.
            var chunkSize = licenseResult.IsUsable ? (licenseResult.IsTrial ? LicenseValidation.MaxMergeRecordsInTrial : 5000) : 0;

            if (request.OrderTypeParsed == SortOrderHelper.SortOrderType.CreatedOn || request.OrderTypeParsed == SortOrderHelper.SortOrderType.ModifiedOn)
            {
                // This is the only shortcut that is available
                // Datasets are too large and this would never work

                var qeBulkDuplicate = new QueryExpression
                {
                    EntityName = cow_duplicatedetectionbulkduplicate.EntityLogicalName,
                    PageInfo = new PagingInfo
                    {
                        Count = chunkSize,
                        PageNumber = 1
                    },
                    ColumnSet = new ColumnSet(
                        cow_duplicatedetectionbulkduplicate.Fields.cow_duplicatedetectionbulkduplicateId,
                        cow_duplicatedetectionbulkduplicate.Fields.cow_ID,
                        cow_duplicatedetectionbulkduplicate.Fields.cow_name)
                };

                // Duplicates are limited to this result and to rows that have a related record ID.
                qeBulkDuplicate.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_DuplicateDetectionResultId, ConditionOperator.Equal, request.ResultId);
                qeBulkDuplicate.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_ID, ConditionOperator.NotNull);

                // Any order value other than TimeAscending sorts newest first.
                if (request.OrderTypeParsed == global::DuplicateDetection.Data.Models.Requests.SortOrderHelper.SortOrderType.CreatedOn)
                {
                    if (request.OrderParsed == SortOrderHelper.SortOrder.TimeAscending)
                        qeBulkDuplicate.AddOrder("cow_createdon", OrderType.Ascending);
                    else
                        qeBulkDuplicate.AddOrder("cow_createdon", OrderType.Descending);
                }
                else
                {
                    if (request.OrderParsed == SortOrderHelper.SortOrder.TimeAscending)
                        qeBulkDuplicate.AddOrder("cow_modifiedon", OrderType.Ascending);
                    else
                        qeBulkDuplicate.AddOrder("cow_modifiedon", OrderType.Descending);
                }


                var ecollDupes = pluginContext.OrganizationServiceAsSystem.RetrieveMultiple(qeBulkDuplicate);

                // This list keeps cow_ID as the raw stored string, so on this path related IDs are
                // written back in their stored form rather than reformatted.
                var dlistFull = DupeEntitiesToDupeList(ecollDupes);
                var dlist = dlistFull.Where(s => !string.IsNullOrWhiteSpace(s.RelatedId)).ToList();   // To exclude the first blank one that the where clause doesn't appear to be filtering out!


                // All three joined lists come from the same filtered list in the same order, so
                // position n in each section describes the same duplicate.
                rtnResponse.Append(Id);
                rtnResponse.Append(SplitCharacter);
                rtnResponse.Append(string.Join(SplitCharacter2, dlist.Select(d => d.RelatedId).ToArray()));
                rtnResponse.Append(SplitCharacter);
                rtnResponse.Append(string.Join(SplitCharacter2, dlist.Select(d => d.RecordId.ToString("N")).ToArray()));
                // Purely to have a placeholder for the name for the request as a whole.
                rtnResponse.Append(SplitCharacter);
                // A null name becomes a single space so every duplicate still fills one slot in
                // the name section.
                rtnResponse.Append(string.Join(SplitCharacter2, dlist.Select(d => d.RelatedName ?? " ").ToArray()));

                operation.cow_Response = rtnResponse.ToString();
                return;
            }

            // Unlike the query above, this one has no order and no page limit; GetAllWithPaging
            // collects every matching duplicate before any sorting or capping.
            var qeDedupeDuplicate = new QueryExpression(cow_duplicatedetectionbulkduplicate.EntityLogicalName.ToLower());
            qeDedupeDuplicate.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_DuplicateDetectionResultId.ToLower(), ConditionOperator.Equal, request.ResultId);
            qeDedupeDuplicate.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_ID.ToLower(), ConditionOperator.NotNull);
            qeDedupeDuplicate.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_ID.ToLower(), ConditionOperator.NotNull);
            qeDedupeDuplicate.Criteria.AddCondition(cow_duplicatedetectionbulkduplicate.Fields.cow_TypeName.ToLower(), ConditionOperator.NotNull);                                          // Otherwise this crashes when get includes blank ones.
            qeDedupeDuplicate.ColumnSet = new ColumnSet(cow_duplicatedetectionbulkduplicate.PrimaryIdAttribute.ToLower(), cow_duplicatedetectionbulkduplicate.Fields.cow_ID.ToLower(), cow_duplicatedetectionbulkduplicate.Fields.cow_TypeName.ToLower(), cow_duplicatedetectionbulkduplicate.Fields.cow_name.ToLower());

            var ecollDuplicates = Common.GetAllWithPaging(qeDedupeDuplicate, pluginContext.OrganizationServiceAsSystem);
            var allDupes = new List<MergeProcessingRecord>();
            foreach (var ent in ecollDuplicates)
            {
                // Guid.Parse throws for a cow_ID that is not a GUID, which stops the whole
                // operation; on this path IDs are later written in "N" form.
                var bulkDupeToAdd = ent.ToEntity<cow_duplicatedetectionbulkduplicate>();
                var toAdd = new MergeProcessingRecord
                {
                    RecordId = bulkDupeToAdd.Id,
                    RelatedId = Guid.Parse(bulkDupeToAdd.cow_ID),
                    ReleatedType = bulkDupeToAdd.cow_TypeName,
                    RelatedName = bulkDupeToAdd.cow_name
                };

                // Only the metric needed for the requested order is fetched, one helper call per
                // duplicate, so the number of calls grows with the size of the result.
                if (request.OrderTypeParsed == SortOrderHelper.SortOrderType.Activities)
                {
                    toAdd.ActivityCount = SharedMergeHelpers.GetActivityCount(pluginContext.OrganizationServiceAsSystem, toAdd.ReleatedType, toAdd.RelatedId);
                }
                else if (request.OrderTypeParsed == SortOrderHelper.SortOrderType.FilledFields)
                {
                    toAdd.FilledFieldCount = SharedMergeHelpers.GetFilledFields(pluginContext.OrganizationServiceAsSystem, toAdd.ReleatedType, toAdd.RelatedId);
                }
                else if (request.OrderTypeParsed == SortOrderHelper.SortOrderType.DataQualityScore)
                {
                    toAdd.QualityScore = SharedMergeHelpers.GetQualityScore(pluginContext.OrganizationServiceAsSystem, toAdd.ReleatedType, toAdd.RelatedId);
                    // int.MinValue marks a record with no score; the flag lets the sort below put
                    // such records last in either direction.
                    toAdd.HasQualityScore = !(toAdd.QualityScore == int.MinValue);
                }

                allDupes.Add(toAdd);
            }

            // For an order type matching none of these branches, the list keeps the order the
            // query returned before the final cap.
            if (request.OrderTypeParsed == SortOrderHelper.SortOrderType.Activities)
            {
                // Any order value other than CountAscending sorts highest first.
                if (request.OrderParsed == SortOrderHelper.SortOrder.CountAscending)
                    allDupes = allDupes.OrderBy(r => r.ActivityCount).Take(chunkSize).ToList();
                else
                    allDupes = allDupes.OrderByDescending(r => r.ActivityCount).Take(chunkSize).ToList();
            }
            else if (request.OrderTypeParsed == SortOrderHelper.SortOrderType.FilledFields)
            {
                if (request.OrderParsed == SortOrderHelper.SortOrder.CountAscending)
                    allDupes = allDupes.OrderBy(r => r.FilledFieldCount).ToList();
                else
                    allDupes = allDupes.OrderByDescending(r => r.FilledFieldCount).ToList();
            }
            else if (request.OrderTypeParsed == SortOrderHelper.SortOrderType.DataQualityScore)
            {
                // Records without a quality score go last
                var ordered = allDupes.OrderBy(r => r.HasQualityScore ? 0 : 1);

                // Apply ordering based on request.OrderParsed
                if (request.OrderParsed == global::DuplicateDetection.Data.Models.Requests.SortOrderHelper.SortOrder.CountAscending)
                {
                    ordered = ordered.ThenBy(r => r.QualityScore);
                }
                else
                {
                    ordered = ordered.ThenByDescending(r => r.QualityScore);
                }

                // RecordId breaks ties so equal scores keep a fixed order; e.g. scores 80, none
                // and 50 sorted descending give 80, 50, then the record with no score.
                allDupes = ordered.ThenBy(r => r.RecordId).ToList();
            }

            // Quite scruffy to take here but it's safer in case of bad to refetch
            allDupes = allDupes.Take(chunkSize).ToList();

            // Same layout as the shortcut path, with a single space standing in for a missing
            // name.
            rtnResponse.Append(Id);
            rtnResponse.Append(SplitCharacter);
            rtnResponse.Append(string.Join(SplitCharacter2, allDupes.Select(m => m.RelatedId.ToString("N")).ToArray()));
            rtnResponse.Append(SplitCharacter);
            rtnResponse.Append(string.Join(SplitCharacter2, allDupes.Select(m => m.RecordId.ToString("N")).ToArray()));
            // Purely to have a placeholder for the name for the request as a whole.
            rtnResponse.Append(SplitCharacter);
            rtnResponse.Append(string.Join(SplitCharacter2, allDupes.Select(m => m.RelatedName ?? " ").ToArray()));

            operation.cow_Response = rtnResponse.ToString();
        }

        /// <summary>
        /// Returns mainList followed by the entries of additionalList whose RecordId is not already
        /// present, so the first occurrence of a record wins and neither input is changed; each
        /// check scans the growing list, so cost grows with the product of the two sizes.
        /// </summary>
        private List<DupeInfo> CombineDupeLists(List<DupeInfo> mainList, List<DupeInfo> additionalList)
        {
            var rtnList = new List<DupeInfo>();
            rtnList.AddRange(mainList);

            foreach (var newDupe in additionalList)
            {
                if (!rtnList.Any(d => d.RecordId == newDupe.RecordId))
                {
                    rtnList.Add(newDupe);
                }
            }

            return rtnList;
        }

        private List<DupeInfo> DupeEntitiesToDupeList(EntityCollection ecollDupes)
        {
            // A null collection gives an empty list so callers can filter the result without a
            // null check.
            if (ecollDupes == null)
            {
                return new List<DupeInfo>();
            }

            return DupeEntitiesToDupeList(ecollDupes.Entities.ToList());
        }

        private List<DupeInfo> DupeEntitiesToDupeList(List<Entity> ecollDupes)
        {
            if (ecollDupes == null)
            {
                return new List<DupeInfo>();
            }

            var lst = new List<DupeInfo>();

            foreach (var d in ecollDupes)
            {
                // RecordId is read straight from the primary ID attribute, while a missing cow_ID
                // or name becomes "", and the caller's blank-ID filter then drops rows without a
                // related ID.
                lst.Add(new DupeInfo
                {
                    RecordId = ((Guid?)d[cow_duplicatedetectionbulkduplicate.PrimaryIdAttribute]).Value,
                    RelatedId = d.Attributes.Contains(cow_duplicatedetectionbulkduplicate.Fields.cow_ID) ? (string)d[cow_duplicatedetectionbulkduplicate.Fields.cow_ID] : "",
                    RelatedName = d.Attributes.Contains(cow_duplicatedetectionbulkduplicate.Fields.cow_name) ? (string)d[cow_duplicatedetectionbulkduplicate.Fields.cow_name] : ""
                });
            }

            return lst;
        }
    }
}
