/*
 * Settings for generic S3-compatible storage, identical to S3AuthSnapshotSettings.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.S3Compatible
{
    public class S3CompatibleAuthSnapshotSettings : S3AuthSnapshotSettings
    {
    }
}
