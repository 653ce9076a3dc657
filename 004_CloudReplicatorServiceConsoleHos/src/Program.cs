/*
 * Hosts the replication service in a console process: it starts the service with the given config
 * paths, blocks the main thread until Ctrl+C sets the reset event, and then stops the service.
 */
using Common.Loggers;

using System;
using System.Threading;

namespace CloudReplicatorServiceConsoleHost
{
    /// <summary>
    /// Class representing application entry point.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Entry point.
        /// </summary>
        /// <param name="args">Startup params.</param>
        public static void Main(string[] args)
        {
            try
            {
                var logger = new FileLogger();
                var resetEvent = new ManualResetEvent(false);

                // With no arguments, the two JSON files are looked up by relative name, so the
                // working directory decides which files are loaded.
                if (args.Length == 0)
                {
                    args = new string[] { "config.json", "endpointRegions.json" };
                }

                var replicatorService = new ReplicatorService();
                replicatorService.Start(args);

                logger.LogInfo("Running replication service interactively. Press Ctrl+C to stop.");

                Console.CancelKeyPress += (sender, eventArgs) =>
                {
                    resetEvent.Set();
                };

                resetEvent.WaitOne();

                replicatorService.Stop();
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error occured: {e.Message}");
            }
        }
    }
}
