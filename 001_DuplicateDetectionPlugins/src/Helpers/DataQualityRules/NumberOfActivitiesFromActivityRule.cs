/*
 * Activity-side wrapper for the Number Of Activities rule. It runs that rule for the records an
 * activity is, or was, regarding.
 */
using System;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public class NumberOfActivitiesFromActivityRule : BaseDataQualityActivityRule
    {
        private readonly IOrganizationService orgService;

        public NumberOfActivitiesFromActivityRule(IOrganizationService orgService)
        {
            this.orgService = orgService ?? throw new ArgumentNullException(nameof(orgService));
        }

        public override DataQualityRuleRequiredUpdate[] CalculateForRegarding(DataQualityRuleConfig config, Entity preImage, Entity target)
        {
            // A fresh field rule is built on each call and shares this instance's service.
            var baseRule = new NumberOfActivitiesRule(this.orgService);
            return this.Calculate(baseRule, config, preImage, target);
        }
    }
}
