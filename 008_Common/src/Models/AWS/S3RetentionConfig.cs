/*
 * Pairs an AWSAuthModel with a retention period given in whole days.
 */
namespace Common.Models.AWS
{
    public class S3RetentionConfig
    {
        public AWSAuthModel ValidateAWSAuthModel { get; set; }

        public int RetentionDays { get; set; }
    }
}
