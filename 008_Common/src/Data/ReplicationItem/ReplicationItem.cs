/*
 * Describes one replicated entry through a base DTO whose properties are all marked with LogItem.
 * The base covers chunk count, status, origin, deduplication and server-presence flags, name, hash
 * list, ids, progress and revision. The directory subclass adds nothing, and the file subclass
 * adds only Size.
 */
using System;
using System.Collections.Generic;
using Common.Attributes;
using Common.Interfaces;

namespace Common.Data.ReplicationItem
{
    public class ReplicationDirectoryDto : ReplicationItemDto
    {
    }

    public class ReplicationFileDto : ReplicationItemDto
    {
        [LogItem]
        public Int64 Size { get; set; }
    }

    public class ReplicationItemDto: ILogSupported
    {
        [LogItem]
        public Int64 ChunksCount { get; set; }
        [LogItem]
        public ReplicationItemStatusDto ReplicationItemStatus { get; set; }
        [LogItem]
        public ReplicationItemOriginEnum ReplicationItemOrigin { get; set; }
        [LogItem]
        public bool IsDeduplicated { get; set; }
        [LogItem]
        public bool ExistsOnServer { get; set; }
        [LogItem]
        public String Name { get; set; }
        [LogItem]
        public List<HashDto> Hashes { get; set; }
        [LogItem]
        public long ReplicationItemId { get; set; }
        [LogItem]
        public long BaseReplicationItemId { get; set; }
        [LogItem]
        public long? ParentBaseReplicationItemId { get; set; }
        [LogItem]
        public Double Progress { get; set; }
        [LogItem]
        public Int32 Revision { get; set; }

        public ReplicationItemDto()
        {
        }

        /// <summary>
        /// Only the name and the three ids are set here, so Hashes stays null and the counters,
        /// flags and Progress keep their default values.
        /// </summary>
        public ReplicationItemDto(string name, long baseReplicationItemId, long replicationItemId, long? parentId)
        {
            Name = name;
            BaseReplicationItemId = baseReplicationItemId;
            ReplicationItemId = replicationItemId;
            // The parentId argument is stored as the parent's base id, not as a parent
            // ReplicationItemId.
            ParentBaseReplicationItemId = parentId;
        }

        public static ReplicationItemDto CreateWithId(long replicationItemId)
        {
            // Only ReplicationItemId is set, and Name and Hashes remain null.
            return new ReplicationItemDto() { ReplicationItemId = replicationItemId };
        }
    }
}
