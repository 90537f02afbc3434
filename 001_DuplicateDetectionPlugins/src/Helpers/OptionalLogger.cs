using System.Diagnostics;
using Microsoft.Xrm.Sdk;

namespace DuplicateDetection.Plugins.Helpers {
    /// <summary>
    /// Thin wrapper over ITracingService that outputs the elapsed time alongside each message.
    /// Only actually traces when logging is enabled.
    /// </summary>
    public class OptionalLogger {
        private readonly Stopwatch stopwatch = new Stopwatch();
        private readonly ITracingService tracingService;
        private readonly bool enabled;

        /// <summary>
        /// Logging needs both the flag and a non-null tracing service.
        /// </summary>
        public bool IsLogging { get { return enabled && tracingService != null; } }

        public OptionalLogger(ITracingService tracingService, bool enabled) {
            this.tracingService = tracingService;
            this.enabled = enabled;
            // The stopwatch runs only while logging, so elapsed time counts from construction.
            if (IsLogging) stopwatch.Start();
        }

        ~OptionalLogger() {
            if (stopwatch.IsRunning) stopwatch.Stop();
        }

        public void Log(string message) {
            // Each line reads elapsed time, a tab, then the message.
            if (IsLogging) tracingService.Trace(string.Format("{0}\t{1}", stopwatch.Elapsed, message));
        }
    }
}
