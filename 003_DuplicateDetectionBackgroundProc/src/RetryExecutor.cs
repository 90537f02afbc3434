using System;
using System.ServiceModel;
using System.Threading;
using Microsoft.Xrm.Sdk;
using NLog;

namespace DuplicateDetection.BackgroundProcessor.Operations
{
    /// <summary>
    /// Runs an action up to 11 times: the first try plus up to 10 retries. Each pause is 1.5 times
    /// the last, truncated: 1000, 1500, 2250, 3375 ms and on. That is about 113 s of waiting before
    /// the final throw.
    /// </summary>
    public class RetryExecutor
    {
        private static readonly int FIRST_WAIT_TIME_MS = 1_000;
        private static readonly int MAX_NR_OF_RETRIES = 10;
        private static readonly decimal INCREMENT_FACTOR = 1.5M;
        private readonly Logger logger;

        /// <summary>
        /// "Maximum number of records aggregated by this query exceeds the system limit".
        /// Retrying this just burns the whole retry budget for nothing.
        /// </summary>
        private const int AggregateQueryRecordLimitExceeded = unchecked((int)0x8004E023);

        /// <summary>
        /// Without a logger, retries happen silently.
        /// </summary>
        public RetryExecutor()
        {
        }

        public RetryExecutor(Logger logger)
        {
            this.logger = logger;
        }

        public void Execute(Action action)
        {
            int tryCount = 0;
            int sleep = FIRST_WAIT_TIME_MS;
            while (true)
            {
                try
                {
                    tryCount++;
                    action();
                    break;
                }
                catch (Exception ex)
                {
                    // The same query (aggregate over more records than allowed) will fail again whatever the
                    // pause, so fail fast instead of burning the whole retry budget.
                    if (IsPermanent(ex))
                    {
                        throw;
                    }

                    // tryCount already includes the failed try, so the 11th failure rethrows
                    // without sleeping.
                    if (tryCount <= MAX_NR_OF_RETRIES)
                    {
                        Log(ex, tryCount);
                        Thread.Sleep(sleep);
                        sleep = (int)(sleep * INCREMENT_FACTOR);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public static bool IsPermanent(Exception ex)
        {
            // Any exception other than a service fault with detail is treated as transient.
            if (!(ex is FaultException<OrganizationServiceFault> fault) || fault.Detail == null)
            {
                return false;
            }

            if (fault.Detail.ErrorCode == AggregateQueryRecordLimitExceeded)
            {
                return true;
            }

            // Without the known error code, the message must mention both the record limit and
            // aggregation.
            var message = fault.Detail.Message ?? "";
            return message.IndexOf("maximum record limit", StringComparison.OrdinalIgnoreCase) >= 0
                && message.IndexOf("aggregat", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Log(Exception ex, int tryCount)
        {
            logger?.Error(ex, $"Try {tryCount} / {MAX_NR_OF_RETRIES}");
        }
    }
}
