/*
 * S3 replication item info reused unchanged under the Wasabi name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Wasabi
{
    public class WasabiCloudReplicationItemInfo : S3CloudReplicationItemInfo
    {
    }
}
