/*
 * Snapshot type for generic S3-compatible storage, with no added fields.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.S3Compatible
{
    public class S3CompatibleSnapshot : S3Snapshot
    {
    }
}
