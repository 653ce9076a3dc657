/*
 * Pairs a bucket name with its S3 retention days, held as a string.
 */
namespace Common.Models.AWS
{
    public class AWSBucketModel
    {
        public string BucketName { get; set; }

        public string BucketS3RetentionDays { get; set; }
    }
}
