// Stand-in for MiveRel.DTO (data objects of the cluster service, not in this repo): only the members the Swordfish plug-in and its example host use.
using System.Collections.Generic;

namespace MiveRel.DTO
{
    public enum EntityStatus
    {
        stOk,
        stDegraded,
        stFailed
    }

    public class DtoBase
    {
        public string Uid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public EntityStatus Status { get; set; }
    }

    /// <summary>The cluster itself.</summary>
    public class SwClusterData : DtoBase
    {
    }

    public class DtoStorageNode : DtoBase
    {
        public string HostName { get; set; }
        public List<DtoNetworkInterface> NetworkInterfaces { get; set; } = new List<DtoNetworkInterface>();
    }

    public class DtoNetworkInterface
    {
        public string Name { get; set; }
        public string MacAddress { get; set; }
        public string IPv4Address { get; set; }
        public string SubnetMask { get; set; }
        public List<int> VlanIds { get; set; } = new List<int>();
    }

    /// <summary>Size in MiB.</summary>
    public class DtoDatastore : DtoBase
    {
        public long Size { get; set; }
    }

    public class DtoStatus
    {
        public enum EStatus
        {
            ok,
            error
        }

        public DtoStatus(EStatus status) { Status = status; }
        public EStatus Status { get; }
    }

    public class DtoParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace MiveRel.DTO.VirtualVolume
{
    public class DtoVirtualVolume : DtoBase
    {
    }

    /// <summary>Space of a volume or storage resource, in MiB.</summary>
    public class DtoResourceSpaceStats
    {
        public long SizeMb { get; set; }
        public long AvailSpaceMb { get; set; }
    }
}
