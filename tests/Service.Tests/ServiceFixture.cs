/*
 * Starts one service instance for the whole "Service" collection and gives the tests a synchronous
 * client for it. The constructor builds a working folder from the shipped config.json and
 * endpointRegions.json, fixes the URL and database path, and applies optional environment
 * overrides. It then makes that folder the current directory and starts the service with the two
 * file names. Send and Json wrap the HTTP calls and JSON parsing, and Dispose stops the service
 * once the collection is done.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using CloudReplicatorServiceConsoleHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// Starts the service once, as ReplicatorService does, with the shipped settings copied to a
    /// temporary working folder. Clouds' replacements come from the environment (.ci/run sets them).
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// The service URL and Client's base address are both built from this port, so they always
        /// agree.
        /// </summary>
        public const int Port = 5101;
        public readonly string WorkDir = Path.Combine(Path.GetTempPath(), "service-tests-" + Guid.NewGuid());
        /// <summary>
        /// Because the base address ends in a slash and test paths do not start with one, a path
        /// like "AWSCloudReplicator/..." resolves under /api/v2/.
        /// </summary>
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{Port}/api/v2/") };
        private readonly ReplicatorService service = new ReplicatorService();

        public ServiceFixture()
        {
            Directory.CreateDirectory(WorkDir);
            var config = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "shipped", "config.json")));
            config["urls"] = $"http://localhost:{Port}";
            // A fresh database file for each fixture, so jobs and snapshots start from an empty
            // store.
            config["DbPath"] = Path.Combine(WorkDir, "CloudReplicator.db");
            // Only these two settings can be overridden, and only when their variable is
            // non-empty.
            foreach (var setting in new[] { "AzureBlobEndpoint", "BackBlazeAuthorizeUrl" })
            {
                var value = Environment.GetEnvironmentVariable(setting);
                if (!string.IsNullOrEmpty(value))
                {
                    config[setting] = value;
                }
            }

            File.WriteAllText(Path.Combine(WorkDir, "config.json"), config.ToString());
            File.Copy(Path.Combine(AppContext.BaseDirectory, "shipped", "endpointRegions.json"), Path.Combine(WorkDir, "endpointRegions.json"));
            // Start receives bare file names, so the current directory must be WorkDir before it
            // is called.
            Directory.SetCurrentDirectory(WorkDir);
            service.Start(new[] { "config.json", "endpointRegions.json" });
        }

        public HttpResponseMessage Send(HttpMethod method, string path, object body = null, params (string Name, string Value)[] headers)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                // A string body is sent as it is; any other object is serialized to JSON, so
                // anonymous types become objects and arrays become arrays. A body is attached for
                // GET too.
                request.Content = new StringContent(body is string text ? text : Newtonsoft.Json.JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }

            foreach (var header in headers)
            {
                // Custom x- headers are taken as given; TryAddWithoutValidation returns false
                // rather than throwing for one it cannot add.
                request.Headers.TryAddWithoutValidation(header.Name, header.Value);
            }

            // Blocks for the reply and returns it whatever its status, so callers check codes
            // themselves.
            return Client.SendAsync(request).Result;
        }

        public static JToken Json(HttpResponseMessage response) => JToken.Parse(response.Content.ReadAsStringAsync().Result);

        public void Dispose()
        {
            // Only the service is stopped; WorkDir stays on disk.
            service.Stop();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
