/*
 * Models a computer system as a DataContract of plain settable values for inventory, power, boot
 * and BIOS data. Nested summary and action types give the JSON its shape. The ethernet-interface
 * link is the one derived member: the collection object sits in an XmlIgnore'd property without
 * DataMember, and only its ODataId reaches the output.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;
using JetBrains.Annotations;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    [DataContract]
    public class ComputerSystem : BaseSwordfish
    {
        [DataMember, UsedImplicitly]
        public string SystemType { get; set; }
        
        [DataMember, UsedImplicitly]
        public string AssetTag { get; set; }
        
        [DataMember, UsedImplicitly]
        public string Manufacturer { get; set; }
        
        [DataMember, UsedImplicitly]
        public string Model { get; set; }
        
        [DataMember, UsedImplicitly]
        public string SKU { get; set; }
        
        [DataMember, UsedImplicitly]
        public string SerialNumber { get; set; }
        
        [DataMember, UsedImplicitly]
        public string PartNumber { get; set; }
        
        [DataMember, UsedImplicitly]
        public Identifiers Identifiers { get; set; }
        
        [DataMember, UsedImplicitly]
        public string HostName { get; set; }
        
        [DataMember, UsedImplicitly]
        public string HostingRole { get; set; }
        
        /// <summary>
        /// PowerState and the other status strings are free text, and nothing here checks them
        /// against allowed values.
        /// </summary>
        [DataMember, UsedImplicitly]
        public string PowerState { get; set; }
        
        [DataMember, UsedImplicitly]
        public Boot Boot { get; set; }
        
        [DataMember, UsedImplicitly]
        public string BiosVersion { get; set; }
        
        [DataMember, UsedImplicitly]
        public Processorsummary ProcessorSummary { get; set; }
        
        [DataMember, UsedImplicitly]
        public Memorysummary MemorySummary { get; set; }
        
        /// <summary>
        /// Set directly by whoever builds the object, unlike EthernetInterfaces.
        /// </summary>
        [DataMember, UsedImplicitly]
        public BaseReference Processors { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference EthernetInterfaces
        {
            // Always returns a reference object. With no collection set, its ODataId is null
            // rather than the member being dropped.
            get { return new BaseReference {ODataId = EthernetInterfaceCollection?.ODataId}; }
        }
        
        /// <summary>
        /// XmlIgnore'd and not a DataMember, so the collection itself is never serialized.
        /// </summary>
        [XmlIgnore]
        public EthernetInterfaceCollection EthernetInterfaceCollection { get; set; }

        [DataMember, UsedImplicitly]
        public BaseReference LogServices { get; set; }
        
        [DataMember, UsedImplicitly]
        public Hostedservices HostedServices { get; set; }
        
        [DataMember, UsedImplicitly]
        public Links Links { get; set; }
        
        [DataMember, UsedImplicitly]
        public Actions Actions { get; set; }
    }
    
    #region Additional Model Classes

    [DataContract]
    public class Identifiers
    {
        [DataMember, UsedImplicitly]
        public string UUID { get; set; }
    }

    [DataContract]
    public class Boot
    {
        [DataMember, UsedImplicitly]
        public string BootSourceOverrideEnabled { get; set; }
        
        [DataMember, UsedImplicitly]
        public string BootSourceOverrideTarget { get; set; }
        
        /// <summary>
        /// Serialized under this C# member name, because its DataMember gives no Name.
        /// </summary>
        [DataMember, UsedImplicitly]
        public string[] BootSourceOverrideTargetRedfishAllowableValues { get; set; }
    }

    [DataContract]
    public class Processorsummary
    {
        /// <summary>
        /// If never assigned, Count serializes as 0 rather than being omitted.
        /// </summary>
        [DataMember, UsedImplicitly]
        public int Count { get; set; }

        [DataMember, UsedImplicitly]
        public string Model { get; set; }
        
        [DataMember, UsedImplicitly]
        public Status Status { get; set; }
    }

    [DataContract]
    public class Memorysummary
    {
        /// <summary>
        /// Holds whole gibibytes only, since this int can't store a fractional total.
        /// </summary>
        [DataMember, UsedImplicitly]
        public int TotalSystemMemoryGiB { get; set; }
        
        [DataMember, UsedImplicitly]
        public Status Status { get; set; }
    }

    [DataContract]
    public class Hostedservices
    {
        [DataMember, UsedImplicitly]
        public BaseReference[] StorageServices { get; set; }
        
        [DataMember, UsedImplicitly]
        public BaseReference Oem { get; set; }
    }

    [DataContract]
    public class Actions
    {
        /// <summary>
        /// Name maps the property to the key "#StorageSystem.Reset", which no C# identifier can
        /// spell.
        /// </summary>
        [DataMember(Name = "#StorageSystem.Reset"), UsedImplicitly]
        public StoragesystemReset StorageSystemReset { get; set; }
    }

    [DataContract]
    public class StoragesystemReset
    {
        /// <summary>
        /// With no Name given, the lowercase member name becomes the serialized key.
        /// </summary>
        [DataMember, UsedImplicitly]
        public string target { get; set; }
        
        /// <summary>
        /// Name supplies a key containing "@", a character C# names can't contain.
        /// </summary>
        [DataMember(Name = "ResetType@Redfish.AllowableValues"), UsedImplicitly]
        public string[] ResetTypeRedfishAllowableValues { get; set; }
    }
    
    #endregion
}
