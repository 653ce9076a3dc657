/*
 * Shared parent of the Cloudian, Wasabi and S3-compatible download jobs.
 */
namespace DataAccessLayer.Entities.S3Compatible.Base
{
    public class S3DownloadJob : DownloadJob
    {
    }
}
