/*
 * Checks that a record has a recent enough activity regarding it. Calculate queries the configured
 * activity table for the newest row by created on, narrowed by the base class's optional direction
 * and state filters. It then compares that row's age in whole days, measured from the injected UTC
 * clock, with NotOlderThanXDays.
 */
using DuplicateDetection.Data;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public class LastActivityRule : BaseDataQualityFieldRule
    {
        private readonly IOrganizationService orgService;
        private readonly DateTime utcNow;

        public LastActivityRule(IOrganizationService orgService, DateTime utcNow)
        {
            this.orgService = orgService ?? throw new ArgumentNullException(nameof(orgService));
            this.utcNow = utcNow;
        }

        public override DataQualityRuleCalculationResult Calculate(DataQualityRuleConfig config, Guid recordId, DateTime? recordModifiedOn = null, RuleValue value = null)
        {
            // A null activity type queries the activity pointer table, which spans all activity
            // types.
            var query = new QueryExpression(config.ActivityTypeSchemaName ?? ActivityPointer.EntityLogicalName);
            query.ColumnSet = new ColumnSet(ActivityPointer.Fields.CreatedOn);
            query.Criteria.AddCondition(ActivityPointer.Fields.RegardingObjectId, ConditionOperator.Equal, recordId);
            // Only the newest row matters, so one page of one row is fetched, ordered by created
            // on descending.
            query.PageInfo = new PagingInfo()
            {
                PageNumber = 1,
                Count = 1
            };
            query.Orders.Add(new OrderExpression(ActivityPointer.Fields.CreatedOn, OrderType.Descending));

            if (HasDirectionFilter(config))
            {
                query.Criteria.AddCondition(ActivityPointer.Fields.DirectionCode, ConditionOperator.Equal, GetDirectionCodeFilter(config));
            }

            if (HasActivityStateFilter(config))
            {
                // OnlyActive keeps Open activities, and every other non-Any state keeps activities
                // whose state is not Open.
                if (config.ActivityState.Value == (int)DataQualityRuleConfig.ActivityStates.OnlyActive)
                {
                    query.Criteria.AddCondition(ActivityPointer.Fields.StateCode, ConditionOperator.Equal, (int)ActivityPointerState.Open);
                }
                else
                {
                    query.Criteria.AddCondition(ActivityPointer.Fields.StateCode, ConditionOperator.NotEqual, (int)ActivityPointerState.Open);
                }
            }

            EntityCollection ec = this.orgService.RetrieveMultiple(query);
            var targetEntity = ec.Entities.FirstOrDefault();
            DateTime? createdOn = targetEntity?.GetAttributeValue<DateTime?>(ActivityPointer.Fields.CreatedOn);

            // A record with no matching activity fails at the configured severity.
            if (!createdOn.HasValue)
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            // Age is floored to whole days. For example, an activity created 2.75 days before
            // utcNow counts as 2 days and passes a limit of 2, while one created 3.0 days before
            // fails. An unset limit reads as 0, so anything a full day old fails.
            var days = Math.Floor((this.utcNow - createdOn.Value).TotalDays);
            if (days > config.NotOlderThanXDays.GetValueOrDefault())
            {
                return new DataQualityRuleCalculationResult(SeverityToResult(config.SeverityEnum), false);
            }

            // The second constructor argument is false here, as in every computed rule. FlowRule
            // is the rule that passes true.
            return new DataQualityRuleCalculationResult(Data.cow_dataqualityruleresult.Compliant, false);
        }
    }
}
