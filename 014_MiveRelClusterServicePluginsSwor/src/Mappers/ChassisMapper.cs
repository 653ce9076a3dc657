/*
 * Builds a fully populated chassis resource from literal values: identity and status, a Thermal
 * child with one temperature sensor, two fans and a fan redundancy group, and a Power child with
 * power control, two voltage sensors, three power supplies and a supply redundancy group. Children
 * take the chassis as Parent, so their ids extend the chassis id. After each child is attached,
 * local '#/' references are wired between its members and its redundancy group. This must follow
 * the attachment because the references are computed from the child's ODataId. Sensor entries also
 * link to the cluster's computer system and to the chassis.
 */
using System;
using System.Linq;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using MiveRel.DTO;
using MiveRel.DTO.VirtualVolume;

namespace MiveRel.ClusterService.Plugins.Swordfish.Mappers
{
    public class ChassisMapper
    {
        /// <summary>
        /// Returns a new chassis on each call. The given parent becomes its Parent, so its ODataId
        /// is the parent's path plus '/StorageChassis1', or just 'StorageChassis1' when parent is
        /// null.
        /// </summary>
        public static Chassis DtoToChassis(DtoBase dtoObject, Base parent = null)
        {
            // The chassis is created first so that the references built below can read its
            // ODataId, which depends on Parent and Uid already being set.
            var chassis = new Chassis
            {
                Parent = parent,
                Uid = "StorageChassis1",
                Name = "Storage System Chassis",
                ChassisType = "RackMount",
                Manufacturer = "ManufacturerName",
                Model = "ProductModelName",
                SKU = "",
                SerialNumber = "XXXYYY",
                PartNumber = "",
                AssetTag = "CustomerWritableThingy",
                IndicatorLED = "Lit",
                Status = new Status { State = "Enabled", Health = "OK" },
                Oem = new BaseReference()
			};

            // One array is shared by every sensor's RelatedItem. It holds a reference to the first
            // cluster object whose runtime type name equals ComputerSystem's, and one to the
            // chassis. If no such object exists, the first reference holds a null ODataId. Each id
            // is read once here, so later changes to Uid or Parent are not reflected in these
            // references.
            var relatedItemList = new[]
            {
                new BaseReference(SwordfishPlugin.Instance.ClusterObjects.Values.FirstOrDefault(entry => entry.GetType().Name.Equals(typeof(ComputerSystem).Name))), new BaseReference(chassis)
            };

            // Thermal takes the chassis as Parent, so with a null parent its ODataId is
            // 'StorageChassis1/Thermal'. The fan and redundancy references built after this block
            // start from that path.
            chassis.ThermalObject = new Thermal
            {
                Parent = chassis,
                Uid = "Thermal",
                Name = "Thermal",
                TemperatureObjects = new[] {
                    new Temperature
                    {
                        MemberId = "0",
                        Name = "Chassis Intake Temp",
                        SensorNumber = 44,
                        Status = new Status{ State = "Enabled", Health = "OK" },
                        ReadingCelsius = 25,
                        UpperThresholdNonCritical = 30,
                        UpperThresholdCritical = 40,
                        UpperThresholdFatal = 50,
                        LowerThresholdNonCritical = 10,
                        LowerThresholdCritical = 5,
                        LowerThresholdFatal = 0,
                        MinReadingRange = 0,
                        MaxReadingRange = 200,
                        PhysicalContext = "Intake",
                        RelatedItem = relatedItemList
                    }
                },
                FanObjects = new[] {
                    new Fan
                    {
                        // The fan MemberIds '0' and '1' become the last segment of the fan
                        // references collected into the redundancy set below.
                        MemberId = "0",
                        FanName = "BaseBoard System Fan",
                        PhysicalContext = "Backplane",
                        Status = new Status{ State = "Enabled", Health = "OK" },
                        ReadingRPM = 2100,
                        UpperThresholdNonCritical = 42,
                        UpperThresholdCritical = 4200,
                        UpperThresholdFatal = 42,
                        LowerThresholdNonCritical = 42,
                        LowerThresholdCritical = 5,
                        LowerThresholdFatal = 42,
                        MinReadingRange = 0,
                        MaxReadingRange = 5000,
                        RelatedItem = relatedItemList
                    },
                    new Fan
                    {
                        MemberId = "1",
                        FanName = "BaseBoard System Fan Backup",
                        PhysicalContext = "Backplane",
                        Status = new Status{ State = "Enabled", Health = "OK" },
                        ReadingRPM = 2100,
                        UpperThresholdNonCritical = 42,
                        UpperThresholdCritical = 4200,
                        UpperThresholdFatal = 42,
                        LowerThresholdNonCritical = 42,
                        LowerThresholdCritical = 5,
                        LowerThresholdFatal = 42,
                        MinReadingRange = 0,
                        MaxReadingRange = 5000,
                        RelatedItem = relatedItemList
                    }
                },
                RedundancyObjects = new[]
                {
                    new Redundancy
                    {
                        // This MemberId has to stay '0' because every fan links to the redundancy
                        // group through the literal '0' below.
                        MemberId = "0",
                        Name = "BaseBoard System Fans",
                        Mode = "N+1",
                        Status = new Status { State = "Enabled", Health = "OK" },
                        MinNumNeeded = 1,
                        MaxNumSupported = 2,
                    }
                }
            };
            // This runs after ThermalObject is assigned and yields one reference per fan in array
            // order. With no parent these are 'StorageChassis1/Thermal#/Fans/0' and
            // 'StorageChassis1/Thermal#/Fans/1'.
            var redundancySet = chassis.ThermalObject.FanObjects.Select(item => chassis.ThermalObject.GenerateLocalReference("Fans", item.MemberId)).ToList();
            foreach (var fan in chassis.ThermalObject.FanObjects)
            {
                // Each fan gets its own one-element array pointing back at redundancy group 0, so
                // the group and its fans reference each other.
                fan.Redundancy = new[] { chassis.ThermalObject.GenerateLocalReference("Redundancy", "0") };
            }
            // Only the first redundancy group receives the fan set, and only when one exists.
            if (chassis.ThermalObject.RedundancyObjects.FirstOrDefault() != null)
            {
                chassis.ThermalObject.RedundancyObjects.FirstOrDefault().RedundancySet = redundancySet.ToArray();
            }

            // Power follows the same pattern as Thermal. Its Parent is the chassis, giving
            // 'StorageChassis1/Power' with no parent, and its redundancy links are wired only
            // after it is attached.
            chassis.PowerObject = new Power
            {
                Parent = chassis,
                Uid = "Power",
                Name = "Power",
                PowerControlObjects = new[]
                {
                    new PowerControl
                    {
                        // These power figures are literals that keep consumed (8000) at or below
                        // allocated and available (8500), which in turn stay below capacity
                        // (10000).
                        MemberId = "0",
                        Name = "System Power Control",
                        PowerConsumedWatts = 8000,
                        PowerRequestedWatts = 8500,
                        PowerAvailableWatts = 8500,
                        PowerCapacityWatts = 10000,
                        PowerAllocatedWatts = 8500,
                        PowerMetrics = new PowerMetrics
                        {
                            IntervalInMin = 30,
                            MinConsumedWatts = 7500,
                            MaxConsumedWatts = 8200,
                            AverageConsumedWatts =8000
                        },
                        PowerLimit = new PowerLimit
                        {
                            LimitInWatts = 9000,
                            LimitException = "LogEventOnly",
                            CorrectionInMs = 42
                        },
                        RelatedItem = relatedItemList,
                        Status = new Status
                        {
                            State = "Enabled",
                            Health = "OK"
                        },
                        Oem = new BaseReference()
                    }
                },
                VoltagesObjects = new[]
                {
                    new Voltage
                    {
                        // The second voltage sets no fatal thresholds, so those properties keep
                        // the Voltage model's defaults.
                        MemberId = "0",
                        Name = "VRM1 Voltage",
                        SensorNumber = 11,
                        Status = new Status { State = "Enabled", Health = "OK" },
                        ReadingVolts = 12,
                        UpperThresholdNonCritical = 12.5,
                        UpperThresholdCritical = 13,
                        UpperThresholdFatal = 15,
                        LowerThresholdNonCritical = 11.5,
                        LowerThresholdCritical = 11,
                        LowerThresholdFatal = 10,
                        MinReadingRange = 0,
                        MaxReadingRange = 20,
                        PhysicalContext = "VoltageRegulator",
                        RelatedItem = relatedItemList
                    },
                    new Voltage
                    {
                        MemberId = "1",
                        Name = "VRM2 Voltage",
                        SensorNumber = 12,
                        Status = new Status { State = "Enabled", Health = "OK" },
                        ReadingVolts = 5,
                        UpperThresholdNonCritical = 5.5,
                        UpperThresholdCritical = 7,
                        LowerThresholdNonCritical = 4.75,
                        LowerThresholdCritical = 4.5,
                        MinReadingRange = 0,
                        MaxReadingRange = 20,
                        PhysicalContext = "VoltageRegulator",
                        RelatedItem = relatedItemList
                    }
                },
                PowerSuppliesObjects = new[]
                {
                    new PowerSupply
                    {

                        // Supply MemberIds '0' and '1' are reused in the redundancy set below.
                        // Unlike the sensors, each supply relates only to the chassis, and the
                        // third bay is marked Absent with no other data.
                        MemberId = "0",
                        Name = "Power Supply Bay 1",
                        Status = new Status
                        {
                            State = "Enabled",
                            Health = "Warning"
                        },
                        Oem = new BaseReference(),
                        PowerSupplyType = "DC",
                        LineInputVoltageType = "DCNeg48V",
                        LineInputVoltage = -48,
                        PowerCapacityWatts = 400,
                        LastPowerOutputWatts = 192,
                        Model = "499253-B21",
                        FirmwareVersion = "1.00",
                        SerialNumber = "1z0000001",
                        PartNumber = "1z0000001A3a",
                        SparePartNumber = "0000001A3a",
                        RelatedItem = new[]
                        {
                            new BaseReference(chassis),
                        }
                    },
                    new PowerSupply
                    {
                        MemberId = "1",
                        Name = "Power Supply Bay 2",
                        Status = new Status
                        {
                            State = "Disabled",
                            Health = "Warning"
                        },
                        Oem = new BaseReference(),
                        PowerSupplyType = "AC",
                        LineInputVoltageType = "ACMidLine",
                        LineInputVoltage = 220,
                        PowerCapacityWatts = 400,
                        LastPowerOutputWatts = 190,
                        Model = "499253-B21",
                        FirmwareVersion = "1.00",
                        SerialNumber = "1z0000001",
                        PartNumber = "1z0000001A3a",
                        SparePartNumber = "0000001A3a",
                        RelatedItem = new[]
                        {
                            new BaseReference(chassis),
                        }
                    },
                    new PowerSupply
                    {
                        MemberId = "2",
                        Name = "Power Supply Bay 3",
                        Status = new Status
                        {
                            State = "Absent"
                        }
                    }
                },
                RedundancyObjects = new[]
                {
                    new Redundancy
                    {
                        // Both supplies' Redundancy references point to this MemberId '0'.
                        MemberId = "0",
                        Name = "PowerSupply Redundancy Group 1",
                        Mode = "Failover",
                        Status = new Status { State = "Enabled", Health = "OK" },
                        MinNumNeeded = 1,
                        MaxNumSupported = 2,
                    }
                }
            };
            // The chained assignment gives entries 0 and 1 of PowerSupplies the same array
            // instance, which references 'Power#/Redundancy/0' under the chassis path. No other
            // supply gets a redundancy link.
            chassis.PowerObject.PowerSupplies[0].Redundancy = chassis.PowerObject.PowerSupplies[1].Redundancy = new[] { chassis.PowerObject.GenerateLocalReference("Redundancy", "0") };
            // The group's RedundancySet lists the same two supplies by MemberId, for example
            // 'StorageChassis1/Power#/PowerSupplies/0' and '/1', which completes the two-way link.
            chassis.PowerObject.RedundancyObjects.FirstOrDefault().RedundancySet = new[] { chassis.PowerObject.GenerateLocalReference("PowerSupplies", chassis.PowerObject.PowerSupplies[0].MemberId), chassis.PowerObject.GenerateLocalReference("PowerSupplies", chassis.PowerObject.PowerSupplies[1].MemberId) };
            return chassis;
        }
    }
}
