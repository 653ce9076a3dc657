/*
 * Records a replication item's origin as a long-backed value.
 */
namespace Common.Data.ReplicationItem
{
    public enum ReplicationItemOriginEnum : long
    {
        WCF = 2,
        FileSystem = 1
    }
}
