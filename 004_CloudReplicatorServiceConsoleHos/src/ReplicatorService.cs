/*
 * Starts a Kestrel web host from JSON configuration, after configuring logging and the database
 * from the same settings. ConfigureAndRun first builds the shared configuration root, and every
 * later configure step reads from it, so that call must come first. Starting the web host is
 * retried in a loop while it fails with network-level errors. The host kept in a field is what
 * Stop disposes.
 */
using Common.Helpers;
using Common.Loggers;

using CloudReplicatorServiceConsoleHost.Helpers;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Transport.Libuv.Internal.Networking;
using Microsoft.Extensions.Configuration;

using ReplicatorCommon;

using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CloudReplicatorServiceConsoleHost
{
    /// <summary>
    /// Class representing replication service launcher.
    /// </summary>
    public class ReplicatorService
    {
        private const string LocalhostName = "localhost";

        /// <summary>
        /// Null until a host is built; Stop disposes whatever host was last assigned here.
        /// </summary>
        private IWebHost webHost;

        /// <summary>
        /// Runs service.
        /// </summary>
        /// <param name="startupArguments">Startup arguments.</param>
        public void ConfigureAndRun(string[] startupArguments)
        {
            try
            {
                // The first argument is required, and an empty array throws here, which the outer
                // catch logs and rethrows. A missing second argument leaves the regions path
                // empty.
                string applicationConfigPath = startupArguments[0];
                string regionsPath = string.Empty;
                if (startupArguments.Length > 1)
                {
                    regionsPath = startupArguments[1];
                }

                ConfigurationHelper.BuildConfigurationRoot(applicationConfigPath, regionsPath);
                ConfigureLogger();
                ConfigureDatabase();

                // Loops until the host starts. An AggregateException whose inner exception is a
                // UvException waits 5 seconds and retries. One with any other inner exception
                // retries at once. One with no inner exception is rethrown to the outer catch.
                while (true)
                {
                    try
                    {
                        webHost = ConfigureWebServer();
                        webHost.Start();
                        break;
                    }
                    catch (AggregateException aggregateException)
                    {
                        // Disposes the failed host before the next attempt builds a new one.
                        webHost?.Dispose();

                        var logger = new FileLogger();

                        logger?.LogError($"Exception while configuring web server. Type: {aggregateException.GetType().Name}. Message: {aggregateException.Message}");
                        if (aggregateException.InnerException != null)
                        {
                            logger?.LogError($"Inner exception. Type: {aggregateException.InnerException.GetType().Name}. Message: {aggregateException.InnerException.Message}");
                            if (aggregateException.InnerException is UvException)
                            {
                                var innerException = aggregateException.InnerException as UvException;
                                logger?.LogError($"UvException. Code: {innerException.StatusCode}");
                                logger?.LogError("No internet connection. Wait 5 sec.");
                                // The wait blocks the calling thread, so Start does not return
                                // while it waits to retry.
                                Task.Delay(5000).Wait();
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var logger = new FileLogger();

                logger?.LogError($"Exception occured on server start up: Type: {e.GetType().Name}. Message: {e.Message}");
                if (e.InnerException != null)
                {
                    logger?.LogError($"Inner exception. Type: {e.InnerException.GetType().Name}. Message: {e.InnerException.Message}");
                }

                // A missing file or directory ends startup without rethrowing, so the caller
                // carries on as if Start had finished.
                if (e is FileNotFoundException || e is DirectoryNotFoundException)
                {
                    logger?.LogError("Database file was not found. Stopping service.");
                    return;
                }

                logger?.LogError($"Stack trace: {e.StackTrace}");

                // may happen when the address is already in use by another application.
                // or no internet connection(for cloud services, if software launched before internet connection was established)
                throw;
            }
        }

        /// <summary>
        /// Starts service.
        /// </summary>
        /// <param name="startupArguments">Startup arguments.</param>
        public void Start(string[] startupArguments)
        {
            ConfigureAndRun(startupArguments);
        }

        /// <summary>
        /// Stops service.
        /// </summary>
        public void Stop()
        {
            webHost?.Dispose();
        }

        private static void ConfigureReplication()
        {
        }

        private static IWebHost ConfigureWebServer()
        {
            IPAddress ipAddress = null;
            IConfigurationRoot configuration = ConfigurationHelper.ConfigurationRoot;

            var uri = GetUriFromConfig(configuration);
            if (uri == null)
            {
                throw new Exception("Url is not specified");
            }

            if (uri.Host != LocalhostName && !IPAddress.TryParse(uri.Host, out ipAddress))
            {
                throw new Exception($"Invalid url: {uri.Host}");
            }

            Action<KestrelServerOptions> options = (Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions opt) =>
            {
                opt.Listen(IPAddress.Loopback, uri.Port);

                if (ipAddress != null
                    && !IPAddress.IsLoopback(ipAddress))
                {
                    opt.Listen(ipAddress, uri.Port);
                }
            };

            // Kestrel takes its endpoints from the options lambda above, and the content root is
            // the current working directory.
            return new WebHostBuilder()
                .UseConfiguration(configuration)
                .UseKestrel(options)
                .UseContentRoot(Directory.GetCurrentDirectory())
                .UseStartup<Startup>()
                .Build();
        }

        private static void ConfigureDatabase()
        {
            Configurator.ConfigureDatabase(ConfigurationHelper.ConfigurationRoot["DbPath"]);
        }

        private static Uri GetUriFromConfig(IConfigurationRoot configurationRoot)
        {
            // Only the first JSON provider is consulted, and its "urls" value becomes the Uri. If
            // that provider lacks the key, result is null and the Uri constructor throws. Null is
            // returned only when there is no JSON provider.
            foreach (var provider in configurationRoot.Providers)
            {
                if (provider is Microsoft.Extensions.Configuration.Json.JsonConfigurationProvider)
                {
                    string result = string.Empty;
                    provider.TryGet("urls", out result);
                    return new Uri(result);
                }
            }

            return null;
        }

        private static void ConfigureLogger()
        {
            try
            {
                string logLevelStr = ConfigurationHelper.ConfigurationRoot["LogLevel"];
                string logRotationSizeStr = ConfigurationHelper.ConfigurationRoot["LogRotationSizeMb"];
                string logFilesCountStr = ConfigurationHelper.ConfigurationRoot["MaxLogFilesCount"];

                // A missing or unparsable setting falls back to 10485760 for rotation size and 10
                // for file count. A missing LogLevel is passed on as null.
                if (!int.TryParse(logRotationSizeStr, out int logRotationSize))
                {
                    logRotationSize = 10485760;
                }

                if (!int.TryParse(logFilesCountStr, out int logFilesCount))
                {
                    logFilesCount = 10;
                }

                Configurator.ConfigureLogger(LoggerHelper.GetLogLevelFromStr(logLevelStr), logRotationSize, logFilesCount);
            }
            catch (Exception e)
            {
                // Rewraps any failure as a plain Exception carrying only the message, so
                // ConfigureAndRun sees neither the original type nor its stack trace.
                throw new Exception(e.Message);
            }
        }
    }
}
