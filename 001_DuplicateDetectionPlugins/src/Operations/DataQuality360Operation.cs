using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// The whole data-quality picture of one record: the result of every data quality rule of its
    /// table, how many failed, warned and passed, and its stored quality score. Reads only; the
    /// single-record check (single_record_data_quality_check_and_update) is the one that stores the
    /// results on the record.
    /// </summary>
    public class DataQuality360Operation : BaseOperation
    {
        [DataContract]
        public class Request
        {
            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            [DataMember(Name = "recordId")]
            public string RecordId { get; set; }
        }

        [DataContract]
        public class Response
        {
            [DataMember(Name = "error")]
            public string Error { get; set; }

            [DataMember(Name = "entity")]
            public string Entity { get; set; }

            [DataMember(Name = "recordId")]
            public string RecordId { get; set; }

            /// <summary>The record's stored quality score; null when the table has no score column or the record no score.</summary>
            [DataMember(Name = "score")]
            public int? Score { get; set; }

            [DataMember(Name = "failed")]
            public int Failed { get; set; }

            [DataMember(Name = "warnings")]
            public int Warnings { get; set; }

            [DataMember(Name = "passed")]
            public int Passed { get; set; }

            /// <summary>Failed first, then warnings, then the rest, each by rule name. Rules that do not apply are left out.</summary>
            [DataMember(Name = "results")]
            public DataQualityRuleConfigWithResult[] Results { get; set; }
        }

        /// <summary>
        /// Always writes a response. On any failure Results is empty and Error holds the message.
        /// </summary>
        public void Run(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Response response;
            try
            {
                Request request = JsonConvert.DeserializeObject<Request>(operation.cow_Request ?? "{}") ?? new Request();
                Guid recordId;
                if (string.IsNullOrWhiteSpace(request.Entity) || !Guid.TryParse(request.RecordId, out recordId))
                {
                    throw new InvalidPluginExecutionException("entity and recordId are required.");
                }
                response = Run(pluginContext.OrganizationServiceAsSystem, request.Entity.Trim().ToLowerInvariant(), recordId);
            }
            catch (Exception ex)
            {
                response = new Response { Error = ex.Message, Results = new DataQualityRuleConfigWithResult[0] };
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public Response Run(IOrganizationService orgService, string entity, Guid recordId)
        {
            DataQualityRuleConfigWithResult[] results = (new DataQualityRuleResultCalculator(orgService).CalculateAll(entity, recordId) ?? new DataQualityRuleConfigWithResult[0])
                .Where(r => r.DataQualityRuleConfig != null && r.Result != cow_dataqualityruleresult.NotApplicable)
                .ToArray();

            List<DataQualityRuleConfigWithResult> ordered = new List<DataQualityRuleConfigWithResult>();
            ordered.AddRange(results.Where(r => r.Result == cow_dataqualityruleresult.Failed).OrderBy(r => r.DataQualityRuleConfig.Name));
            ordered.AddRange(results.Where(r => r.Result == cow_dataqualityruleresult.Warning).OrderBy(r => r.DataQualityRuleConfig.Name));
            ordered.AddRange(results.Where(r => r.Result != cow_dataqualityruleresult.Failed && r.Result != cow_dataqualityruleresult.Warning).OrderBy(r => r.DataQualityRuleConfig.Name));

            int? score = null;
            if (SharedMergeHelpers.HasQualityScoreColumn(orgService, entity))
            {
                int stored = SharedMergeHelpers.GetQualityScore(orgService, entity, recordId);
                score = stored == int.MinValue ? (int?)null : stored;
            }

            return new Response
            {
                Entity = entity,
                RecordId = recordId.ToString(),
                Score = score,
                Failed = results.Count(r => r.Result == cow_dataqualityruleresult.Failed),
                Warnings = results.Count(r => r.Result == cow_dataqualityruleresult.Warning),
                Passed = results.Count(r => r.Result != cow_dataqualityruleresult.Failed && r.Result != cow_dataqualityruleresult.Warning),
                Results = ordered.ToArray()
            };
        }
    }
}
