/*
 * Download progress type for S3-compatible storage; it adds nothing to S3DownloadProgress.
 */
using CloudInteractionManager.S3Compatible.Base;

namespace CloudInteractionManager.S3Compatible
{
    public class S3CompatibleDownloadProgress : S3DownloadProgress
    {
    }
}
