/*
 * Groups the related-resource references that a resource exposes under its Links object. Each link
 * is a DataMember holding one reference or an array of them, paired with an XmlIgnore'd bool that
 * reports whether it is non-null. The pairs follow the XmlSerializer pattern in which a bool
 * XxxSpecified member decides whether Xxx is written, so XML output leaves out unset links. The
 * DataMember attributes set no EmitDefaultValue, so JSON output still writes unset links as null.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using System.Xml.Serialization;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish
{
    [DataContract]
    public class Links
    {
        /// <summary>
        /// UsedImplicitly tells JetBrains tooling that the member is reached by reflection, here by
        /// the serializers, so the tooling doesn't flag it as unused.
        /// </summary>
        [DataMember, UsedImplicitly]
        public BaseReference Sessions { get; set; }
        
        /// <summary>
        /// True only when Sessions is set. The flag is XmlIgnore'd and not a DataMember, so it is
        /// never written itself.
        /// </summary>
        [XmlIgnore]
        public bool SessionsSpecified
        {
            get { return Sessions != null; }
        }
        
        /// <summary>
        /// An empty array counts as specified, so XML output writes it as an empty list, while null
        /// leaves the element out.
        /// </summary>
        [DataMember, UsedImplicitly]
        public BaseReference[] StorageSystems { get; set; }
        
        [XmlIgnore]
        public bool StorageSystemsSpecified
        {
            get { return StorageSystems != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] ManagedBy { get; set; }
        
        [XmlIgnore]
        public bool ManagedBySpecified
        {
            get { return ManagedBy != null; }
        }
        
        /// <summary>
        /// Oem, like Sessions, Enclosures and HostingSystem, holds a single reference rather than
        /// an array.
        /// </summary>
        [DataMember, UsedImplicitly]
        public BaseReference Oem { get; set; }
        
        [XmlIgnore]
        public bool OemSpecified
        {
            get { return Oem != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] Chassis { get; set; }
        
        [XmlIgnore]
        public bool ChassisSpecified
        {
            get { return Chassis != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference Enclosures { get; set; }
        
        [XmlIgnore]
        public bool EnclosuresSpecified
        {
            get { return Enclosures != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference HostingSystem { get; set; }
        
        [XmlIgnore]
        public bool HostingSystemSpecified
        {
            get { return HostingSystem != null; }
        }
        
        /// <summary>
        /// Parent and child storage groups are kept as two separate arrays, so setting one leaves
        /// the other's Specified flag unaffected.
        /// </summary>
        [DataMember, UsedImplicitly]
        public BaseReference[] ParentStorageGroups { get; set; }
        
        [XmlIgnore]
        public bool ParentStorageGroupsSpecified
        {
            get { return ParentStorageGroups != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] ChildStorageGroups { get; set; }
        
        [XmlIgnore]
        public bool ChildStorageGroupsSpecified
        {
            get { return ChildStorageGroups != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] TargetPortGroups { get; set; }
        
        [XmlIgnore]
        public bool TargetPortGroupsSpecified
        {
            get { return TargetPortGroups != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] InitiatorPortGroups { get; set; }
        
        [XmlIgnore]
        public bool InitiatorPortGroupsSpecified
        {
            get { return InitiatorPortGroups != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] Volumes { get; set; }
        
        [XmlIgnore]
        public bool VolumesSpecified
        {
            get { return Volumes != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] Endpoints { get; set; }
        
        [XmlIgnore]
        public bool EndpointsSpecified
        {
            get { return Endpoints != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] AllocatedPools { get; set; }
        
        [XmlIgnore]
        public bool AllocatedPoolsSpecified
        {
            get { return AllocatedPools != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] AllocatedVolumes { get; set; }
        
        [XmlIgnore]
        public bool AllocatedVolumesSpecified
        {
            get { return AllocatedVolumes != null; }
        }
        
        /// <summary>
        /// Typed as an array like the other source links, so its Specified flag follows the same
        /// null check.
        /// </summary>
        [DataMember, UsedImplicitly]
        public BaseReference[] SourceVolume { get; set; }
        
        [XmlIgnore]
        public bool SourceVolumeSpecified
        {
            get { return SourceVolume != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] SourceDevices { get; set; }
        
        [XmlIgnore]
        public bool SourceDevicesSpecified
        {
            get { return SourceDevices != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] SourcePools { get; set; }
        
        [XmlIgnore]
        public bool SourcePoolsSpecified
        {
            get { return SourcePools != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] StorageGroups { get; set; }
        
        [XmlIgnore]
        public bool StorageGroupsSpecified
        {
            get { return StorageGroups != null; }
        }
         
        /// <summary>
        /// Each Specified getter reads only its own member. Adding a link therefore means adding
        /// both the DataMember and a matching XmlIgnore'd flag named after it.
        /// </summary>
        [DataMember, UsedImplicitly]
        public BaseReference[] SourceVolumes { get; set; }
        
        [XmlIgnore]
        public bool SourceVolumesSpecified
        {
            get { return SourceVolumes != null; }
        }
        
        [DataMember, UsedImplicitly]
        public BaseReference[] ClassesOfService { get; set; }
        
        [XmlIgnore]
        public bool ClassesOfServiceSpecified
        {
            // Reads ClassesOfService on each call, so setting the array back to null drops it from
            // later XML output.
            get { return ClassesOfService != null; }
        }
    }
}
