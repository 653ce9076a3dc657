// Stand-in for DasMulli.Win32.ServiceUtils (ServiceDefinition, Win32ServiceCredentials,
// ErrorSeverity), which no registry here serves. It holds only the members 016_TestService calls.
namespace DasMulli.Win32.ServiceUtils
{
    public class ServiceDefinition
    {
        public ServiceDefinition(string serviceName, string binaryPath)
        {
            ServiceName = serviceName;
            BinaryPath = binaryPath;
        }

        public string ServiceName { get; }

        /// <summary>
        /// The command line the service manager would run: program path and arguments.
        /// </summary>
        public string BinaryPath { get; }

        public string Description { get; set; }

        public bool AutoStart { get; set; }

        public bool DelayedAutoStart { get; set; }

        public ErrorSeverity ErrorSeverity { get; set; }

        public Win32ServiceCredentials Credentials { get; set; }
    }

    public class Win32ServiceCredentials
    {
        public static readonly Win32ServiceCredentials LocalSystem = new Win32ServiceCredentials("LocalSystem", null);

        public Win32ServiceCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }
    }

    public enum ErrorSeverity
    {
        Ignore,
        Normal,
        Severe,
        Critical
    }
}
