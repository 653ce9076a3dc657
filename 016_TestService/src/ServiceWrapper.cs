using System;
using System.IO;
using System.Reflection;
using CloudReplicatorServiceConsoleHost;
using DasMulli.Win32.ServiceUtils;
using Microsoft.Extensions.Configuration;

namespace TestService
{
    /// <summary>
    ///     <see cref="IWin32Service" /> implementation that wraps the ASP.NET Core console app
    /// </summary>
    public class ServiceWrapper : IWin32Service
    {
        private string[] initialArguments;

        private ReplicatorService replicatorService;

        public ServiceWrapper(string[] args)
        {
            initialArguments = args;
        }

        public string ServiceName => string.Empty; // returning empty because we set it programmatically instead from the config file

        public void Start(string[] allArguments, ServiceStoppedCallback serviceStoppedCallback)
        {
            var pathToContentRoot = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);            

            try
            {                
                // Windows services start in the system directory, so otherwise relative config
                // paths would resolve there instead of the install folder.
                Directory.SetCurrentDirectory(pathToContentRoot); // this seems to be required to get the correct appsettings                
                replicatorService = new ReplicatorService();
                // The constructor's arguments are used, and allArguments from the host is ignored.
                replicatorService.Start(initialArguments);
            }
            catch (Exception ex)
            {
                var logPath = $"service-log-{DateTime.Now.ToFileTimeUtc()}.txt";
                var message = $"Error occured: {ex.Message}" + Environment.NewLine +
                              $"Stack trace: {ex.StackTrace}";
                // Each failure goes to a new file in the current directory. The exception is not
                // rethrown, so Start still returns normally.
                File.AppendAllText(logPath, message);
            }
        }

        public void Stop()
        {
            replicatorService?.Stop();
        }
    }
}
