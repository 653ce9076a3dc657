/*
 * Azure item info adding container name and a URI string.
 */
using System;

namespace Common.Models.Azure
{
    public class AzureItemInfo : BaseCloudReplicationItemInfo
    {
        public String ContainerName { get; set; }
        public String Uri { get; set; }
    }
}
