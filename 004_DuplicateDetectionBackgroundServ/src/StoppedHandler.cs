using System;
using System.Linq;
using DuplicateDetection.BackgroundProcessor.Operations;
using DuplicateDetection.Data;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using NLog;

namespace DuplicateDetection.BackgroundService
{
    // A job is stopped once its row is gone or no longer active (cancelled, or ended by someone else).
    public class StoppedHandler : IStoppedHandler
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IOrganizationService orgService;

        public StoppedHandler(IOrganizationService orgService)
        {
            this.orgService = orgService ?? throw new ArgumentNullException(nameof(orgService));
        }

        public bool IsStopped(Guid id)
        {
            Entity job = null;
            try
            {
                new RetryExecutor(logger).Execute(() =>
                {
                    var query = new QueryExpression(cow_backgroundoperation.EntityLogicalName)
                    {
                        ColumnSet = new ColumnSet("statecode", "statuscode"),
                        TopCount = 1,
                        NoLock = true
                    };
                    query.Criteria.AddCondition("cow_backgroundoperationid", ConditionOperator.Equal, id);
                    job = orgService.RetrieveMultiple(query).Entities.FirstOrDefault();
                });
            }
            catch (Exception ex)
            {
                // Not readable even after the retries: the job carries on; its next step meets the same error itself.
                logger.Warn(ex, $"Could not read whether background operation {id} was stopped.");
                return false;
            }

            return job == null
                || job.GetAttributeValue<OptionSetValue>("statecode")?.Value != (int)cow_backgroundoperationState.Active;
        }
    }
}
