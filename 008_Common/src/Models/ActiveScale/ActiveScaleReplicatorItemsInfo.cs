/*
 * S3 replication item info reused unchanged under the ActiveScale name.
 */
namespace Common.Models.ActiveScale
{
    public class ActiveScaleReplicatorItemsInfo : S3Compatible.S3CloudReplicationItemInfo
    {
    }
}
