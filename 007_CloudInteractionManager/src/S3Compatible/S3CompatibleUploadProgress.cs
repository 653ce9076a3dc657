/*
 * Upload progress type for S3-compatible storage, adding nothing to S3UploadProgress.
 */
namespace CloudInteractionManager.S3Compatible
{
    public class S3CompatibleUploadProgress : S3UploadProgress
    {}
}
