/*
 * Wasabi credentials, using the shared S3 settings columns without additions.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.Wasabi
{
    public class WasabiAuthSnapshotSettings : S3AuthSnapshotSettings
    {
    }
}
