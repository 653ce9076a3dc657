/*
 * Models a storage service whose links come from two sources. Group and class-of-service arrays
 * are projected on each read from XmlIgnore'd collection objects, one BaseReference per member,
 * and each array has a Specified flag for XmlSerializer. Endpoints, pools, volumes, drives, file
 * systems and capabilities are instead fixed sub-paths appended to the service's own ODataId, so
 * they are emitted whether or not the matching objects are loaded.
 */
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using JetBrains.Annotations;
using MiveRel.ClusterService.Plugins.Swordfish.Mappers;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using MiveRel.Utils;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class StorageService : BaseSwordfish
    {
        [DataMember, UsedImplicitly]
        public BaseReference[] StorageGroups
        {
            // Null when StorageGroupsObjects is null. Otherwise it holds one reference per member,
            // rebuilt as a new array on every read.
            get { return StorageGroupsObjects?.MembersObjects.Select(entry => new BaseReference(entry)).ToArray(); }
        }
        
        [XmlIgnore]
        public bool StorageGroupsSpecified
        {
            // With no collection object this is false and the element is omitted. With an empty
            // member list the projection is an empty array, so this is true and an empty element
            // is written.
            get { return StorageGroups != null || StorageGroupsObjects?.MembersObjects.Count == 0; }
        }

        [XmlIgnore]
        public StorageGroupCollection StorageGroupsObjects { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] InitiatorEndpointGroups
        {
            get { return InitiatorEndpointGroupsObjects?.MembersObjects.Select(entry => new BaseReference(entry)).ToArray(); }
        }
        
        [XmlIgnore]
        public bool InitiatorEndpointGroupsSpecified
        {
            get { return InitiatorEndpointGroups != null || InitiatorEndpointGroupsObjects?.MembersObjects.Count == 0; }
        }

        /// <summary>
        /// Kept out of both serializers, since it is XmlIgnore'd and not a DataMember.
        /// </summary>
        [XmlIgnore]
        public InitiatorEndpointGroupCollection InitiatorEndpointGroupsObjects { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] TargetEndpointGroups
        {
            get { return TargetEndpointGroupsObjects?.MembersObjects.Select(entry => new BaseReference(entry)).ToArray(); }
        }
        
        [XmlIgnore]
        public bool TargetEndpointGroupsSpecified
        {
            get { return TargetEndpointGroups != null || TargetEndpointGroupsObjects?.MembersObjects.Count == 0; }
        }

        [XmlIgnore]
        public TargetEndpointGroupCollection TargetEndpointGroupsObjects { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference Endpoints
        {
            // Built from ODataId alone, even when EndpointObjects is null. For example, ODataId
            // "/s/1" gives "/s/1/Endpoints".
            get { return new BaseReference { ODataId = ODataId + "/Endpoints" }; }
        }
        
        [XmlIgnore]
        public EndpointCollection EndpointObjects { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference StoragePools
        {
            get { return new BaseReference { ODataId = ODataId + "/StoragePools" }; }
        }
        
        /// <summary>
        /// Typed as the generic base collection rather than a named subclass. Like the other object
        /// holders, it isn't serialized.
        /// </summary>
        [XmlIgnore]
        public BaseCollection<StoragePool> StoragePoolsObjects { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference Volumes
        {
            get { return new BaseReference { ODataId = ODataId + "/Volumes" }; }
        }
        
        [XmlIgnore]
        public BaseCollection<Volume> VolumesObjects { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference Drives
        {
            // Has no object holder here, so the link always comes from the path alone.
            get { return new BaseReference { ODataId = ODataId + "/Drives" }; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] ClassesOfService
        {
            get { return ClassesOfServiceObjects?.MembersObjects.Select(entry => new BaseReference(entry)).ToArray(); }
        }
        
        [XmlIgnore]
        public bool ClassesOfServiceSpecified
        {
            // Follows the same rule as StorageGroupsSpecified: true for any set collection, empty
            // or not.
            get { return ClassesOfService != null || ClassesOfServiceObjects?.MembersObjects.Count == 0; }
        }

        [XmlIgnore]
        public ClassOfServiceCollection ClassesOfServiceObjects { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference FileSystems
        {
            get { return new BaseReference { ODataId = ODataId + "/FileSystems" }; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference StorageServiceCapabilities
        {
            get { return new BaseReference { ODataId = ODataId + "/StorageServiceCapabilities" }; }
        }
        
        [DataMember, UsedImplicitly]
        public Links Links { get; set; }
    }
}
