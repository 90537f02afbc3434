/*
 * Passes plugin trace output to NLog at Trace level. Arguments are filled into the format only
 * when there are any, blank formats are dropped, and every error is swallowed so a Trace call
 * never throws.
 */
using System;
using Microsoft.Xrm.Sdk;
using NLog;

namespace DuplicateDetection.BackgroundProcessor.Helpers
{
    /// <summary>
    /// ITracingService that forwards plugin trace output into NLog.
    /// </summary>
    public class NLogTracer : ITracingService
    {
        private readonly ILogger logger;

        public NLogTracer(ILogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException("logger");
        }

        public void Trace(string format, params object[] args)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(format))
                    return;
                if (args == null || args.Length == 0)
                {
                    logger.Trace(format);
                    return;
                }
                // string.Format throws when the placeholders do not fit the arguments, such as {1}
                // with a single argument, so the raw format text is logged instead.
                try
                {
                    logger.Trace(string.Format(format, args));
                }
                catch
                {
                    logger.Trace(format);
                }
            }
            catch
            {
                // Tracing must never throw into plugin code.
            }
        }
    }
}
