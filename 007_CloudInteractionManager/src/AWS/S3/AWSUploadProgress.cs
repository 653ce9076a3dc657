/*
 * Progress type for AWS part uploads that adds nothing to S3UploadProgress.
 */
using CloudInteractionManager.S3Compatible;

namespace CloudInteractionManager.AWS.S3
{
    public class AWSUploadProgress : S3UploadProgress
    {
    }
}
