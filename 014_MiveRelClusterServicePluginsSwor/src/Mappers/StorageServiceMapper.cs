using System.Linq;
using MiveRel.ClusterService.Plugins.Swordfish.Models;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using MiveRel.DTO;

namespace MiveRel.ClusterService.Plugins.Swordfish.Mappers
{
    public class StorageServiceMapper
    {
        /// <summary>
        /// The cluster gives one StorageService. Pools and volumes are dynamic collections: they
        /// list the cluster objects whose parent they are. Endpoints are the storage nodes held
        /// when the service is built, one target endpoint each; one target group, one initiator
        /// group, one storage group and one class of service tie them together.
        /// </summary>
        public static StorageService DtoToStorageService(SwClusterData dtoObject, Base parent = null)
        {
            var service = new StorageService
            {
                Parent = parent,
                Uid = dtoObject.Uid,
                Name = dtoObject.Name,
                Description = dtoObject.Description,
                Status = new Status { State = dtoObject.Status == EntityStatus.stOk ? "Enabled" : dtoObject.Status.ToString(), Health = dtoObject.Status == EntityStatus.stOk ? "OK" : "FAILED" }
            };

            var pools = new StoragePoolsCollectionDynamic();
            pools.Initialize(service, StoragePoolsCollectionDynamic.DefaultUid);
            service.StoragePoolsObjects = pools;

            var volumes = new VolumeCollection();
            volumes.Initialize(service, VolumeCollection.DefaultUid);
            service.VolumesObjects = volumes;

            service.EndpointObjects = new EndpointCollection { Parent = service };
            service.EndpointObjects.Initialize(SwordfishPlugin.Instance.ClusterService.GetClusterObjects().OfType<DtoStorageNode>().Select(node => new Endpoint
            {
                Parent = service.EndpointObjects,
                Uid = node.Uid,
                Name = node.Name,
                EndpointRole = "Target",
                Identifiers = new[] { new Identifier { DurableNameFormat = "UUID", DurableName = node.Uid } },
                Status = new Status { State = "Enabled", Health = "OK" }
            }), null);

            service.ClassesOfServiceObjects = new ClassOfServiceCollection { Parent = service };
            service.ClassesOfServiceObjects.Initialize(new[] { new ClassOfService { Parent = service.ClassesOfServiceObjects, Uid = "Default", Name = "Default class of service" } }, null);

            service.TargetEndpointGroupsObjects = new TargetEndpointGroupCollection { Parent = service };
            service.TargetEndpointGroupsObjects.Initialize(new[] { new TargetEndpointGroup { Parent = service.TargetEndpointGroupsObjects, Uid = "TargetEndpointGroup1", Name = "Target endpoints", Endpoints = service.EndpointObjects.MembersRef.ToArray() } }, null);

            service.InitiatorEndpointGroupsObjects = new InitiatorEndpointGroupCollection { Parent = service };
            service.InitiatorEndpointGroupsObjects.Initialize(new[] { new InitiatorEndpointGroup { Parent = service.InitiatorEndpointGroupsObjects, Uid = "InitiatorEndpointGroup1", Name = "Initiator endpoints", Links = new Links { TargetPortGroups = service.TargetEndpointGroups } } }, null);

            service.StorageGroupsObjects = new StorageGroupCollection { Parent = service };
            service.StorageGroupsObjects.Initialize(new[]
            {
                new StorageGroup
                {
                    Parent = service.StorageGroupsObjects,
                    Uid = "StorageGroup1",
                    Name = dtoObject.Name,
                    ElementName = dtoObject.Name,
                    GroupExposed = true,
                    IOAccessType = "ReadWrite",
                    AccessState = "Optimized",
                    Links = new Links { TargetPortGroups = service.TargetEndpointGroups, InitiatorPortGroups = service.InitiatorEndpointGroups, ClassesOfService = service.ClassesOfService }
                }
            }, null);

            return service;
        }
    }
}
