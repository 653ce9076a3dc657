/*
 * Exercises the Swordfish plug-in end to end over HTTP. A shared fixture initializes the plug-in
 * singleton with the example host's sample cluster and points an HttpClient at its REST root. Each
 * test reads collections and items, changes the cluster and reads again, or calls the plug-in's
 * command and event methods directly. Every request goes through Send, which blocks on the async
 * calls and returns the status and body text; Get also requires 200 and parses JSON. The fixture
 * is shared across the class, so the tests that change the cluster undo those changes before
 * returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using MiveRel.ClusterService.Common;
using MiveRel.ClusterService.Plugins.Swordfish;
using MiveRel.DTO;
using MiveRel.DTO.VirtualVolume;
using Newtonsoft.Json.Linq;
using SwordfishExampleHost;
using Xunit;

namespace Swordfish.Tests
{
    /// <summary>The plug-in initialized once (it is a process-wide singleton listening on port 9000) with the example host's cluster.</summary>
    public sealed class PluginFixture : IDisposable
    {
        /// <summary>
        /// Created once per test class and shared by all its tests. The tests change it through
        /// Add, Update, Remove and ResetDatabase, then read the HTTP API to see the plug-in react.
        /// </summary>
        public ExampleClusterService Cluster { get; } = ExampleClusterService.CreateSample();
        /// <summary>
        /// The trailing slash matters: Uri resolution then appends relative paths such as
        /// "StorageServices" under /redfish/v1/ instead of replacing "v1". It also lets Get("")
        /// reach the service root.
        /// </summary>
        public HttpClient Http { get; } = new HttpClient { BaseAddress = new Uri("http://localhost:9000/redfish/v1/") };

        /// <summary>
        /// Runs in the constructor so the plug-in is listening before the first test sends a
        /// request.
        /// </summary>
        public PluginFixture() => SwordfishPlugin.Instance.Initialize(Cluster);

        /// <summary>
        /// Disposes the singleton once the class's tests are done, stopping the listener the
        /// constructor started.
        /// </summary>
        public void Dispose() => SwordfishPlugin.Instance.Dispose();
    }

    public class SwordfishApiTests : IClassFixture<PluginFixture>
    {
        /// <summary>
        /// Ends with a slash so concatenation gives paths like "StorageServices/cluster-1/Volumes".
        /// Used alone, it fetches the storage service item itself.
        /// </summary>
        private const string Service = "StorageServices/cluster-1/";
        private readonly PluginFixture _f;

        public SwordfishApiTests(PluginFixture fixture) => _f = fixture;

        /// <summary>
        /// Blocks on .Result and returns the status and raw body even for error codes, so tests can
        /// inspect 404, 405 and 500 bodies. Content is attached only for a non-null body, so a null
        /// body sends a request with no content.
        /// </summary>
        private (HttpStatusCode, string) Send(HttpMethod method, string path, string body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            HttpResponseMessage response = _f.Http.SendAsync(request).Result;
            return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        private JObject Get(string path)
        {
            var (code, body) = Send(HttpMethod.Get, path);
            // The failure message carries the path, status and body, so a failed lookup shows what
            // the server answered.
            Assert.True(code == HttpStatusCode.OK, $"{path}: {code} {body}");
            return JObject.Parse(body);
        }

        private static string[] Members(JObject collection) => collection["Members"].Select(m => (string)m["@odata.id"]).ToArray();

        [Fact]
        public void ServiceRoot()
        {
            JObject root = Get("");
            Assert.Equal("RootService", (string)root["Id"]);
            Assert.Equal("cluster-1", (string)root["UUID"]);
            Assert.Equal("/redfish/v1/StorageServices", (string)root["StorageServices"]["@odata.id"]);
        }

        [Theory]
        [InlineData("StorageServices", "/redfish/v1/StorageServices/cluster-1")]
        [InlineData(Service + "StoragePools", "/redfish/v1/StorageServices/cluster-1/StoragePools/ds-1", "/redfish/v1/StorageServices/cluster-1/StoragePools/ds-2")]
        [InlineData(Service + "Volumes", "/redfish/v1/StorageServices/cluster-1/Volumes/vol-1", "/redfish/v1/StorageServices/cluster-1/Volumes/vol-2", "/redfish/v1/StorageServices/cluster-1/Volumes/vol-3")]
        [InlineData(Service + "Endpoints", "/redfish/v1/StorageServices/cluster-1/Endpoints/node-1", "/redfish/v1/StorageServices/cluster-1/Endpoints/node-2")]
        [InlineData(Service + "StorageGroups", "/redfish/v1/StorageServices/cluster-1/StorageGroups/StorageGroup1")]
        [InlineData(Service + "InitiatorEndpointGroups", "/redfish/v1/StorageServices/cluster-1/InitiatorEndpointGroups/InitiatorEndpointGroup1")]
        [InlineData(Service + "TargetEndpointGroups", "/redfish/v1/StorageServices/cluster-1/TargetEndpointGroups/TargetEndpointGroup1")]
        [InlineData(Service + "ClassesOfService", "/redfish/v1/StorageServices/cluster-1/ClassesOfService/Default")]
        [InlineData("StorageSystems", "/redfish/v1/StorageSystems/node-1", "/redfish/v1/StorageSystems/node-2")]
        [InlineData("StorageSystems/node-1/EthernetInterfaces", "/redfish/v1/StorageSystems/node-1/EthernetInterfaces/eth0", "/redfish/v1/StorageSystems/node-1/EthernetInterfaces/eth1")]
        [InlineData("StorageSystems/node-2/EthernetInterfaces/eth0/VLANs", "/redfish/v1/StorageSystems/node-2/EthernetInterfaces/eth0/VLANs/100", "/redfish/v1/StorageSystems/node-2/EthernetInterfaces/eth0/VLANs/200")]
        [InlineData("Chassis", "/redfish/v1/Chassis/Chassis1U", "/redfish/v1/Chassis/StorageChassis1")]
        [InlineData("Systems")] // no members: each node's Uid is its ComputerSystem's, under StorageSystems
        public void CollectionsListTheClusterObjects(string path, params string[] members)
        {
            // Each InlineData lists the expected ids already sorted; the "Systems" case has no
            // params, so members is empty and both asserts expect an empty collection with count
            // 0.
            JObject collection = Get(path);
            // Sorted before comparing because the server's member order is not asserted, e.g.
            // vol-1, vol-2, vol-3 in any order passes.
            Assert.Equal(members, Members(collection).OrderBy(m => m));
            // The advertised count must agree with the listed members, not only with the expected
            // array.
            Assert.Equal(members.Length, (int)collection["Members@odata.count"]);
        }

        [Theory]
        [InlineData(Service, "Name", "Example cluster")]
        [InlineData(Service + "StoragePools/ds-2", "Status.State", "stDegraded")]
        [InlineData(Service + "StoragePools/ds-1", "Capacity.Data.ConsumedBytes", "536870912")]
        [InlineData(Service + "Volumes/vol-2", "Capacity.Data.AllocatedBytes", "209715200")]
        [InlineData(Service + "StorageGroups/StorageGroup1", "Links.TargetPortGroups[0]['@odata.id']", "/redfish/v1/StorageServices/cluster-1/TargetEndpointGroups/TargetEndpointGroup1")]
        [InlineData(Service + "Endpoints/node-2", "Name", "Node 2")]
        [InlineData(Service + "InitiatorEndpointGroups/InitiatorEndpointGroup1", "Name", "Initiator endpoints")]
        [InlineData(Service + "TargetEndpointGroups/TargetEndpointGroup1", "Endpoints[1]['@odata.id']", "/redfish/v1/StorageServices/cluster-1/Endpoints/node-2")]
        [InlineData(Service + "ClassesOfService/Default", "Name", "Default class of service")]
        [InlineData("StorageSystems/node-1", "EthernetInterfaces['@odata.id']", "/redfish/v1/StorageSystems/node-1/EthernetInterfaces")]
        [InlineData("StorageSystems/node-1/EthernetInterfaces/eth1", "IPv4Addresses[0].Address", "10.0.1.1")]
        [InlineData("StorageSystems/node-1/EthernetInterfaces/eth0/VLANs/200", "VLANId", "200")]
        [InlineData("Chassis/StorageChassis1", "Thermal['@odata.id']", "/redfish/v1/Chassis/StorageChassis1/Thermal")]
        [InlineData("Chassis/StorageChassis1/Thermal", "Fans[1]['@odata.id']", "/redfish/v1/Chassis/StorageChassis1/Thermal#/Fans/1")]
        [InlineData("Chassis/StorageChassis1/Power", "PowerSupplies[2].Status.State", "Absent")]
        [InlineData("Systems", "['@odata.id']", "/redfish/v1/Systems")] // the service root's link
        public void ItemsCarryTheirFields(string path, string field, string expected)
        {
            // SelectToken takes a JSONPath-style path such as "Capacity.Data.ConsumedBytes".
            // Casting the numeric token to string yields its digits, e.g. "536870912" (512 << 20),
            // so numbers and strings are compared the same way.
            Assert.Equal(expected, (string)Get(path).SelectToken(field));
        }

        [Theory]
        [InlineData("Drives")]
        [InlineData("FileSystems")]
        [InlineData("StorageServiceCapabilities")]
        public void PlaceholderRoutesAnswerEmptyOk(string sub)
        {
            // These routes answer 200 with an empty body, so the tuple is compared directly; Get
            // would fail parsing an empty string as JSON.
            Assert.Equal((HttpStatusCode.OK, ""), Send(HttpMethod.Get, Service + sub));
        }

        [Fact]
        public void ClusterEventsChangeTheApi()
        {
            // Added objects become visible through the API without a reset, as the next two
            // asserts check.
            _f.Cluster.Add(new DtoVirtualVolume { Uid = "vol-9", Name = "Volume 9" }, 10, 10);
            _f.Cluster.Add(new DtoStorageNode { Uid = "node-9", Name = "Node 9" });
            Assert.Contains("/redfish/v1/StorageServices/cluster-1/Volumes/vol-9", Members(Get(Service + "Volumes")));
            Assert.Equal("Node 9", (string)Get("StorageSystems/node-9")["Name"]);

            _f.Cluster.Update("vol-9", "Volume 9 renamed", 20, 5);
            JObject volume = Get(Service + "Volumes/vol-9");
            // After Update with 20 and 5, the expected consumed size is 15 MiB: 15L << 20 =
            // 15728640 bytes.
            Assert.Equal(15L << 20, (long)volume["Capacity"]["Data"]["ConsumedBytes"]);
            Assert.Equal("Volume 9", (string)volume["Name"]); // the update keeps the cached model

            _f.Cluster.Remove("vol-9");
            _f.Cluster.Remove("node-9");
            // Removal takes effect immediately: both item routes now answer 404.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, Service + "Volumes/vol-9").Item1);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "StorageSystems/node-9").Item1);
        }

        [Fact]
        public void ResetRebuildsFromTheCluster()
        {
            // The update alone does not change the served name; only ResetDatabase below makes the
            // API rebuild from the cluster.
            _f.Cluster.Update("ds-2", "Datastore 2 renamed", 2048, 2000);
            Assert.Equal("Datastore 2", (string)Get(Service + "StoragePools/ds-2")["Name"]);
            _f.Cluster.ResetDatabase();
            Assert.Equal("Datastore 2 renamed", (string)Get(Service + "StoragePools/ds-2")["Name"]);
            // Two storage systems remain after the rebuild, showing no node-9 from another test
            // survives.
            Assert.Equal(2, Members(Get("StorageSystems")).Length);
            // Restores the original name and resets again so other tests sharing the fixture still
            // see "Datastore 2".
            _f.Cluster.Update("ds-2", "Datastore 2", 2048, 2000);
            _f.Cluster.ResetDatabase();
        }

        [Fact]
        public void Commands()
        {
            // Commands are called on the singleton directly, not over HTTP. The info command
            // returns exactly one parameter holding the service URL on port 9000.
            DtoStatus status = SwordfishPlugin.Instance.ExecuteCommand(SwordfishPlugin.CommandNameGetSwordfishInfo, new List<DtoParameter>(), out var info);
            Assert.Equal(DtoStatus.EStatus.ok, status.Status);
            Assert.Equal(SwordfishPlugin.ParameterNameSwordfishUrl, info.Single().Name);
            Assert.Matches("^http://.+:9000/redfish/v1$", info[0].Value);

            // The reset command accepts a null parameter list and hands back a null output list.
            status = SwordfishPlugin.Instance.ExecuteCommand(SwordfishPlugin.CommandNameResetSwordfish, null, out var none);
            Assert.Equal(DtoStatus.EStatus.ok, status.Status);
            Assert.Null(none);

            // An unknown command name throws rather than returning an error status.
            Assert.Throws<NotImplementedException>(() => SwordfishPlugin.Instance.ExecuteCommand("NoSuchCommand", null, out _));
        }

        [Theory]
        [InlineData("StorageServices", null, HttpStatusCode.BadRequest, "No object supplied.")]
        [InlineData("StorageServices", "{\"Name\":\"new\"}", HttpStatusCode.InternalServerError, "An error has occurred.")] // CreateObject refuses
        [InlineData("Chassis", "{\"Name\":\"new\"}", HttpStatusCode.InternalServerError, "An error has occurred.")]
        public void PostValidatesThenCreateObjectRefuses(string path, string body, HttpStatusCode code, string message)
        {
            // A POST without a body is rejected with 400 before any creation is attempted. With a
            // body, the request fails with 500 and a generic message.
            var (actual, text) = Send(HttpMethod.Post, path, body);
            Assert.Equal(code, actual);
            Assert.Equal(message, (string)JObject.Parse(text)["Message"]);
        }

        [Theory]
        [InlineData("StorageServices/nope")]
        [InlineData("StorageServices/node-1")] // an id of another type
        [InlineData(Service + "Volumes/nope")]
        [InlineData(Service + "StoragePools/nope")]
        [InlineData(Service + "Endpoints/nope")]
        [InlineData(Service + "StorageGroups/nope")]
        [InlineData("StorageServices/nope/Volumes")]
        [InlineData("StorageSystems/nope/EthernetInterfaces")]
        [InlineData("StorageSystems/node-1/EthernetInterfaces/nope/VLANs")]
        [InlineData("StorageSystems/node-1/EthernetInterfaces/eth0/VLANs/999")]
        [InlineData("Chassis/nope")]
        [InlineData("Chassis/Chassis1U/Thermal")] // a chassis without thermal data
        [InlineData("Chassis/nope/Power")]
        [InlineData("Systems/nope")]
        public void UnknownIdsGiveNotFound(string path)
        {
            // Unknown ids, ids of another type, missing parents and absent sub-resources all give
            // the same 404 body.
            var (code, body) = Send(HttpMethod.Get, path);
            Assert.Equal(HttpStatusCode.NotFound, code);
            Assert.Equal("Object not found", (string)JObject.Parse(body)["Message"]);
        }

        [Fact]
        public void BadCallsAreRejected()
        {
            // A null cluster is rejected with an exception, not a status.
            Assert.Throws<SwClusterServiceException_InvalidParameter>(() => SwordfishPlugin.Instance.Initialize(null));
            Assert.Equal(DtoStatus.EStatus.ok, SwordfishPlugin.Instance.Initialize(_f.Cluster).Status); // repeat call: no second listener
            // Both event handlers throw on event args of the wrong type.
            Assert.Throws<ArgumentException>(() => SwordfishPlugin.Instance.OnObjectAdded(this, EventArgs.Empty));
            Assert.Throws<ArgumentException>(() => SwordfishPlugin.Instance.OnObjectRemoved(this, EventArgs.Empty));
            SwordfishPlugin.Instance.OnObjectRemoved(this, new MiveRel.ClusterService.Common.ChangeTracker.ObjectRemovedEventArgs(new DtoDatastore { Uid = "nope" })); // only logged
            // DELETE is not served on the storage service and gives 405.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, Send(HttpMethod.Delete, "StorageServices/cluster-1").Item1);
        }
    }
}
