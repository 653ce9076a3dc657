/*
 * Checks the routes every replicator shares, on the service started by the shared ServiceFixture:
 * heartbeats one by one and all together, reading and writing configuration parameters, endpoint
 * regions, and refusals for an unknown replicator or parameter. Each test sends plain HTTP through
 * the fixture's Send and parses the reply with ServiceFixture.Json. The POST test writes to the
 * config.json in the fixture's working folder, which other classes in the collection also read.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The collection shares one ServiceFixture, so the service starts once, and these tests do not
    /// run in parallel with the other classes in the same collection.
    /// </summary>
    [Collection("Service")]
    public class HostTests
    {
        /// <summary>
        /// The eight names the service routes by; the heartbeatall check expects exactly these, no
        /// more and no fewer.
        /// </summary>
        private static readonly string[] ReplicatorNames =
        {
            "AWSCloudReplicator", "WasabiCloudReplicator", "CloudianCloudReplicator", "ActiveScaleCloudReplicator",
            "S3CompatibleCloudReplicator", "AzureReplicator", "BackBlazeReplicator", "SimpleFileTransferReplicator"
        };

        private readonly ServiceFixture service;

        public HostTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void EveryReplicatorAnswersItsHeartbeat()
        {
            foreach (var name in ReplicatorNames)
            {
                var response = service.Send(HttpMethod.Get, $"{name}/validation/heartbeat");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The replicator string is the name behind a "v2//" prefix, so AWSCloudReplicator
                // answers "v2//AWSCloudReplicator".
                Assert.Equal($"v2//{name}", (string)ServiceFixture.Json(response)["replicatorString"]);
            }

            var all = ServiceFixture.Json(service.Send(HttpMethod.Get, "validation/heartbeatall"));
            // Substring(4) drops that four-character prefix, and both sides are sorted so the
            // order heartbeatall returns in does not matter.
            Assert.Equal(ReplicatorNames.OrderBy(n => n), all.Select(h => ((string)h["replicatorString"]).Substring(4)).OrderBy(n => n));
            Assert.All(all, h => Assert.Equal("1.0.2", (string)h["databaseVersion"]));
        }

        [Fact]
        public void ConfigurationParametersAreReadAndWrittenToConfigJson()
        {
            var all = ServiceFixture.Json(service.Send(HttpMethod.Get, "AWSCloudReplicator/configurationParameters"));
            Assert.Contains(all, p => (string)p["key"] == "RetryCountMaxValue");

            var one = ServiceFixture.Json(service.Send(HttpMethod.Get, "AWSCloudReplicator/configurationParameters/RetryCountMaxValue"));
            Assert.Equal("5", (string)one["value"]);

            // The body is a list of key/value pairs, and the check below reads the file on disk.
            // The expected text assumes the JSON is written indented, with a space after the
            // colon.
            var post = service.Send(HttpMethod.Post, "AWSCloudReplicator/configurationParameters", new[] { new { Key = "SFTMaxSimultaneousWorkers", Value = "3" } });
            Assert.Equal(HttpStatusCode.OK, post.StatusCode);
            Assert.Contains("\"SFTMaxSimultaneousWorkers\": \"3\"", File.ReadAllText(Path.Combine(service.WorkDir, "config.json")));
        }

        [Fact]
        public void EndpointRegionsComeFromEndpointRegionsJson()
        {
            var aws = ServiceFixture.Json(service.Send(HttpMethod.Get, "AWSCloudReplicator/configuration/endpointRegions"));
            Assert.Contains(aws, r => (string)r["name"] == "eu-west-1");
            var azure = ServiceFixture.Json(service.Send(HttpMethod.Get, "AzureReplicator/configuration/endpointRegions"));
            // Azure's regions are compared in order, so reordering them in endpointRegions.json
            // fails this check.
            Assert.Equal(new[] { "windows", "usgovcloudapi" }, azure.Select(r => (string)r["name"]));
        }

        [Fact]
        public void UnknownReplicatorOrParameterIsRefused()
        {
            Assert.Equal(HttpStatusCode.BadRequest, service.Send(HttpMethod.Get, "NoSuchReplicator/validation/heartbeat").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, service.Send(HttpMethod.Get, "NoSuchReplicator/configurationParameters").StatusCode);
            var unknown = service.Send(HttpMethod.Get, "AWSCloudReplicator/configurationParameters/NoSuchParameter");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            // An unknown parameter on a known replicator is refused with an errorCode in its JSON
            // body. The unknown-replicator replies above are checked by status only.
            Assert.Equal(110, (int)ServiceFixture.Json(unknown)["errorCode"]);
        }
    }
}
