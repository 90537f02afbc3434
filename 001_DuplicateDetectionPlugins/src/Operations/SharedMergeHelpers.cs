/*
 * Helpers used when merging duplicates. They score candidate records by activity count,
 * filled-field count and data-quality score, find which entity and key a bulk operation's rule
 * targets, and add an optional FetchXML filter on the source records to a query. The bulk methods
 * split ids into groups of 250 and run one query per group. Failures become neutral values: 0 for
 * counts and int.MinValue for quality scores. Callers get back a dictionary keyed by record id.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Plugins.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace DuplicateDetection.Plugins.Operations
{
    public class SharedMergeHelpers
    {
        /// <summary>
        /// Any exception from the bulk path is swallowed and reported as 0 activities, so a failed
        /// lookup cannot be told apart from a record with none.
        /// </summary>
        public static int GetActivityCount(IOrganizationService orgServiceAsSystem, string recordType, Guid recordId)
        {
            try
            {
                var counts = GetActivityCountBulk(orgServiceAsSystem, recordType, new[] { recordId });
                return counts.TryGetValue(recordId, out var count) ? count : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Ids are de-duplicated before grouping, and every requested id ends up in the result,
        /// with 0 if no activity refers to it. For example, 600 ids give three queries of 250, 250
        /// and 100.
        /// </summary>
        public static Dictionary<Guid, int> GetActivityCountBulk(IOrganizationService orgServiceAsSystem, string recordType, Guid[] recordIds)
        {
            var counts = new Dictionary<Guid, int>();
            if (recordIds == null || recordIds.Length == 0)
            {
                return counts;
            }

            foreach (var recordGroup in GroupIds(recordIds.Distinct().ToArray()))
            {
                if (recordGroup.Length == 0)
                {
                    continue;
                }

                Dictionary<Guid, int> groupCounts;
                try
                {
                    // The aggregate FetchXML query comes first; if it throws for any reason, the
                    // same group is counted again by paging through raw activity rows.
                    groupCounts = CountActivitiesAggregate(orgServiceAsSystem, recordGroup);
                }
                catch (Exception)
                {
                    groupCounts = CountActivitiesByPaging(orgServiceAsSystem, recordGroup);
                }

                foreach (var recordId in recordGroup)
                {
                    // A group can omit ids that have no activities, so the missing ones are filled
                    // with 0 here rather than left absent.
                    if (!counts.ContainsKey(recordId))
                    {
                        counts.Add(recordId, groupCounts.TryGetValue(recordId, out var count) ? count : 0);
                    }
                }
            }

            return counts;
        }

        private static Dictionary<Guid, int> CountActivitiesAggregate(IOrganizationService orgServiceAsSystem, Guid[] recordGroup)
        {
            var idsXml = new System.Text.StringBuilder();
            foreach (var recordId in recordGroup)
            {
                // Format "D" writes the plain hyphenated GUID without braces, which is the form
                // used inside the FetchXML in-condition values.
                idsXml.Append("<value>").Append(recordId.ToString("D")).Append("</value>");
            }

            var fetchXml =
                "<fetch aggregate='true' no-lock='true'>" +
                "  <entity name='activitypointer'>" +
                "    <attribute name='activityid' alias='activities' aggregate='count' />" +
                "    <attribute name='regardingobjectid' alias='regarding' groupby='true' />" +
                "    <filter><condition attribute='regardingobjectid' operator='in'>" + idsXml + "</condition></filter>" +
                "  </entity></fetch>";

            var counts = new Dictionary<Guid, int>();
            var results = orgServiceAsSystem.RetrieveMultiple(new FetchExpression(fetchXml));
            foreach (var record in results.Entities)
            {
                var regardingValue = record.GetAttributeValue<AliasedValue>("regarding")?.Value;
                var activityValue = record.GetAttributeValue<AliasedValue>("activities")?.Value;
                // The grouped regarding value may come back as an EntityReference or as a bare
                // Guid, so both shapes are accepted; rows with neither or with no count are
                // skipped.
                var regardingId = regardingValue is EntityReference reference ? reference.Id : regardingValue as Guid?;
                if (regardingId.HasValue && activityValue != null)
                {
                    counts[regardingId.Value] = Convert.ToInt32(activityValue);
                }
            }

            return counts;
        }

        private static Dictionary<Guid, int> CountActivitiesByPaging(IOrganizationService orgServiceAsSystem, Guid[] recordGroup)
        {
            var query = new QueryExpression("activitypointer")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("activityid", "regardingobjectid"),
            };
            query.Criteria.AddCondition(new ConditionExpression("regardingobjectid", ConditionOperator.In, recordGroup));
            // Sorting on activityid gives a stable order so that paging-cookie continuation
            // returns each activity once across pages of 5000.
            query.AddOrder("activityid", OrderType.Ascending);
            query.PageInfo = new PagingInfo { PageNumber = 1, Count = 5000 };

            var counts = new Dictionary<Guid, int>();
            while (true)
            {
                var results = orgServiceAsSystem.RetrieveMultiple(query);
                foreach (var activity in results.Entities)
                {
                    var regarding = activity.GetAttributeValue<EntityReference>("regardingobjectid");
                    if (regarding == null)
                    {
                        continue;
                    }

                    // TryGetValue leaves currentCount at 0 for an id not seen yet, so the first
                    // activity stores 1.
                    counts.TryGetValue(regarding.Id, out var currentCount);
                    counts[regarding.Id] = currentCount + 1;
                }

                if (!results.MoreRecords)
                {
                    break;
                }

                // Both the next page number and the cookie from the last response must be set
                // before the next RetrieveMultiple, or the same page comes back again.
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = results.PagingCookie;
            }

            return counts;
        }

        /// <summary>
        /// The whole record is loaded and non-null attributes are counted; any failure, including a
        /// missing record, yields 0.
        /// </summary>
        public static int GetFilledFields(IOrganizationService orgServiceAsSystem, string recordType, Guid recordId)
        {
            try
            {
                var record = orgServiceAsSystem.Retrieve(recordType, recordId, new ColumnSet(true));
                return record.Attributes.Count(a => a.Value != null);
            }
            catch
            {
                return 0;
            }
        }

        public static Dictionary<Guid, int> GetFilledFieldsBulk(IOrganizationService orgServiceAsSystem, string recordType, Guid[] recordIds, string primaryIdAttribute)
        {
            var filledFields = new Dictionary<Guid, int>();
            if (recordIds == null || recordIds.Length == 0)
            {
                return filledFields;
            }

            // Unlike the activity counts, ids are not de-duplicated, and ids whose records are not
            // returned stay absent from the dictionary instead of being set to 0.
            foreach (var recordGroup in GroupIds(recordIds))
            {
                if (recordGroup.Length == 0)
                {
                    continue;
                }

                var query = new QueryExpression(recordType)
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet(true)
                };
                query.Criteria.AddCondition(new ConditionExpression(primaryIdAttribute, ConditionOperator.In, recordGroup.ToArray()));
                var results = orgServiceAsSystem.RetrieveMultiple(query);
                foreach (var record in results.Entities)
                {
                    if (!filledFields.ContainsKey(record.Id))
                    {
                        filledFields.Add(record.Id, record.Attributes.Count(a => a.Value != null));
                    }
                }
            }

            return filledFields;
        }

        public static Dictionary<Guid, int> GetQualityScoresBulk(IOrganizationService orgServiceAsSystem, string recordType, Guid[] recordIds, string primaryIdAttribute)
        {
            var scores = new Dictionary<Guid, int>();
            if (recordIds == null || recordIds.Length == 0)
            {
                return scores;
            }

            // int.MinValue stands for "no score" throughout, so an unscored or missing record
            // ranks below any real score.
            var scoreField = DataQualityRule.ScoreFieldHelper.GetScoreFieldName();
            // Without a primary id attribute no In-query can be built, so each distinct id is read
            // on its own through GetQualityScore.
            if (string.IsNullOrWhiteSpace(primaryIdAttribute))
            {
                foreach (var recordId in recordIds.Distinct())
                {
                    if (!scores.ContainsKey(recordId))
                    {
                        scores.Add(recordId, GetQualityScore(orgServiceAsSystem, recordType, recordId));
                    }
                }
                return scores;
            }

            foreach (var recordGroup in GroupIds(recordIds))
            {
                if (recordGroup.Length == 0)
                {
                    continue;
                }

                var query = new QueryExpression(recordType)
                {
                    NoLock = true,
                    ColumnSet = new ColumnSet(scoreField)
                };
                query.Criteria.AddCondition(new ConditionExpression(primaryIdAttribute, ConditionOperator.In, recordGroup.ToArray()));
                var results = orgServiceAsSystem.RetrieveMultiple(query);
                foreach (var record in results.Entities)
                {
                    if (!scores.ContainsKey(record.Id))
                    {
                        // A record that exists but has an empty score field also gets
                        // int.MinValue.
                        scores.Add(record.Id, record.GetAttributeValue<int?>(scoreField) ?? int.MinValue);
                    }
                }
            }

            // Ids that no query returned, such as deleted records, are added here so every
            // requested id has an entry.
            foreach (var recordId in recordIds)
            {
                if (!scores.ContainsKey(recordId))
                {
                    scores.Add(recordId, int.MinValue);
                }
            }

            return scores;
        }

        public static bool HasQualityScoreColumn(IOrganizationService orgServiceAsSystem, string recordType)
        {
            if (string.IsNullOrWhiteSpace(recordType))
            {
                return false;
            }

            try
            {
                // Only attribute metadata is asked for, which is enough to look for the score
                // column by logical name.
                var response = (Microsoft.Xrm.Sdk.Messages.RetrieveEntityResponse)orgServiceAsSystem.Execute(
                    new Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest
                    {
                        LogicalName = recordType,
                        EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes
                    });

                var scoreField = DataQualityRule.ScoreFieldHelper.GetScoreFieldName();
                foreach (var attribute in response.EntityMetadata.Attributes)
                {
                    // The name is compared ignoring case, so a score field name in any letter case
                    // still matches.
                    if (string.Equals(attribute.LogicalName, scoreField, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault>)
            {
                // A service fault during the metadata request gives true, so callers go on as if
                // the column exists; other exception types propagate.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads only the score column; a null record, an empty value or a service fault all give
        /// int.MinValue, while other exceptions propagate.
        /// </summary>
        public static int GetQualityScore(IOrganizationService orgServiceAsSystem, string recordType, Guid recordId)
        {
            var scoreField = DataQualityRule.ScoreFieldHelper.GetScoreFieldName();
            try
            {
                var record = orgServiceAsSystem.Retrieve(recordType, recordId, new ColumnSet(scoreField));
                return record?.GetAttributeValue<int?>(scoreField) ?? int.MinValue;
            }
            catch (System.ServiceModel.FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault>)
            {
                return int.MinValue;
            }
        }

        /// <summary>
        /// Slices the array into consecutive chunks of groupSize in original order, each as a new
        /// array; an empty input gives an empty list.
        /// </summary>
        private static List<Guid[]> GroupIds(Guid[] recordIds, int groupSize = 250)
        {
            var groups = new List<Guid[]>();
            for (var i = 0; i < recordIds.Length; i += groupSize)
            {
                groups.Add(recordIds.Skip(i).Take(groupSize).ToArray());
            }

            return groups;
        }

        #region Infer source entity

        public static SourceEntityInfo GetSourceEntityInfoFromBulkOperation(IOrganizationService orgServiceAsSystem, Guid bulkOperationId)
        {
            var orgContext = new DataContextNoLock(orgServiceAsSystem);
            var bulkOperations = orgContext.cow_duplicatedetectionbulkoperationSet;
            var rules = orgContext.cow_duplicatedetectionruleSet;

            // Joins the bulk operation to its rule through the rule lookup and takes the rule's
            // source entity name and primary id attribute; the result is null when no operation
            // with that id exists.
            var sourceEntityInfo = bulkOperations
                .Join(rules, bo => bo.cow_DuplicateDetectionRuleId.Id, r => r.cow_duplicatedetectionruleId, (bo, r) => new { bo, r })
                .Where(h => h.bo.cow_duplicatedetectionbulkoperationId == bulkOperationId)
                .Select(h => new SourceEntityInfo { SourceEntity = h.r.cow_SourceEntity, SourcePrimaryIdAttribute = h.r.cow_SourcePrimaryIdAttribute })
                .FirstOrDefault();

            return sourceEntityInfo;
        }

        #endregion Infer source entity

        #region Query filtering
        public static void AddSourceFilteringToQuery(
            IOrganizationService orgServiceAsSystem,
            QueryExpression queryTarget,
            string mergeOrderFetchXmlFilter,
            SourceEntityInfo sourceEntityInfo)
        {
            // A null or empty filter string adds nothing, and the query is left unchanged.
            var additionalFilterExpr = AdditionalFilterExpressionFromFetchXmlOrNull(orgServiceAsSystem, mergeOrderFetchXmlFilter);
            if (additionalFilterExpr != null)
            {
                // The link goes from cow_duplicatedetectionbulkresult.cow_id to the source
                // entity's primary id, so queryTarget must be rooted at the bulk result entity.
                // Because the join is inner, bulk results whose source record fails the filter
                // drop out of the query.
                var linkToSource = new LinkEntity(
                    "cow_duplicatedetectionbulkresult",
                    sourceEntityInfo.SourceEntity,
                    "cow_id",
                    sourceEntityInfo.SourcePrimaryIdAttribute,
                    JoinOperator.Inner)
                {
                    Columns = new ColumnSet(sourceEntityInfo.SourcePrimaryIdAttribute),
                    EntityAlias = "src",
                    LinkCriteria = additionalFilterExpr
                };
                queryTarget.LinkEntities.Add(linkToSource);
            }
        }

        private static FilterExpression AdditionalFilterExpressionFromFetchXmlOrNull(IOrganizationService orgServiceAsSystem, string mergeOrderFetchXmlFilter)
        {
            if (string.IsNullOrEmpty(mergeOrderFetchXmlFilter))
            {
                return null;
            }

            // Only the Criteria of the converted FetchXML are kept; any other part of that
            // FetchXML has no effect on the query.
            return Common.FetchXmlToQuery(orgServiceAsSystem, mergeOrderFetchXmlFilter).Criteria;
        }
        #endregion Query filtering
    }
}
