/*
 * Holds two integer day counts: S3 to Glacier, and incomplete-upload cleanup.
 */
namespace Common.Models.AWS
{
    public class AWSBucketRetentionConfigModel
    {
        public int RetentionDaysFromS3ToGlacier { get; set; }

        public int RetentionToCleanUpIncompleteUploads { get; set; }
    }
}
