/*
 * Cloudian upload job; a plain S3UploadJob subtype without extra fields.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.Cloudian
{
    public class CloudianUploadJob : S3UploadJob
    {
    }
}
