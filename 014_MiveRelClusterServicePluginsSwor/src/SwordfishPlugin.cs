/*
 * Mirrors cluster objects into a tree of Redfish and Swordfish model objects, held in one
 * dictionary keyed by Uid, and hosts a web service on port 9000. A single shared instance must get
 * Initialize first: it keeps the cluster service and its logger, subscribes four event handlers,
 * builds the cache from the cluster's current objects, then starts the OWIN host. The added and
 * removed handlers keep the dictionary in step, using the mappers to turn each DTO into a model
 * object parented under a collection found in the cache. A database reset rebuilds the whole
 * cache. ClusterObjects and ServiceRoot are public so code outside the class can read the tree.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using MiveRel.ClusterService.Common;
using MiveRel.ClusterService.Common.ChangeTracker;
using MiveRel.ClusterService.Plugins.Swordfish.Mappers;
using MiveRel.ClusterService.Plugins.Swordfish.Models;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using MiveRel.DTO;
using MiveRel.DTO.VirtualVolume;
using MiveRel.Utils.Log;
using ServiceRoot = MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish.ServiceRoot;
using System.Net.Http;
using System.Web.Http;

namespace MiveRel.ClusterService.Plugins.Swordfish
{
    public class SwordfishPlugin : ISwClusterPlugin
    {
        // Web Service port
        private const Int64 WebServicePort = 9000;

        // Command names
        public const string CommandNameGetSwordfishInfo = "GetSwordfishInfo";
        public const string CommandNameResetSwordfish = "ResetSwordfish";

        // Parameter names
        public const string ParameterNameSwordfishUrl = "SwordfishUrl";
        public const string InterfaceMac = "InterfaceMac";

        // Singleton, thread safe instance

        private static volatile SwordfishPlugin _instance;

        private static object syncRoot = new object();

        /// <summary>
        /// Double-checked locking: the outer null test skips the lock once an instance exists, and
        /// the inner test stops two threads that both saw null from each creating one. The volatile
        /// field makes the finished object visible to other threads.
        /// </summary>
        public static SwordfishPlugin Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (syncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new SwordfishPlugin();
                        }
                    }
                }

                return _instance;
            }
        }

        private bool _initialized;

        private bool _disposed;

        private ISwClusterService _clusterService;

        public ServiceRoot ServiceRoot { get; set; }

        private IDisposable _webService;

        private bool _revisionChanged;

        private ILogger _logger;

        public ISwClusterService ClusterService
        {
            get { return _clusterService; }
        }

        public HttpConfiguration HttpConfiguration { get; set; }

        public bool Initialized
        {
            get { return _initialized; }
        }

        public ILogger Logger
        {
            get { return _logger; }
        }

        public Dictionary<string, Base> ClusterObjects
        {
            get { return _clusterObjects; }
        }

        private Dictionary<string, Base> _clusterObjects;

        public string Uuid { get; } = string.Empty;
        public string Name { get; } = string.Empty;
        public string Description { get; } = string.Empty;

        /// <summary>
        /// Private so that Instance is the only way to get the plugin.
        /// </summary>
        private SwordfishPlugin()
        {

        }

        /// <summary>
        /// The null check runs before the already-initialized check, so a null service throws even
        /// on a repeat call. A second call with a valid service returns ok without subscribing
        /// again or replacing the stored service.
        /// </summary>
        public DtoStatus Initialize(ISwClusterService clusterService)
        {
            LogManager.GetLogger().Info("Initializing Swordfish Plugin...");

            if (clusterService == null)
            {
                LogManager.GetLogger().Error("Null reference to Cluster Service interface.");

                throw new SwClusterServiceException_InvalidParameter(
                    "Null reference to Cluster Service interface.");
            }

            if (_initialized)
                return new DtoStatus(DtoStatus.EStatus.ok);

            // Both must be set before the cache is built, because InitLocalObjectCache reads
            // objects through _clusterService.
            _clusterService = clusterService;
            _logger = _clusterService.LoggerHSHA;

            // Subscribe to cluster servicce events
            _clusterService.SubscribeToObjectDatabaseResetEvent(this.OnObjectDatabaseReset);
            // The handlers check Initialized, which stays false until the web host has started, so
            // events raised before then make them throw.
            _clusterService.SubscribeToClusterObjectAddedEvent(this.OnObjectAdded);
            _clusterService.SubscribeToClusterObjectUpdatedEvent(this.OnObjectUpdated);
            _clusterService.SubscribeToClusterObjectRemovedEvent(this.OnObjectRemoved);

            InitLocalObjectCache();

            // Init WebService
            Microsoft.Owin.Hosting.StartOptions options = new Microsoft.Owin.Hosting.StartOptions();
            options.Urls.Add(string.Format("http://+:{0}", WebServicePort));
            var OwinHttpListenerType = typeof(Microsoft.Owin.Host.HttpListener.OwinHttpListener);
            // The returned handle stops the host when it is disposed, which Dispose does.
            _webService = Microsoft.Owin.Hosting.WebApp.Start<WebServiceStartup>(options);

            _initialized = true;

            _logger.Info("Initializing Swordfish Plugin finished.");

            return new DtoStatus(DtoStatus.EStatus.ok);
        }

        public IEnumerable<string> GetSupportedCommandNames()
        {
            throw new NotSupportedException();
        }

        public DtoStatus ExecuteCommand(string commandName, List<DtoParameter> inParameters, out List<DtoParameter> outParameters)
        {
            switch (commandName)
            {
                case CommandNameGetSwordfishInfo:
                    {
                        outParameters = new List<DtoParameter>();
                        outParameters.Add(new DtoParameter()
                        {
                            Name = ParameterNameSwordfishUrl,
                            Value = string.Format("http://{0}:{1}/{2}", Dns.GetHostEntry("").HostName, WebServicePort, "redfish/v1")
                        });
                    }
                    return new DtoStatus(DtoStatus.EStatus.ok);

                case CommandNameResetSwordfish:
                    {
                        var result = new DtoStatus(DtoStatus.EStatus.ok);

                        // Reset returns ok with a null output list and does not touch the cache.
                        outParameters = null;

                        return result;
                    }

                default:
                    // Unknown command names throw, so callers get no status object and no output
                    // list for them.
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Throws instead of returning false when the plugin itself is not initialized. Otherwise
        /// it passes on the cluster service's own answer.
        /// </summary>
        public bool IsClusterServiceInitialized()
        {
            if (Initialized == false)
            {
                _logger.Warning("Plugin not initialized.");

                throw new SwClusterServiceException_InvalidParameter("Plugin not initialized.");
            }

            return _clusterService.IsInitialized();
        }

        /// <summary>
        /// Returns false for every uid and type pair.
        /// </summary>
        public bool IsValidObjectUidVsType(string objectUid, string objectType)
        {
            return false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// InitLocalObjectCache replaces the dictionary and ServiceRoot with new objects built from
        /// the cluster's current contents, so references to the old ones are not updated.
        /// </summary>
        public void OnObjectDatabaseReset(object sender, EventArgs e)
        {
            if (Initialized == false)
            {
                _logger.Warning("Plugin not initialized.");

                throw new SwClusterServiceException_InvalidParameter("Plugin not initialized.");
            }

            DeleteAllWmiObjects();
            InitLocalObjectCache();
        }

        public void OnObjectAdded(object sender, EventArgs e)
        {
            if (Initialized == false)
            {
                _logger.Warning("Plugin not initialized.");

                throw new SwClusterServiceException_InvalidParameter("Plugin not initialized.");
            }

            var eventArgps = e as ObjectAddedEventArgs;
            if (eventArgps == null)
            {
                _logger.Warning($"EventArg parameter of invalid type, '{nameof(e)}'");

                throw new ArgumentException("EventArg parameter of invalid type", nameof(e));
            }

            // Logging does not stop the handler. The later Add with the same key then throws
            // ArgumentException from Dictionary.
            if (_clusterObjects.ContainsKey(eventArgps.AddedObject.Uid))
            {
                _logger.Error($"Error when tried to add object with UID={eventArgps.AddedObject.Uid} of type '{eventArgps.AddedObject.GetType().Name}'. Object already exists.");
            }

            // Types are compared exactly, so a subclass of one of these DTOs matches none of the
            // four branches and is not cached.
            if (eventArgps.AddedObject.GetType() == typeof(SwClusterData))
            {
                // Collections are found by their simple type name, and only the first match is
                // used. InitLocalObjectCache creates one of each.
                StorageServiceCollection storService = _clusterObjects.Values.FirstOrDefault(entry => entry.GetType().Name.Equals(typeof(StorageServiceCollection).Name)) as StorageServiceCollection;

                StorageService newObjec = StorageServiceMapper.DtoToStorageService(eventArgps.AddedObject as SwClusterData, storService);
                _clusterObjects.Add(newObjec.Uid, newObjec);
            }

            if (eventArgps.AddedObject.GetType() == typeof(DtoStorageNode))
            {
                StorageSystemCollection storSystem = _clusterObjects.Values.FirstOrDefault(entry => entry.GetType().Name.Equals(typeof(StorageSystemCollection).Name)) as StorageSystemCollection;

                ComputerSystem newObjec = StorageSystemMapper.DtoToStorageSystem(eventArgps.AddedObject as DtoStorageNode, storSystem);

                _clusterObjects.Add(newObjec.Uid, newObjec);
            }

            if (eventArgps.AddedObject.GetType() == typeof(DtoDatastore))
            {
                // Pools are placed under the first cached StorageService. If there is none, the
                // mapper gets a null collection, the warning is logged and the pool is still
                // cached.
                BaseCollection<StoragePool> storPools = (_clusterObjects.Values.FirstOrDefault(entry => entry.GetType().Name.Equals(typeof(StorageService).Name)) as StorageService)?.StoragePoolsObjects;

                StoragePool newObjec = StoragePoolMapper.DtoToStoragePool(eventArgps.AddedObject as DtoDatastore, storPools);

                if (storPools == null)
                {
                    _logger.Warning($"Can`t find Collection, '{typeof(DtoDatastore)}'");
                }

                _clusterObjects.Add(newObjec.Uid, newObjec);
            }

            if (eventArgps.AddedObject.GetType() == typeof(DtoVirtualVolume))
            {
                // Volumes follow the same rule as pools: the first StorageService's volume
                // collection, or null with a warning.
                BaseCollection<Volume> storPools = (_clusterObjects.Values.FirstOrDefault(entry => entry.GetType().Name.Equals(typeof(StorageService).Name)) as StorageService)?.VolumesObjects;

                Volume newObjec = VolumeMapper.DtoToVolume(eventArgps.AddedObject as DtoVirtualVolume, storPools);

                if (storPools == null)
                {
                    _logger.Warning($"Can`t find Collection, '{typeof(DtoVirtualVolume)}'");
                }

                _clusterObjects.Add(newObjec.Uid, newObjec);
            }
        }

        /// <summary>
        /// This handler has no initialized check and never changes the cache. It only logs when the
        /// Uid is not already present.
        /// </summary>
        public void OnObjectUpdated(object sender, EventArgs e)
        {
            var eventArgps = e as ObjectUpdatedEventArgs;
            if (eventArgps == null)
            {
                _logger.Warning($"EventArg parameter of invalid type, '{nameof(e)}'");

                throw new ArgumentException("EventArg parameter of invalid type", nameof(e));
            }

            if (_clusterObjects.ContainsKey(eventArgps.UpdatedObject.Uid) == false)
            {
                _logger.Error($"Error when tried to update object with UID={eventArgps.UpdatedObject.Uid} of type '{eventArgps.UpdatedObject.GetType().Name}'. Object not found.");
            }
        }

        public void OnObjectRemoved(object sender, EventArgs e)
        {
            if (Initialized == false)
            {
                _logger.Warning("Plugin not initialized.");

                throw new SwClusterServiceException_InvalidParameter("Plugin not initialized.");
            }

            var eventArgps = e as ObjectRemovedEventArgs;
            if (eventArgps == null)
            {
                _logger.Warning($"EventArg parameter of invalid type, '{nameof(e)}'");

                throw new ArgumentException("EventArg parameter of invalid type", nameof(e));
            }

            if (eventArgps.RemovedObject == null)
            {
                _logger.Warning($"RemovedObject referenced in EventArg parameter of invalid type, '{nameof(e)}'");

                throw new ArgumentException("RemovedObject referenced in EventArg parameter of invalid type", nameof(e));

            }

            // Drop object with appropriate UID
            if (_clusterObjects.ContainsKey(eventArgps.RemovedObject.Uid))
            {
                // Only the entry with this Uid is removed. Objects whose Parent points to it stay
                // in the dictionary.
                _clusterObjects.Remove(eventArgps.RemovedObject.Uid);

                return;
            }

            _logger.Error($"Error when tried to remove object with UID={eventArgps.RemovedObject.Uid} of type '{eventArgps.RemovedObject.GetType().Name}'. Object not found.");
        }

        public List<DtoParameter> GetObjectInfo(string objectUid)
        {

            // Returns an empty list for any uid.
            return new List<DtoParameter>();
        }

        /// <summary>
        /// Builds the fixed skeleton first: ServiceRoot and its four top-level collections, then
        /// two chassis. After that come the cluster-wide StorageService and one object per node,
        /// datastore and virtual volume. Every Add throws on a duplicate Uid, so the mapped objects
        /// must have distinct Uids.
        /// </summary>
        private void InitLocalObjectCache()
        {
            _clusterObjects = null;
            _clusterObjects = new Dictionary<string, Base>();

            ServiceRoot = new ServiceRoot();
            _clusterObjects.Add(ServiceRoot.Uid, ServiceRoot);

            StorageSystemCollection systemColl = new StorageSystemCollection()
            {
                Parent = ServiceRoot
            };
            _clusterObjects.Add(systemColl.Uid, systemColl);

            StorageServiceCollection serviceColl = new StorageServiceCollection
            {
                Parent = ServiceRoot
            };
            _clusterObjects.Add(serviceColl.Uid, serviceColl);

            ChassisCollection chassisColl = new ChassisCollection()
            {
                Parent = ServiceRoot
            };
            _clusterObjects.Add(chassisColl.Uid, chassisColl);

            // No members: the cache is keyed by Uid, and each node's Uid is taken by its
            // ComputerSystem under StorageSystems.
            System1Collection systemsColl = new System1Collection()
            {
                Parent = ServiceRoot
            };
            systemsColl.Initialize(new List<Base>(), null);
            _clusterObjects.Add(systemsColl.Uid, systemsColl);

            // This fixed chassis uses the Uid "Chassis1U". The mapped chassis added next must get
            // a different Uid, or that Add throws.
            Chassis newChasris = new Chassis()
            {
                Parent = chassisColl,
                Uid = "Chassis1U"
            }
            ;
            _clusterObjects.Add(newChasris.Uid, newChasris);

            newChasris = ChassisMapper.DtoToChassis(null, chassisColl);
            _clusterObjects.Add(newChasris.Uid, newChasris);

            StorageService storageService = null;
            ComputerSystem computerSystem = null;

            // Only the first SwClusterData is used. Its Uid becomes the ServiceRoot's Uuid, and
            // its StorageService becomes the parent of every pool and volume added in the loop
            // below.
            SwClusterData swclusterData = _clusterService.GetClusterObjects().FirstOrDefault(entry => entry.GetType().Name.Equals(typeof(SwClusterData).Name)) as SwClusterData;

            if (swclusterData != null)
            {
                ServiceRoot.Uuid = swclusterData.Uid;
                storageService = StorageServiceMapper.DtoToStorageService(swclusterData, serviceColl);
                _clusterObjects.Add(storageService.Uid, storageService);
            }

            // GetClusterObjects is called again here, so the loop sees the service's list as it is
            // at this call. Objects of other types are skipped.
            foreach (DtoBase entry in _clusterService.GetClusterObjects())
            {
                if (entry is DtoStorageNode systemDto)
                {
                    computerSystem = StorageSystemMapper.DtoToStorageSystem(systemDto, systemColl);
                    _clusterObjects.Add(computerSystem.Uid, computerSystem);
                }
                else if (entry is DtoDatastore datastoreDto)
                {
                    StoragePool newObject = StoragePoolMapper.DtoToStoragePool(datastoreDto, storageService.StoragePoolsObjects);
                    _clusterObjects.Add(newObject.Uid, newObject);
                }
                else if (entry is DtoVirtualVolume volumeDto)
                {
                    Volume volume = VolumeMapper.DtoToVolume(volumeDto, storageService.VolumesObjects);
                    _clusterObjects.Add(volume.Uid, volume);
                }
            }
        }

        private void DeleteAllWmiObjects()
        {
        }

        /// <summary>
        /// The _disposed flag makes repeated calls do nothing. With disposing false only the flag
        /// is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _webService?.Dispose();
                // Clearing the shared instance makes the next Instance call create a new,
                // uninitialized plugin.
                _instance = null;
            }

            _disposed = true;
        }
    }
}
