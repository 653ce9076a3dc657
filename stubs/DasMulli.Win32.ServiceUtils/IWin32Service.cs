// Stand-in for DasMulli.Win32.ServiceUtils (IWin32Service, ServiceStoppedCallback), which no
// registry here serves. It holds only the members 016_TestService calls.
namespace DasMulli.Win32.ServiceUtils
{
    /// <summary>
    /// Called by a service that stops on its own, so the host stops waiting for it.
    /// </summary>
    public delegate void ServiceStoppedCallback();

    public interface IWin32Service
    {
        string ServiceName { get; }

        void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback);

        void Stop();
    }
}
