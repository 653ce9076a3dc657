using System;

namespace Common.Models
{
    /// <summary>
    /// An item held in cloud storage.
    /// </summary>
    public class BaseCloudReplicationItemInfo
    {
        public string KeyName { get; set; }
        public string FilePath { get; set; }
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
    }
}
