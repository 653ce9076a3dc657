/*
 * Converts a space-stats DTO measured in megabytes into a Capacity whose Data block reports
 * allocated and consumed bytes.
 */
using System;
using MiveRel.ClusterService.Plugins.Swordfish.Models.Swordfish;
using MiveRel.DTO.VirtualVolume;

namespace MiveRel.ClusterService.Plugins.Swordfish.Mappers
{
    public class CapacityMapper
    {
        public static Capacity DtoToCapacity(DtoResourceSpaceStats spaceStats)
        {


            // Megabytes become bytes by multiplying by 2^20; for example SizeMb 10 and
            // AvailSpaceMb 4 give 10485760 allocated and 6291456 consumed bytes.
            return new Capacity
            {
                Data = new Data
                {
                    AllocatedBytes = Convert.ToInt64((spaceStats.SizeMb) * Math.Pow(2, 20)),
                    ConsumedBytes = Convert.ToInt64(((spaceStats.SizeMb) - (spaceStats.AvailSpaceMb)) * Math.Pow(2, 20)),
                }
            };
        }
    }
}
