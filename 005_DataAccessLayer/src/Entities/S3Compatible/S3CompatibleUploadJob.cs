/*
 * Upload job type for generic S3-compatible storage, with no added fields.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.S3Compatible
{
    public class S3CompatibleUploadJob : S3UploadJob
    {
    }
}
