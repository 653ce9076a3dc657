/*
 * Maps a datastore DTO to a StoragePool, carrying over its Uid, name and description, scaling Size
 * by 2^20 into BlockSizeBytes, and translating its status.
 */
using MiveRel.ClusterService.Plugins.Swordfish.Models.Redfish;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using System;
using MiveRel.DTO;
using MiveRel.DTO.VirtualVolume;

namespace MiveRel.ClusterService.Plugins.Swordfish.Mappers
{
    public class StoragePoolMapper
    {
        public static StoragePool DtoToStoragePool(DtoDatastore dtoObject, Base parent = null)
        {
            // Size 2 becomes 2097152. Status stOk becomes State Enabled with Health OK; any other
            // status keeps its enum name as State, with Health FAILED.
            return new StoragePool
            {
                Parent = parent,
                Uid = dtoObject.Uid,
                Name = dtoObject.Name,
                BlockSizeBytes = Convert.ToInt64(dtoObject.Size * Math.Pow(2, 20)),
                Description = dtoObject.Description,
                Status = new Status { State = dtoObject.Status == EntityStatus.stOk ? "Enabled" : dtoObject.Status.ToString(), Health = dtoObject.Status == EntityStatus.stOk ? "OK" : "FAILED" }


            };
        }
    }
}
