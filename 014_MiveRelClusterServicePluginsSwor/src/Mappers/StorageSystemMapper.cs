using System.Linq;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using MiveRel.DTO;

namespace MiveRel.ClusterService.Plugins.Swordfish.Mappers
{
    public class StorageSystemMapper
    {
        /// <summary>
        /// One storage node gives one ComputerSystem, with an EthernetInterface per network
        /// interface (Uid = interface name) and a VLAN per VLAN id (Uid = the id).
        /// </summary>
        public static ComputerSystem DtoToStorageSystem(DtoStorageNode dtoObject, Base parent = null)
        {
            var system = new ComputerSystem
            {
                Parent = parent,
                Uid = dtoObject.Uid,
                Name = dtoObject.Name,
                Description = dtoObject.Description,
                HostName = dtoObject.HostName,
                SystemType = "Physical",
                Status = new Status { State = dtoObject.Status == EntityStatus.stOk ? "Enabled" : dtoObject.Status.ToString(), Health = dtoObject.Status == EntityStatus.stOk ? "OK" : "FAILED" }
            };

            system.EthernetInterfaceCollection = new EthernetInterfaceCollection { Parent = system };
            system.EthernetInterfaceCollection.Initialize(dtoObject.NetworkInterfaces.Select(nic => DtoToEthernetInterface(nic, system.EthernetInterfaceCollection)), null);
            return system;
        }

        private static EthernetInterface DtoToEthernetInterface(DtoNetworkInterface nic, Base parent)
        {
            var iface = new EthernetInterface
            {
                Parent = parent,
                Uid = nic.Name,
                Name = nic.Name,
                MACAddress = nic.MacAddress,
                FactoryMACAddress = nic.MacAddress,
                IPv4Addresses = new[] { new IPv4Address { Address = nic.IPv4Address, SubnetMask = nic.SubnetMask, AddressOrigin = "Static" } },
                Status = new Status { State = "Enabled", Health = "OK" }
            };

            iface.VLANsCollection = new VLanNetworkInterfaceCollection { Parent = iface };
            iface.VLANsCollection.Initialize(nic.VlanIds.Select(id => new VLanNetworkInterface { Parent = iface.VLANsCollection, Uid = id.ToString(), Name = "VLAN " + id, VLANEnable = true, VLANId = id }), null);
            return iface;
        }
    }
}
