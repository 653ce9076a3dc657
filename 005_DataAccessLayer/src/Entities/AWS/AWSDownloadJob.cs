/*
 * Extends the S3 download job with a progress state whose type comes from Common.Models, not the
 * same-named entity here.
 */
using Common.Models.AWS;
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.AWS
{
    public class AWSDownloadJob : S3DownloadJob
    {
        public Common.Models.AWS.AWSDownloadProgressState AWSDownloadProgressState { get; set; }
    }
}
