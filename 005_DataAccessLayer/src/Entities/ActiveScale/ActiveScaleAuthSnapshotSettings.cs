/*
 * Gives ActiveScale its own snapshot settings type, adding nothing to the S3 base.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.ActiveScale
{
    public class ActiveScaleAuthSnapshotSettings : S3AuthSnapshotSettings
    {
    }
}
