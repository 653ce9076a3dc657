// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceHost, which no registry here serves. It
// holds only the members 016_TestService calls. No operating-system service manager is involved:
// Run starts the service in this process and stops it on SIGTERM or Ctrl+C.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DasMulli.Win32.ServiceUtils
{
    public class Win32ServiceHost
    {
        private readonly IWin32Service service;

        public Win32ServiceHost(IWin32Service service)
        {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
        }

        /// <summary>
        /// Starts the service with the process arguments, waits for SIGTERM, Ctrl+C (SIGINT) or the
        /// service's own stop callback, then stops it. Returns 0, or 1 when Start or Stop threw.
        /// </summary>
        public int Run()
        {
            using (var stopRequested = new ManualResetEventSlim(false))
            {
                Action<PosixSignalContext> onSignal = context =>
                {
                    // Cancel keeps the runtime from ending the process before Stop has run.
                    context.Cancel = true;
                    stopRequested.Set();
                };

                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
                {
                    try
                    {
                        service.Start(Environment.GetCommandLineArgs().Skip(1).ToArray(), () => stopRequested.Set());
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"Service failed to start: {e.Message}");
                        return 1;
                    }

                    stopRequested.Wait();

                    try
                    {
                        service.Stop();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"Service failed to stop: {e.Message}");
                        return 1;
                    }
                }
            }

            return 0;
        }
    }
}
