/*
 * Root of every rule, mapping the configured severity to the result a failing rule reports.
 */
using DuplicateDetection.Data.Models.Configuration;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers.DataQualityRules
{
    public abstract class BaseDataQualityRule
    {
        protected Data.cow_dataqualityruleresult SeverityToResult(DataQualityRuleConfig.Severities severity)
        {
            // Warning gives Warning, and every other severity, including unlisted values, gives
            // Failed.
            switch (severity)
            {
                case DataQualityRuleConfig.Severities.Warning:
                    return Data.cow_dataqualityruleresult.Warning;
                default:
                    return Data.cow_dataqualityruleresult.Failed;
            }
        }
    }
}
