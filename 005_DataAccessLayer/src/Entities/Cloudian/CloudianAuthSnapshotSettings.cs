/*
 * Cloudian credentials; inherits all S3 settings columns without adding any.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.Cloudian
{
    public class CloudianAuthSnapshotSettings : S3AuthSnapshotSettings
    {
    }
}
