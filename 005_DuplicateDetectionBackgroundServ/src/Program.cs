/*
 * Runs the duplicate detection service as a console process that logs its version, reads the poll
 * interval, applies performance settings and checks the CRM connection once, then loops forever
 * over a job run followed by a sleep. Any exception, at startup or from a job run, leaves the loop
 * and is logged, after which Main returns.
 */
using System;
using System.Reflection;
using System.Threading;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using NLog;

namespace DuplicateDetection.BackgroundService.Standalone
{
    class Program
    {
        static ILogger logger = LogManager.GetCurrentClassLogger();
        private const int DefaultSleepTimeSeconds = 15;

        static void Main(string[] args)
        {
            logger.Info($"Version {Assembly.GetEntryAssembly().GetName().Version}");
            try
            {
                // The 15-second default is the fallback handed to GetInt, and the result is
                // multiplied into milliseconds below, so 15 becomes 15000.
                var sleepTimeSeconds = AppConfig.GetInt("SleepTimeSeconds", DefaultSleepTimeSeconds);
                logger.Info($"Sleep time between polls: {sleepTimeSeconds} seconds");

                PerformanceSettings.Apply();

                // Fail early with a clear message if the CRM connection string is missing or the
                // connection can't be established (otherwise these would surface deep inside the
                // background job on its first poll).
                TestConnection();

                while (true)
                {
                    logger.Trace("Running background job");
                    // A new manager and provider are built on each pass, so the connection string
                    // is read again every poll.
                    var backgroundJob = new BackgroundJobManager(new ConfigConnectionStringProvider());
                    backgroundJob.Run();
                    logger.Trace($"Sleeping for {sleepTimeSeconds} seconds...");
                    Thread.Sleep(sleepTimeSeconds * 1000);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void TestConnection()
        {
            var connectionManager = new CrmConnectionManager(new ConfigConnectionStringProvider());
            var connection = connectionManager.GetConnection();
            if (connection == null)
            {
                throw new InvalidOperationException(
                    "Could not connect to CRM with the configured connection string. Check the 'CRM' " +
                    "connection string (Configuration > Connection strings when running as an Azure WebJob).");
            }

            // WhoAmI proves the credentials work, not only that a connection object exists.
            var response = (WhoAmIResponse)connection.Execute(new WhoAmIRequest());
            logger.Info($"Logged into CRM as user {response.UserId}");
        }
    }
}
