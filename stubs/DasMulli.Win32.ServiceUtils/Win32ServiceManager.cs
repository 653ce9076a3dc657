// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceManager, which no registry here serves. It
// holds only the members 016_TestService calls. No operating-system service is registered: the
// definition is recorded in "<service name>.service.json" beside the program, and each call says
// on the console what it did.
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DasMulli.Win32.ServiceUtils
{
    public class Win32ServiceManager
    {
        /// <summary>
        /// The machine and database names of the real manager have no meaning here and are ignored.
        /// </summary>
        public Win32ServiceManager(string machineName, string databaseName)
        {
        }

        /// <summary>
        /// Records the definition. Like the real manager, it fails when the service already exists.
        /// Nothing is started: startImmediately is only written down.
        /// </summary>
        public void CreateService(ServiceDefinition serviceDefinition, bool startImmediately)
        {
            string path = DefinitionPath(serviceDefinition.ServiceName);
            if (File.Exists(path))
                throw new InvalidOperationException($"The service \"{serviceDefinition.ServiceName}\" already exists ({path}).");

            var record = new
            {
                serviceDefinition.ServiceName,
                serviceDefinition.BinaryPath,
                serviceDefinition.Description,
                serviceDefinition.AutoStart,
                serviceDefinition.DelayedAutoStart,
                ErrorSeverity = serviceDefinition.ErrorSeverity.ToString(),
                Account = serviceDefinition.Credentials?.UserName,
                StartImmediately = startImmediately
            };
            File.WriteAllText(path, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

            Console.WriteLine($"Service \"{serviceDefinition.ServiceName}\" recorded in {path} (stand-in: no operating-system service was created).");
        }

        /// <summary>
        /// Removes the recorded definition. Like the real manager, it fails when there is none.
        /// </summary>
        public void DeleteService(string serviceName)
        {
            string path = DefinitionPath(serviceName);
            if (!File.Exists(path))
                throw new InvalidOperationException($"The service \"{serviceName}\" does not exist ({path} not found).");

            File.Delete(path);
            Console.WriteLine($"Service \"{serviceName}\" removed: deleted {path}.");
        }

        private static string DefinitionPath(string serviceName)
        {
            return Path.Combine(AppContext.BaseDirectory, serviceName + ".service.json");
        }
    }
}
