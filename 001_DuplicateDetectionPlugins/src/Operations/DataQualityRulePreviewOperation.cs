/*
 * Tests a data quality rule without saving it or writing any result, either against values typed
 * by the user or against a sample of real rows of the chosen table. Preview reads the JSON request
 * from the operation row. Run applies the same checks used when saving and builds a throwaway
 * config. It then sends the request to EvaluateValues when SampleValues has items, and to
 * EvaluateRecords otherwise. Both paths pass every outcome through Tally, which adds to the
 * counters of the shared response, and any exception becomes the response's Error text.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using DuplicateDetection.Data.Models.Responses;
using DuplicateDetection.Plugins.Helpers;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Operations
{
    /// <summary>
    /// Stateless between calls: every Preview builds its own calculator and response, so nothing
    /// carries over from one preview to the next.
    /// </summary>
    public class DataQualityRulePreviewOperation : BaseOperation
    {
        /// <summary>
        /// Used when the request asks for a sample size of zero or less.
        /// </summary>
        private const int DefaultSampleSize = 200;
        /// <summary>
        /// Larger requests are clamped, e.g. a SampleSize of 5000 retrieves 2000 rows.
        /// </summary>
        private const int MaxSampleSize = 2000;
        /// <summary>
        /// Applies only to the real-record path; the typed-value path returns every value it tried.
        /// </summary>
        private const int MaxExamples = 5;
        /// <summary>
        /// Typed values beyond the first 50 are ignored, and Sampled reports how many were actually
        /// tried.
        /// </summary>
        private const int MaxSampleValues = 50;

        /// <summary>
        /// Rule types that can be judged from one value on its own. EvaluateValues rejects every
        /// other type; the four field-comparison types get a message of their own first.
        /// </summary>
        private static readonly HashSet<DataQualityRuleConfig.RuleTypes> TesterRuleTypes = new HashSet<DataQualityRuleConfig.RuleTypes>
        {
            DataQualityRuleConfig.RuleTypes.Required,
            DataQualityRuleConfig.RuleTypes.MustBeEmpty,
            DataQualityRuleConfig.RuleTypes.REGEX,
            DataQualityRuleConfig.RuleTypes.MinLength,
            DataQualityRuleConfig.RuleTypes.MaxLength,
            DataQualityRuleConfig.RuleTypes.AllowedValues,
            DataQualityRuleConfig.RuleTypes.DisallowedValues,
            DataQualityRuleConfig.RuleTypes.MustNotContain,
            DataQualityRuleConfig.RuleTypes.TextFormat,
            DataQualityRuleConfig.RuleTypes.NoSurroundingWhitespace,
            DataQualityRuleConfig.RuleTypes.NumberRange,
        };

        /// <summary>
        /// The request JSON comes from cow_Request and the outcome is always written to
        /// cow_Response, including on failure, so the caller reads an Error instead of receiving an
        /// exception.
        /// </summary>
        public void Preview(PluginContext pluginContext, Data.cow_duplicatedetectionoperation operation)
        {
            // Created before the try so the catch blocks have an object to hold the error;
            // counters stay at their defaults when deserialization or Run throws.
            var response = new DataQualityRulePreviewResponse();
            try
            {
                var request = Helpers.JsonConvert.DeserializeObject<DataQualityRulePreviewRequest>(operation.cow_Request);
                response = Run(pluginContext.OrganizationServiceAsSystem, request);
            }
            catch (Microsoft.Xrm.Sdk.InvalidPluginExecutionException ex)
            {
                response.Error = ex.Message;
            }
            catch (Exception ex)
            {
                response.Error = ex.Message;
            }
            // Reached on both the success and the failure path.
            operation.cow_Response = Helpers.JsonConvert.SerializeObject(response);
        }

        private DataQualityRulePreviewResponse Run(IOrganizationService orgService, DataQualityRulePreviewRequest request)
        {
            var response = new DataQualityRulePreviewResponse();

            // A null request, e.g. the JSON text "null", or a blank table stops here before any
            // server call.
            if (request == null || string.IsNullOrWhiteSpace(request.Entity))
            {
                response.Error = "Choose a table first.";
                return response;
            }
            if (!request.RuleType.HasValue)
            {
                response.Error = "Choose a rule type first.";
                return response;
            }

            // The save-time checks still apply: a preview of a rule that could
            // not be saved would tell the user something false.
            DataQualityRuleValidator.Validate(orgService, ToRuleEntity(request));

            // Needs a metadata call for the table's primary id attribute, so a table name the
            // server does not know fails here with an error.
            var config = ToConfig(orgService, request);
            var calculator = new DataQualityRuleResultCalculator(orgService);

            // An empty array counts as no values, so the request falls through to the real-record
            // path.
            if (request.SampleValues == null || request.SampleValues.Length == 0)
            {
                return EvaluateRecords(orgService, calculator, config, request, response);
            }

            return EvaluateValues(calculator, config, request, response);
        }

        private DataQualityRulePreviewResponse EvaluateValues(DataQualityRuleResultCalculator calculator,
            DataQualityRuleConfig config, DataQualityRulePreviewRequest request, DataQualityRulePreviewResponse response)
        {
            // These types read two or more fields of the same record, and a single typed value
            // cannot supply them.
            if (config.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.DateOrder
                || config.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.AtLeastOneOf
                || config.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.FieldsMatch
                || config.RuleTypeEnum == DataQualityRuleConfig.RuleTypes.FieldsDiffer)
            {
                response.Error = "This rule type compares fields on the same record, so single values cannot be tested. Use 'Try it on real records' instead.";
                return response;
            }
            if (!TesterRuleTypes.Contains(config.RuleTypeEnum))
            {
                response.Error = "This rule type cannot be judged from a typed value. Use 'Try it on real records' instead.";
                return response;
            }

            // No record context, so no record filter either.
            config.HasOnlyForFieldFilter = false;

            var examples = new List<DataQualityRulePreviewExample>();

            // Example: 60 typed values give 50 examples and Sampled = 50.
            foreach (var raw in request.SampleValues.Take(MaxSampleValues))
            {
                // A null entry is passed as an absent value rather than as text; its example shows
                // a null Name and Value.
                var value = raw == null ? RuleValue.Absent() : RuleValue.FromText(raw);
                // No record context is passed: empty id, the current UTC time, no owner, an empty
                // lookup map and no record or pre-image, because the types that reach here judge
                // only the value.
                var result = calculator.Calculate(config, Guid.Empty, DateTime.UtcNow, value, null,
                    new Dictionary<string, EntityReference>(), null, null, allowServerReads: true);

                // A null or DoNotUpdate result is counted as not evaluated, but it still gets an
                // example below.
                Tally(response, result);
                // Id stays null and the raw text fills both Name and Value, so the user sees each
                // result next to what they typed.
                examples.Add(new DataQualityRulePreviewExample
                {
                    Id = null,
                    Name = raw,
                    Value = raw,
                    Result = (int)result.Result,
                });
            }

            response.Sampled = examples.Count;
            // No record set, so there is no better example list than the values
            // that were tried: show all of them, not the usual five.
            response.Examples = examples.ToArray();
            return response;
        }

        private DataQualityRulePreviewResponse EvaluateRecords(IOrganizationService orgService,
            DataQualityRuleResultCalculator calculator, DataQualityRuleConfig config,
            DataQualityRulePreviewRequest request, DataQualityRulePreviewResponse response)
        {
            var entityMetadata = GetEntityMetadata(orgService, config.Entity);
            var primaryId = entityMetadata.PrimaryIdAttribute;
            var primaryName = entityMetadata.PrimaryNameAttribute;

            // Example: SampleSize 0 gives 200, 500 gives 500, and 5000 gives 2000.
            var sampleSize = request.SampleSize > 0 ? Math.Min(request.SampleSize, MaxSampleSize) : DefaultSampleSize;

            // Only the first page is asked for, with no ordering, so the sample is whichever rows
            // the server returns first. NoLock reads without waiting on locks.
            var query = new QueryExpression(config.Entity)
            {
                NoLock = true,
                ColumnSet = BuildColumnSet(config, primaryId, primaryName),
                PageInfo = new PagingInfo { Count = sampleSize, PageNumber = 1 },
            };

            // One call with no further pages, so at most sampleSize rows are evaluated.
            var records = orgService.RetrieveMultiple(query);

            // Must run before the loop so that Calculate finds the lookup targets already in the
            // calculator's state cache.
            PrefetchLookupTargets(calculator, config, records);

            var examples = new List<DataQualityRulePreviewExample>();

            foreach (var record in records.Entities)
            {
                // The value is read only from the retrieved columns (allowRetrieve: false), which
                // is why BuildColumnSet includes config.Field. Rules that are not field-value
                // based get a null value and work from the record itself.
                var value = config.IsFieldValueBasedRule
                    ? calculator.ValueReader.Read(record, null, record.Id, config.Entity, config.Field, allowRetrieve: false)
                    : null;

                DataQualityRuleCalculationResult result;
                try
                {
                    // modifiedon and ownerid are read from the record, and BuildColumnSet always
                    // adds both columns.
                    result = calculator.Calculate(config, record.Id,
                        record.GetAttributeValue<DateTime?>("modifiedon"),
                        value,
                        record.GetAttributeValue<EntityReference>("ownerid"),
                        new Dictionary<string, EntityReference>(),
                        record: record, preImage: null, allowServerReads: true);
                }
                catch (Exception)
                {
                    // A rule that cannot be evaluated on this particular record is
                    // the same situation the background job leaves untouched.
                    response.NotEvaluated++;
                    continue;
                }

                // Only reached when Calculate did not throw, so a record that threw is counted
                // once, in the catch, and never twice.
                Tally(response, result);

                // Anything but "OK" and "not evaluated" is worth showing: that is
                // exactly the set the background job would put on these records.
                if (result.Result != cow_dataqualityruleresult.Compliant && !result.DoNotUpdate && examples.Count < MaxExamples)
                {
                    // The examples are the first five failing records in retrieval order; later
                    // failures are still counted in Failed but are not listed.
                    examples.Add(new DataQualityRulePreviewExample
                    {
                        Id = record.Id.ToString(),
                        Name = record.GetAttributeValue<string>(primaryName),
                        Value = value == null ? null : value.Text,
                        Result = (int)result.Result,
                    });
                }
            }

            // Counts every retrieved row, including rows that threw, so it equals Ok + Skipped +
            // Failed + NotEvaluated.
            response.Sampled = records.Entities.Count;
            response.Examples = examples.ToArray();

            // How large the set is in total: a single aggregate count, so it
            // costs nothing close to a second retrieve of the whole table.
            CountTotal(orgService, config.Entity, primaryId, response);

            return response;
        }

        /// <summary>
        /// Every result raises exactly one of the four counters. A null result and a DoNotUpdate
        /// result both count as not evaluated, before the Result value is looked at.
        /// </summary>
        private static void Tally(DataQualityRulePreviewResponse response, DataQualityRuleCalculationResult result)
        {
            if (result == null || result.DoNotUpdate)
            {
                response.NotEvaluated++;
                return;
            }
            switch (result.Result)
            {
                case cow_dataqualityruleresult.Compliant:
                    response.Ok++;
                    break;
                case cow_dataqualityruleresult.NotApplicable:
                    response.Skipped++;
                    break;
                // Any other value, including the severity the config carries, counts as a failure.
                default:
                    response.Failed++;
                    break;
            }
        }

        /// <summary>
        /// Builds the columns the record path needs, with the primary id first. Blank names are
        /// dropped and duplicates are ignored case-insensitively, e.g. a Field of "Name" when the
        /// primary name is "name" is added only once.
        /// </summary>
        private static ColumnSet BuildColumnSet(DataQualityRuleConfig config, string primaryId, string primaryName)
        {
            var columns = new List<string> { primaryId };

            void add(string column)
            {
                if (!string.IsNullOrWhiteSpace(column)
                    && !columns.Contains(column, StringComparer.OrdinalIgnoreCase))
                {
                    columns.Add(column);
                }
            }

            add(primaryName);
            add("modifiedon");
            add("ownerid");

            if (config.IsFieldValueBasedRule)
            {
                add(config.Field);
            }
            // Extra columns that the config declares for the rule type are fetched too, so the
            // calculator never has to go back to the server for them.
            foreach (var extra in config.ExtraFields)
            {
                add(extra);
            }
            // Without the filter column, the only-for condition could not be checked from the
            // sampled record.
            if (config.HasOnlyForFieldFilter)
            {
                add(config.OnlyForFieldSchemaName);
            }

            return new ColumnSet(columns.ToArray());
        }

        // Lookup targets are resolved one record at a time. Warming the shared
        // state cache with the distinct ids found in the sample turns that into
        // one retrieve per table instead of one per value.
        private static void PrefetchLookupTargets(DataQualityRuleResultCalculator calculator,
            DataQualityRuleConfig config, EntityCollection records)
        {
            // Only this rule type reads lookup targets, so every other type returns without
            // touching the cache.
            if (config.RuleTypeEnum != DataQualityRuleConfig.RuleTypes.LookupTargetActive)
            {
                return;
            }
            // Ids are grouped by target table case-insensitively and deduplicated, e.g. 200 rows
            // pointing at 3 accounts and 1 contact give two Prefetch calls with 3 ids and 1 id.
            var byTable = new Dictionary<string, HashSet<Guid>>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in records.Entities)
            {
                // Rows whose retrieved attributes lack the field, and empty lookups, add nothing.
                if (string.IsNullOrWhiteSpace(config.Field) || !record.Contains(config.Field))
                {
                    continue;
                }
                var value = record.GetAttributeValue<EntityReference>(config.Field);
                if (value == null || value.Id == Guid.Empty)
                {
                    continue;
                }
                if (!byTable.TryGetValue(value.LogicalName, out var ids))
                {
                    ids = new HashSet<Guid>();
                    byTable[value.LogicalName] = ids;
                }
                ids.Add(value.Id);
            }
            foreach (var table in byTable)
            {
                calculator.StateCache.Prefetch(table.Key, table.Value);
            }
        }

        private static void CountTotal(IOrganizationService orgService, string entity, string primaryId,
            DataQualityRulePreviewResponse response)
        {
            // An aggregate count, rather than retrieving the rows of the whole table.
            try
            {
                // Escape keeps quotes or angle brackets in the names from breaking the FetchXML.
                var fetch = "<fetch aggregate='true'>" +
                    "  <entity name='" + System.Security.SecurityElement.Escape(entity) + "'>" +
                    "    <attribute name='" + System.Security.SecurityElement.Escape(primaryId) + "' alias='dqa_total' aggregate='count' />" +
                    "  </entity>" +
                    "</fetch>";
                // An aggregate count returns a single row that carries the count under the alias.
                var result = orgService.RetrieveMultiple(new FetchExpression(fetch));
                if (result.Entities.Count > 0)
                {
                    var alias = result.Entities[0].GetAttributeValue<AliasedValue>("dqa_total");
                    if (alias != null)
                    {
                        // Convert.ToInt32 accepts whichever numeric type the aliased value holds.
                        response.TotalRecords = Convert.ToInt32(alias.Value);
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to the approximation below.
            }

            // Reached after any exception, or when no row or alias comes back: the total falls
            // back to the sample size and is flagged as approximate.
            response.TotalRecords = response.Sampled;
            response.TotalIsApproximate = true;
        }

        /// <summary>
        /// Asks only for table-level metadata (EntityFilters.Entity), which is enough for the
        /// primary id and primary name attributes.
        /// </summary>
        private static EntityMetadata GetEntityMetadata(IOrganizationService orgService, string entity)
        {
            var request = new RetrieveEntityRequest
            {
                LogicalName = entity.ToLowerInvariant(),
                EntityFilters = EntityFilters.Entity,
            };
            return ((RetrieveEntityResponse)orgService.Execute(request)).EntityMetadata;
        }

        /// <summary>
        /// Builds an in-memory rule row that is never created; it exists only so the validator sees
        /// the same fields as on save.
        /// </summary>
        private static cow_DataQualityRule ToRuleEntity(DataQualityRulePreviewRequest request)
        {
            var rule = new cow_DataQualityRule
            {
                cow_EntitySchemaName = request.Entity,
                cow_FieldSchemaName = request.Field,
                cow_RuleType = new OptionSetValue(request.RuleType.Value),
                cow_Parameters = request.Parameters,
                cow_Regex = request.Regex,
                cow_MinimumValue = request.MinimumValue,
                cow_NotOlderThanXDays = request.NotOlderThanXDays,
                cow_OnlyForFieldSchemaName = request.OnlyForFieldSchemaName,
                cow_OnlyForFieldValue = request.OnlyForFieldValue,
            };
            // Set only when given, so the validator sees the attribute as absent rather than as an
            // empty choice.
            if (request.OnlyForFieldRule.HasValue)
            {
                rule.cow_OnlyForFieldRule = new OptionSetValue(request.OnlyForFieldRule.Value);
            }
            return rule;
        }

        /// <summary>
        /// Maps the request onto the config the calculator evaluates. RuleId is empty and Name is
        /// fixed because the rule has no saved row.
        /// </summary>
        private static DataQualityRuleConfig ToConfig(IOrganizationService orgService, DataQualityRulePreviewRequest request)
        {
            var config = new DataQualityRuleConfig
            {
                RuleId = Guid.Empty,
                Name = "preview",
                Entity = request.Entity,
                Field = request.Field,
                PrimaryIdAttribute = GetEntityMetadata(orgService, request.Entity).PrimaryIdAttribute,
                RuleType = request.RuleType.Value,
                // cow_Result is optional on the form, so a preview of a rule that
                // has not been given one still needs a choice to work with - even
                // though the result is never written back anywhere.
                Severity = request.Severity.HasValue && request.Severity.Value != 0 ? request.Severity.Value : (int)cow_dataqualityruleresult.Failed,
                Parameters = request.Parameters,
                Regex = request.Regex,
                MinimumValue = request.MinimumValue,
                NotOlderThanXDays = request.NotOlderThanXDays,
                HasOnlyForFieldFilter = !string.IsNullOrWhiteSpace(request.OnlyForFieldSchemaName) && request.OnlyForFieldRule.HasValue,
                OnlyForFieldSchemaName = request.OnlyForFieldSchemaName,
                OnlyForFieldRule = request.OnlyForFieldRule,
                OnlyForFieldValue = request.OnlyForFieldValue,
            };
            // Set to a fixed name; no step of the preview writes a result to any field.
            config.RuleResultField = "dqa_preview_never_written";
            return config;
        }
    }
}
