// Stand-in for the MiveRel cluster service (not in this repo): holds cluster objects in memory, answers the plug-in's calls and raises the added/updated/removed/reset events.
using System;
using System.Collections.Generic;
using System.Linq;
using MiveRel.ClusterService.Common;
using MiveRel.ClusterService.Common.ChangeTracker;
using MiveRel.DTO;
using MiveRel.DTO.VirtualVolume;
using MiveRel.Utils.Log;

namespace SwordfishExampleHost
{
    public class ExampleClusterService : ISwClusterService
    {
        private readonly List<DtoBase> _objects = new List<DtoBase>();
        private readonly Dictionary<string, DtoResourceSpaceStats> _spaceStats = new Dictionary<string, DtoResourceSpaceStats>();
        private event EventHandler Reset, Added, Updated, Removed;

        public ILogger LoggerHSHA => LogManager.GetLogger();
        public void SubscribeToObjectDatabaseResetEvent(EventHandler handler) => Reset += handler;
        public void SubscribeToClusterObjectAddedEvent(EventHandler handler) => Added += handler;
        public void SubscribeToClusterObjectUpdatedEvent(EventHandler handler) => Updated += handler;
        public void SubscribeToClusterObjectRemovedEvent(EventHandler handler) => Removed += handler;
        public IEnumerable<DtoBase> GetClusterObjects() => _objects.ToList();
        public bool IsInitialized() => true;
        public IEnumerable<DtoResourceSpaceStats> GetSpaceStatsForVirtualVolume(IEnumerable<string> volumeUids) => volumeUids.Select(uid => _spaceStats[uid]);
        public IEnumerable<DtoResourceSpaceStats> GetSpaceStatsForStorageResource(string resourceUid, List<string> spaceUids) => new[] { _spaceStats[resourceUid] };

        /// <summary>Adds an object (with its space in MiB for datastores and volumes) and raises the added event.</summary>
        public void Add(DtoBase obj, long sizeMb = 0, long availMb = 0)
        {
            _objects.Add(obj);
            _spaceStats[obj.Uid] = new DtoResourceSpaceStats { SizeMb = sizeMb, AvailSpaceMb = availMb };
            Added?.Invoke(this, new ObjectAddedEventArgs(obj));
        }

        public void Update(string uid, string name, long sizeMb, long availMb)
        {
            DtoBase obj = _objects.First(o => o.Uid == uid);
            obj.Name = name;
            _spaceStats[uid] = new DtoResourceSpaceStats { SizeMb = sizeMb, AvailSpaceMb = availMb };
            Updated?.Invoke(this, new ObjectUpdatedEventArgs(obj));
        }

        public void Remove(string uid)
        {
            DtoBase obj = _objects.First(o => o.Uid == uid);
            _objects.Remove(obj);
            Removed?.Invoke(this, new ObjectRemovedEventArgs(obj));
        }

        public void ResetDatabase() => Reset?.Invoke(this, EventArgs.Empty);

        /// <summary>A cluster, two nodes with two interfaces each, two datastores and three volumes.</summary>
        public static ExampleClusterService CreateSample()
        {
            var cluster = new ExampleClusterService();
            cluster.Add(new SwClusterData { Uid = "cluster-1", Name = "Example cluster", Description = "Stand-in cluster" });
            for (int n = 1; n <= 2; n++)
                cluster.Add(new DtoStorageNode
                {
                    Uid = "node-" + n, Name = "Node " + n, HostName = "node" + n,
                    NetworkInterfaces =
                    {
                        new DtoNetworkInterface { Name = "eth0", MacAddress = $"00:16:3e:00:0{n}:00", IPv4Address = $"10.0.0.{n}", SubnetMask = "255.255.255.0", VlanIds = { 100, 200 } },
                        new DtoNetworkInterface { Name = "eth1", MacAddress = $"00:16:3e:00:0{n}:01", IPv4Address = $"10.0.1.{n}", SubnetMask = "255.255.255.0" }
                    }
                });
            cluster.Add(new DtoDatastore { Uid = "ds-1", Name = "Datastore 1", Size = 1024 }, 1024, 512);
            cluster.Add(new DtoDatastore { Uid = "ds-2", Name = "Datastore 2", Size = 2048, Status = EntityStatus.stDegraded }, 2048, 2000);
            for (int v = 1; v <= 3; v++)
                cluster.Add(new DtoVirtualVolume { Uid = "vol-" + v, Name = "Volume " + v }, 100 * v, 50);
            return cluster;
        }
    }
}
