/*
 * BackBlaze item info adding file id, content type, SHA-1 text and a 64-bit upload timestamp.
 */
using System;

namespace Common.Models.BackBlaze
{
    public class BackBlazeItemInfo : BaseCloudReplicationItemInfo
    {
        public String FileId { get; set; }
        public String ContentType { get; set; }
        public String ContentSha1 { get; set; }
        public Int64 UploadTimestamp { get; set; }
    }
}
