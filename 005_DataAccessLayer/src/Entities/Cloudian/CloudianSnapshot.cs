/*
 * Cloudian snapshot, a subtype of S3Snapshot with no fields of its own.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.Cloudian
{
    public class CloudianSnapshot : S3Snapshot
    {
    }
}
