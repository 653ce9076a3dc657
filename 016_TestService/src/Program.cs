using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CloudReplicatorServiceConsoleHost;
using DasMulli.Win32.ServiceUtils;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace TestService
{
    public class Program
    {
        /// <summary>
        ///     Name of the service as registered with windows and displayed to users.
        ///     Gets populated and overwritten with the value stored in the config file
        /// </summary>
        private static string serviceName = string.Empty;

        /// <summary>
        ///     If this service is installed multiple times, we need a distinct name for each of them.
        ///     Internally, this is irrelevant and only used for show.
        /// </summary>
        private static string serviceDisplayName = "CloudReplicator";

        private const string RunAsServiceFlag = "--run-as-service";
        private const string RegisterServiceFlag = "--register-service";
        private const string UnregisterServiceFlag = "--unregister-service";
        private const string InteractiveFlag = "--interactive";
        private const string NetCoreVersionArg = "--NETCoreAppVer";
        private const string NetCoreVersionToRunWith = "--fx-version";
        private const string ServiceDescription = "MiveRel VTL Cloud Replicator";

        public static void Main(string[] args)
        {
            try
            {
                // We set the service's display name from the config file (if present)
                serviceName = BuildConfigurationRoot(configPath: "config.json", endpointRegionsConfigFilePath: "endpointRegions.json")["ServiceName"];
                // Both files are optional, so a missing file or key leaves serviceName null and
                // the default display name stays in use.
                if (!string.IsNullOrEmpty(serviceName)) serviceDisplayName = serviceName;

                // Flags are checked in this order and only the first match runs, so
                // --run-as-service wins if several are given.
                if (args.Contains(RunAsServiceFlag))
                {
                    RunAsService(args);
                }
                else if (args.Contains(RegisterServiceFlag))
                {
                    RegisterService();
                }
                else if (args.Contains(UnregisterServiceFlag))
                {
                    UnregisterService();
                }
                else if (args.Contains(InteractiveFlag))
                {
                    RunInteractive(args);
                }
                else
                {
                    DisplayHelp();
                }
            }
            catch (Exception e)
            {
                // Any failure ends up here and is only printed. Main still returns normally, so
                // the exit code doesn't signal the error.
                Console.WriteLine("An error ocurred: " + e.Message);
            }
        }

        /// <summary>
        ///     Runs as service
        /// </summary>
        /// <param name="args">
        ///     Process arguments.
        /// </param>
        private static void RunAsService(string[] args)
        {
            new Win32ServiceHost(
                new ServiceWrapper(args)).Run();
        }

        /// <summary>
        ///     Run the service in interactive mode.
        /// </summary>
        /// <param name="args">
        ///     Process arguments.
        /// </param>
        private static void RunInteractive(string[] args)
        {
            // Only the interactive switch is dropped; the other arguments reach ReplicatorService
            // unchanged.
            string[] serviceArgs = args.Where(arg => arg != InteractiveFlag).ToArray();

            var service = new ServiceWrapper(serviceArgs);
            // No service host is waiting to hear about a stop, so the callback does nothing.
            service.Start(serviceArgs, () => { });

            Console.WriteLine("Running interactively, press enter to stop.");
            Console.ReadLine();

            service.Stop();
        }


        /// <summary>
        ///     Registers service.
        /// </summary>
        private static void RegisterService()
        {
            // building a service argument string from the process arguments,
            // removing the --register-service flag and adding --run-as-service
            // flag instead
            var arguments = Environment.GetCommandLineArgs()
                .Where(arg => arg != RegisterServiceFlag)
                .Select(EscapeCommandLineArgument)
                .Append(RunAsServiceFlag)
                .ToList();

            var processPath = Process.GetCurrentProcess().MainModule.FileName;
            // Otherwise the first argument names the executable already given by processPath, so
            // it is dropped.
            if (!Path.GetFileNameWithoutExtension(processPath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                arguments = arguments.Skip(1).ToList(); // when run as dotnet.exe service.dll the process path is already "dotnet.exe" so the service dll must be removed from the arguments
            }

            // This must run after escaping, because the flag is searched for in its quoted form.
            // The flag and its value are removed from the list in place.
            var netCoreVersion = GetNetCoreVersionAndProcessArgs(arguments);

            // Registration needs --NETCoreAppVer followed by a version. Without it, nothing is
            // registered.
            if (string.IsNullOrEmpty(netCoreVersion))
            {
                DisplayHelp();
                return;
            }

            // For example, args app.dll --register-service --NETCoreAppVer 2.0.5 under dotnet.exe
            // give: ...\dotnet.exe --fx-version 2.0.5 "app.dll" "--run-as-service".
            string serviceCommand =
                $"{processPath} {NetCoreVersionToRunWith} {netCoreVersion} {string.Join(" ", arguments)}";

            // The service is named serviceDisplayName, so the config's ServiceName must still
            // match when unregistering.
            var def = new ServiceDefinition(
                serviceDisplayName,
                serviceCommand)
            {
                AutoStart = true,
                Credentials = Win32ServiceCredentials.LocalSystem,
                Description = ServiceDescription,
                ErrorSeverity = ErrorSeverity.Normal,
                DelayedAutoStart = true
            };

            var serviceManager = new Win32ServiceManager(null, null);
            serviceManager.CreateService(def, false);

            Console.WriteLine(
                $"Successfully registered and started service \"{serviceDisplayName}\" (\"{ServiceDescription}\")");
        }

        /// <summary>
        ///     Unregister service.
        /// </summary>     
        private static void UnregisterService()
        {
            var serviceManager = new Win32ServiceManager(null, null);
            // This deletes by the name read from config on this run, so a different ServiceName
            // targets a different service.
            serviceManager.DeleteService(serviceDisplayName);

            Console.WriteLine(
                $"Successfully unregistered service \"{serviceDisplayName}\" (\"{ServiceDescription}\")");
        }

        /// <summary>
        ///     Displays help.
        /// </summary>
        private static void DisplayHelp()
        {
            Console.WriteLine(ServiceDescription);
            Console.WriteLine();
            Console.WriteLine("Cloud replicator service. Use one of the following options:");
            Console.WriteLine(
                $"  {RegisterServiceFlag,-25} Registers and starts this program as a windows service named \"{serviceDisplayName}\""); 
            Console.WriteLine("                            ");            
            Console.WriteLine($"  {UnregisterServiceFlag,-25} Removes the windows service creatd by {RegisterServiceFlag}.");
            Console.WriteLine($"  {InteractiveFlag,-25} Runs the underlying asp.net core app. Useful to test arguments.");
        }

        /// <summary>
        /// Escapes command line argument.
        /// </summary>
        /// <param name="arg">
        /// The command line argument to escape
        /// </param>
        /// <returns>
        /// Escaped argument.
        /// </returns>
        private static string EscapeCommandLineArgument(string arg)
        {
            // https://stackoverflow.com/questions/5510343/escape-command-line-arguments-in-c-sharp
            arg = Regex.Replace(arg, @"(\\*)" + "\"", @"$1$1\" + "\"");
            // Backslashes before a quote are doubled and the quote is escaped. Trailing
            // backslashes are then doubled so they don't escape the added closing quote: C:\dir\
            // becomes "C:\dir\\", and a"b becomes "a\"b".
            arg = "\"" + Regex.Replace(arg, @"(\\+)$", @"$1$1") + "\"";
            return arg;
        }

        /// <summary>
        /// This drops every quote, not only the outer pair.
        /// </summary>
        private static string StripCommandLineArgument(string arg) => arg.Replace("\"", string.Empty);

        /// <summary>
        ///     Gets net core version and processes args (removing telling the service which pre-installed .net core version
        ///     to use, as the service runner doesn't know how to handle that flag.)
        /// </summary>
        /// <param name="arguments">
        ///     List of arguments.
        /// </param>
        /// <returns>
        ///     String of the arguments.
        /// </returns>
        private static string GetNetCoreVersionAndProcessArgs(List<string> arguments)
        {
            string result = null;

            // Only an exact, case-sensitive match as a separate argument is found, and only its
            // first occurrence. A trailing flag with no value yields null.
            var netcoreVersionArgIndex = arguments.IndexOf(EscapeCommandLineArgument(NetCoreVersionArg));
            if (netcoreVersionArgIndex != -1 && arguments.Count > netcoreVersionArgIndex + 1)
            {
                result = StripCommandLineArgument(arguments[netcoreVersionArgIndex + 1]);
                // The flag and its value are removed so the registered command carries the version
                // only through --fx-version.
                arguments.RemoveRange(netcoreVersionArgIndex, 2);
            }

            return result;
        }
        
        private static IConfigurationRoot BuildConfigurationRoot(string configPath, string endpointRegionsConfigFilePath)
        {
            var hostingEnv = new HostingEnvironment();
            // Later sources override earlier ones: environment variables beat both files, and
            // endpointRegions.json beats config.json. Both files are optional and are resolved
            // against the current directory.
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile(configPath, true, true)
                .AddJsonFile(endpointRegionsConfigFilePath, true, true)
                .AddEnvironmentVariables();

            if (hostingEnv.IsEnvironment(EnvironmentName.Development))
                builder.AddApplicationInsightsSettings(true);

            return builder.Build();
        }
    }
}
