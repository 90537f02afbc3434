/*
 * Activity-side wrapper for the Last Activity rule. It builds a LastActivityRule with the same
 * service and clock and runs it for the records an activity is, or was, regarding.
 */
using System;
using DuplicateDetection.Data.Models;
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public class LastActivityFromActivityRule : BaseDataQualityActivityRule
    {
        private readonly IOrganizationService orgService;
        /// <summary>
        /// The clock is fixed at construction, so each recalculation measures age from the same
        /// instant.
        /// </summary>
        private readonly DateTime utcNow;

        public LastActivityFromActivityRule(IOrganizationService orgService, DateTime utcNow)
        {
            this.orgService = orgService ?? throw new ArgumentNullException(nameof(orgService));
            this.utcNow = utcNow;
        }

        public override DataQualityRuleRequiredUpdate[] CalculateForRegarding(DataQualityRuleConfig config, Entity preImage, Entity target)
        {
            // A fresh field rule is built on each call and shares this instance's service and
            // clock.
            var baseRule = new LastActivityRule(this.orgService, this.utcNow);
            return this.Calculate(baseRule, config, preImage, target);
        }
    }
}
