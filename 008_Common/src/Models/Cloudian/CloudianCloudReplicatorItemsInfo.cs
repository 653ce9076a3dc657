/*
 * S3 replication item info reused unchanged under the Cloudian name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Cloudian
{
    public class CloudianCloudReplicatorItemsInfo : S3CloudReplicationItemInfo
    {
    }
}
