/*
 * Runs TestService's Program.Main with each command-line flag. Service modes, help and
 * unregistering run in-process; registration runs as a child dotnet process. The constructor gives
 * each test a temp folder holding the shipped config.json, rewritten for a fixed local port, a
 * private database path and a unique service name, plus a copy of endpointRegions.json. It then
 * makes that folder current, and Dispose undoes both. Service-mode tests poll the heartbeat route
 * until it answers, stop the service by Enter or SIGTERM, then check the port refuses connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace TestService.Tests
{
    /// <summary>
    /// Each flag of TestService through Program.Main, from a working folder holding config.json and
    /// endpointRegions.json (the shipped ones, which the build puts beside the program). The tests of
    /// this class run one after another: they share the process's working folder and console.
    /// </summary>
    public class TestServiceTests : IDisposable
    {
        /// <summary>
        /// Written into the config's "urls" and used by every heartbeat poll, so the tests can't
        /// run in parallel.
        /// </summary>
        private const int Port = 5103;
        /// <summary>
        /// Static and shared; the 10-second timeout bounds each poll request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string workDir = Path.Combine(Path.GetTempPath(), "testservice-tests-" + Guid.NewGuid());
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own name, and with it its
        /// own record file and messages.
        /// </summary>
        private readonly string serviceName = "TestService-" + Guid.NewGuid().ToString("N");
        private readonly string config;
        private readonly string regions;

        public TestServiceTests()
        {
            Directory.CreateDirectory(workDir);
            // Starts from the config.json copied beside the test program, so any other settings
            // stay as shipped.
            var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json")));
            settings["urls"] = $"http://localhost:{Port}";
            settings["DbPath"] = Path.Combine(workDir, "CloudReplicator.db");
            settings["ServiceName"] = serviceName;
            config = Path.Combine(workDir, "config.json");
            regions = Path.Combine(workDir, "endpointRegions.json");
            File.WriteAllText(config, settings.ToJsonString());
            File.Copy(Path.Combine(AppContext.BaseDirectory, "endpointRegions.json"), regions);
            // In-process Main calls with no settings arguments find config.json here. For example,
            // the help text then shows the configured service name.
            Directory.SetCurrentDirectory(workDir);
        }

        /// <summary>
        /// The record lives beside the program, not in the temp folder, so tests delete it
        /// themselves.
        /// </summary>
        private string RecordPath => Path.Combine(AppContext.BaseDirectory, serviceName + ".service.json");

        [Fact]
        public async Task InteractiveRunsTheServiceUntilEnter()
        {
            // Replaces console input so the interactive mode's ReadLine blocks until the test sets
            // Pressed.
            var enter = new EnterReader();
            var oldIn = Console.In;
            Console.SetIn(enter);
            try
            {
                // The service works in the program's folder, so the settings are given by full path.
                var main = Task.Run(() => Program.Main(new[] { "--interactive", config, regions }));
                // Waits until the service answers before pressing Enter, so the test checks a
                // started service, not one still starting.
                AssertHeartbeatAll();
                enter.Pressed.Set();
                // WaitAsync throws a TimeoutException if Main hasn't returned within 30 seconds.
                await main.WaitAsync(TimeSpan.FromSeconds(30));
                AssertStopped();
            }
            finally
            {
                Console.SetIn(oldIn);
            }
        }

        [Fact]
        public async Task RunAsServiceRunsUnderTheHostUntilSigterm()
        {
            // As the registered command gives them: the settings first, the flag last.
            var main = Task.Run(() => Program.Main(new[] { config, regions, "--run-as-service" }));
            AssertHeartbeatAll();
            // Sends SIGTERM (15) to the test process itself; 0 means the signal was sent, and the
            // host should then shut down.
            Assert.Equal(0, kill(Environment.ProcessId, 15));
            await main.WaitAsync(TimeSpan.FromSeconds(30));
            AssertStopped();
        }

        [Fact]
        public void RegisterServiceRecordsTheServiceCommandLine()
        {
            // The command line is read from the process, so the program runs in its own process here.
            string output = RunProgram("--register-service", "--NETCoreAppVer", "10.0.1", "config.json", "endpointRegions.json");
            try
            {
                Assert.Contains($"Successfully registered and started service \"{serviceName}\"", output);
                var record = JsonNode.Parse(File.ReadAllText(RecordPath));
                Assert.Equal(serviceName, (string)record["ServiceName"]);
                string dll = Path.Combine(AppContext.BaseDirectory, "TestService.dll");
                // The recorded command line runs dotnet with the requested framework version and
                // the dll's full path, then the settings as given, then the flag last.
                Assert.EndsWith($"dotnet --fx-version 10.0.1 \"{dll}\" \"config.json\" \"endpointRegions.json\" --run-as-service", (string)record["BinaryPath"]);
                // A second registration under the same name reports that the service already
                // exists.
                Assert.Contains("already exists", RunProgram("--register-service", "--NETCoreAppVer", "10.0.1"));
            }
            finally
            {
                // The record is deleted even when an assert fails.
                File.Delete(RecordPath);
            }
        }

        [Fact]
        public void UnregisterServiceRemovesTheRecord()
        {
            // Registers through a child process, then unregisters in-process against the same
            // record path.
            RunProgram("--register-service", "--NETCoreAppVer", "10.0.1");
            Assert.True(File.Exists(RecordPath));
            string output = CaptureMain("--unregister-service");
            Assert.Contains($"Successfully unregistered service \"{serviceName}\"", output);
            Assert.False(File.Exists(RecordPath));
            // A second unregister finds no record and says so.
            Assert.Contains("does not exist", CaptureMain("--unregister-service"));
        }

        [Fact]
        public void NoFlagShowsTheHelpWithTheConfiguredName()
        {
            string output = CaptureMain();
            Assert.Contains("Use one of the following options:", output);
            Assert.Contains($"as a windows service named \"{serviceName}\"", output);
        }

        [Fact]
        public void RegisterServiceWithoutVersionShowsTheHelpAndRegistersNothing()
        {
            // Without --NETCoreAppVer, registration falls back to the help text and writes no
            // record.
            string output = RunProgram("--register-service", "config.json", "endpointRegions.json");
            Assert.Contains("Use one of the following options:", output);
            Assert.DoesNotContain("Successfully", output);
            Assert.False(File.Exists(RecordPath));
        }

        public void Dispose()
        {
            // Moves the process out of workDir before deleting it, so the process isn't left in a
            // deleted folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Directory.Delete(workDir, true);
        }

        private static void AssertHeartbeatAll()
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    var response = Client.GetAsync($"http://localhost:{Port}/api/v2/validation/heartbeatall").Result;
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    // Expects exactly eight entries in the heartbeat array.
                    Assert.Equal(8, JsonNode.Parse(response.Content.ReadAsStringAsync().Result).AsArray().Count);
                    return;
                }
                catch (AggregateException) when (DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(500);
                }
            }
        }

        private static void AssertStopped()
        {
            // A stopped service refuses the connection, so .Result throws an AggregateException
            // wrapping an HttpRequestException.
            var refused = Assert.Throws<AggregateException>(() => Client.GetAsync($"http://localhost:{Port}/api/v2/validation/heartbeatall").Result);
            Assert.IsType<HttpRequestException>(refused.InnerException);
        }

        private static string CaptureMain(params string[] args)
        {
            var oldOut = Console.Out;
            var output = new StringWriter();
            // Output is restored in finally even when Main throws.
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(oldOut);
            }

            return output.ToString();
        }

        /// <summary>
        /// Runs "dotnet TestService.dll args" in the working folder and returns what it printed.
        /// </summary>
        private string RunProgram(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true };
            // ArgumentList quotes each argument separately, so paths with spaces pass intact.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TestService.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            using (var process = Process.Start(start))
            {
                // Reads all output before WaitForExit so a full pipe buffer can't block the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// kill comes from libc, so the SIGTERM test needs a Unix-like platform.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        /// <summary>
        /// Console input whose ReadLine waits until Enter is pressed.
        /// </summary>
        private class EnterReader : TextReader
        {
            public readonly ManualResetEventSlim Pressed = new ManualResetEventSlim(false);

            public override string ReadLine()
            {
                Pressed.Wait();
                // Returns an empty line, as if Enter was pressed with no text.
                return string.Empty;
            }
        }
    }
}
