/*
 * Item info with a bucket name and an untyped ItemLocation that subclasses may hide.
 */
namespace Common.Models.S3Compatible
{
    public class S3CloudReplicationItemInfo : BaseCloudReplicationItemInfo
    {
        public string BucketName { get; set; }
        public object ItemLocation { get; set; }
    }
}
