/*
 * AWS item info whose typed ItemLocation hides the base object property.
 */
using Common.Models.S3Compatible;

namespace Common.Models.AWS
{
    public class AWSCloudReplicationItemInfo : S3CloudReplicationItemInfo
    {
        public new AWSItemLocation ItemLocation { get; set; }
    }
}
