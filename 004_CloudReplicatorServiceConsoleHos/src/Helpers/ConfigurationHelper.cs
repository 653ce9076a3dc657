using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace CloudReplicatorServiceConsoleHost.Helpers
{
    /// <summary>
    /// Configuration helper class.
    /// </summary>
    public static class ConfigurationHelper
    {
        /// <summary>
        /// Represents development string.
        /// </summary>
        private const string Development = "Development";

        /// <summary>
        /// Holds configuration file instance.
        /// </summary>
        private static IConfigurationRoot config;

        /// <summary>
        /// Gets the configuration root.
        /// </summary>
        /// <value>
        /// Configuration root.
        /// </value>
        public static IConfigurationRoot ConfigurationRoot
        {
            get
            {
                return config;
            }
        }

        /// <summary>
        /// Build configuration.
        /// </summary>
        /// <param name="configPath">Configuration file path.</param>
        /// <param name="regionEndpoints">Region end points of AWS.</param>
        /// <returns>Configuration root.</returns>
        public static IConfigurationRoot BuildConfigurationRoot(string configPath, string regionEndpoints)
        {
            // A fresh HostingEnvironment is created here instead of the host's own, so the
            // environment name it reports comes from its own defaults, not from the running web
            // host.
            IHostingEnvironment hostingEnvironment = new HostingEnvironment();
            // Later sources override earlier ones: values from environment variables replace those
            // in the region endpoints file, which replace those in the main config file. Both JSON
            // files are optional, so a missing file yields no error and no settings from it.
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile(configPath, optional: true, reloadOnChange: true)
                .AddJsonFile(regionEndpoints, optional: true, reloadOnChange: true)
                .AddEnvironmentVariables();

            // Application Insights developer mode is enabled only when the environment name is
            // "Development".
            if (hostingEnvironment.IsEnvironment(Development))
            {
                builder.AddApplicationInsightsSettings(developerMode: true);
            }

            // The built root is also cached in the static field, so ConfigurationRoot returns null
            // until this method has been called once, and each later call replaces it.
            config = builder.Build();
            return config;
        }
    }
}
