using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using MiveRel.DTO;
using MiveRel.DTO.VirtualVolume;

namespace MiveRel.ClusterService.Plugins.Swordfish.Mappers
{
    public class VolumeMapper
    {
        /// <summary>
        /// Capacity is not copied here: Volume reads it from the cluster service on each read.
        /// </summary>
        public static Volume DtoToVolume(DtoVirtualVolume dtoObject, Base parent = null)
        {
            return new Volume
            {
                Parent = parent,
                Uid = dtoObject.Uid,
                Name = dtoObject.Name,
                Description = dtoObject.Description,
                Identifiers = new[] { new Identifier { DurableNameFormat = "UUID", DurableName = dtoObject.Uid } },
                Status = new Status { State = dtoObject.Status == EntityStatus.stOk ? "Enabled" : dtoObject.Status.ToString(), Health = dtoObject.Status == EntityStatus.stOk ? "OK" : "FAILED" }
            };
        }
    }
}
