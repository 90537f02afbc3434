/*
 * Answers a label request for one area and one language. The plug-in entry point reads the JSON
 * request from the operation record, and GetLabels queries active cow_label rows for that area in
 * both the requested locale and English. The result is written back as JSON on the same record.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models.Requests;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// The texts (cow_label) of one area of the screens in one language. An identifier with no text
    /// in that language gets its English (1033) text.
    /// </summary>
    public class GetLabelsForAreaOperation : BaseOperation
    {
        private const int English = 1033;

        [DataContract]
        public class LabelItem
        {
            [DataMember(Name = "identifier")]
            public string Identifier { get; set; }

            [DataMember(Name = "text")]
            public string Text { get; set; }
        }

        [DataContract]
        public class Response
        {
            [DataMember(Name = "error")]
            public string Error { get; set; }

            [DataMember(Name = "labels")]
            public LabelItem[] Labels { get; set; }
        }

        /// <summary>
        /// Always writes a response; a failure leaves Labels empty and the message in Error.
        /// </summary>
        public void GetLabels(PluginContext pluginContext, cow_duplicatedetectionoperation operation)
        {
            Response response;
            try
            {
                // A missing request is read as "{}", and a null deserialization result becomes an
                // empty request. Area is then null and Lcid is 0, so only English rows match.
                GetLabelsForAreaRequest request = JsonConvert.DeserializeObject<GetLabelsForAreaRequest>(operation.cow_Request ?? "{}") ?? new GetLabelsForAreaRequest();
                response = new Response { Labels = GetLabels(pluginContext.OrganizationServiceAsSystem, request.Area, request.Lcid) };
            }
            catch (Exception ex)
            {
                response = new Response { Error = ex.Message, Labels = new LabelItem[0] };
            }
            operation.cow_Response = JsonConvert.SerializeObject(response);
        }

        public LabelItem[] GetLabels(IOrganizationService service, string area, int lcid)
        {
            QueryExpression query = new QueryExpression("cow_label")
            {
                NoLock = true,
                ColumnSet = new ColumnSet("cow_identifier", "cow_label", "cow_localeid")
            };
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, 0);
            // A null area is sent as "" instead of a null condition value.
            query.Criteria.AddCondition("cow_area", ConditionOperator.Equal, area ?? "");
            // When lcid is 1033, the In list repeats the same value and every row returned is
            // English.
            query.Criteria.AddCondition("cow_localeid", ConditionOperator.In, lcid, English);
            List<Entity> rows = Common.GetAllWithPaging(query, service);

            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);
            // The requested language is taken first, so English only fills the gaps.
            foreach (Entity row in rows.OrderBy(r => r.GetAttributeValue<int?>("cow_localeid") == lcid ? 0 : 1))
            {
                string identifier = row.GetAttributeValue<string>("cow_identifier");
                // OrderBy is stable, so within one locale the first row for an identifier wins.
                // Rows without an identifier are skipped.
                if (identifier != null && !texts.ContainsKey(identifier))
                {
                    texts[identifier] = row.GetAttributeValue<string>("cow_label");
                }
            }

            // Ordinal order sorts by character code, so "B" comes before "a", and the output order
            // does not depend on culture.
            return texts.OrderBy(t => t.Key, StringComparer.Ordinal)
                .Select(t => new LabelItem { Identifier = t.Key, Text = t.Value })
                .ToArray();
        }
    }
}
