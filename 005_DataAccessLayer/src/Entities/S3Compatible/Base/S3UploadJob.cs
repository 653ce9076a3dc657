/*
 * Common upload job parent for Cloudian, Wasabi and S3-compatible uploads.
 */
namespace DataAccessLayer.Entities.S3Compatible.Base
{
    public class S3UploadJob : UploadJob
    {
    }
}
