/*
 * Gives AWS its own snapshot settings type, adding nothing to the S3 base.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.AWS
{
    public class AWSAuthSnapshotSettings : S3AuthSnapshotSettings
    {
    }
}
