using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;

namespace MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish
{
    /// <summary>
    /// Serialized chassis resource; the thermal and power objects are held directly but exposed to
    /// clients only as references built on each read.
    /// </summary>
    [DataContract]
    public class Chassis : BaseSwordfish
    {
        /// <summary>
        /// Backing object for the Thermal reference; excluded from XML so only its link is written,
        /// not the whole thermal resource.
        /// </summary>
        [XmlIgnore]
        public Thermal ThermalObject;

        /// <summary>
        /// Backing object for the Power reference; excluded from XML for the same reason as
        /// ThermalObject.
        /// </summary>
        [XmlIgnore]
        public Power PowerObject;

        /// <summary>
        /// The type of physical form factor of this resource (see the ChassisType enumeration for valid values).
        /// </summary>
        [DataMember]
        public string ChassisType { get; set; }

        /// <summary>
        /// The manufacturer of this chassis.
        /// </summary>
        [DataMember]
        public string Manufacturer { get; set; }

        /// <summary>
        /// The model number of the chassis.
        /// </summary>
        [DataMember]
        public string Model { get; set; }

        /// <summary>
        /// The stock-keeping unit number for this chassis.
        /// </summary>
        [DataMember]
        public string SKU { get; set; }

        /// <summary>
        /// The serial number for this chassis.
        /// </summary>
        [DataMember]
        public string SerialNumber { get; set; }

        /// <summary>
        /// The part number for this chassis.
        /// </summary>
        [DataMember]
        public string PartNumber { get; set; }

        /// <summary>
        /// The user-assigned asset tracking number for this chassis.
        /// </summary>
        [DataMember]
        public string AssetTag { get; set; }

        /// <summary>
        /// An indicator allowing an operator to physically locate this resource (enumeration).
        /// </summary>
        [DataMember]
        public string IndicatorLED { get; set; }

        /// <summary>
        /// The link to the thermal properties (fans, heat sensors, etc.) of this chassis.
        /// </summary>
        [DataMember]
        public BaseReference Thermal
        {
            // A new reference is built on every read; with no thermal object attached the
            // reference is still emitted, carrying a null id.
            get { return new BaseReference { ODataId = ThermalObject?.ODataId }; }
        }

        /// <summary>
        /// The link to the power consumption properties of this chassis.
        /// </summary>
        [DataMember]
        public BaseReference Power
        {
            // Same as Thermal: always emits a reference, with a null id when PowerObject is unset.
            get { return new BaseReference { ODataId = PowerObject?.ODataId }; }
        }


        /// <summary>
        /// The links to the related resources.
        /// </summary>
        [DataMember]
        public Links Links
        {
            get
            {
                // Matches on the simple type name rather than the type itself, so any cluster
                // object whose class is named ComputerSystem is listed, and subclasses are not.
                // Recomputed on every serialization.
                var computers =
                    SwordfishPlugin.Instance.ClusterObjects
                        .Values
                        .Where(entry => entry.GetType().Name.Equals(typeof(ComputerSystem).Name))
                        .Select(entry => new BaseReference { ODataId = entry.ODataId }).ToArray();

                // ManagedBy always holds exactly one reference, built by appending a fixed manager
                // path to the service root id.
                return new Links
                {
                    // any resource found in this chassis
                    StorageSystems = computers,
                    // the manager of this resource
                    ManagedBy = new[]
                    {
                        new BaseReference { ODataId = SwordfishPlugin.Instance.ServiceRoot.ODataId + "/Managers/StorageManager1" }
                    }
                };
            }
        }


        /// <summary>
        /// Parameterless constructor kept for serializers that instantiate the model.
        /// </summary>
        public Chassis()
        {
         
        }
    }
}
