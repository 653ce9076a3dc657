/*
 * Cloudian progress type; it adds nothing to S3UploadProgress and serves as the generic argument.
 */
using CloudInteractionManager.S3Compatible;

namespace CloudInteractionManager.Cloudian
{
    public class CloudianUploadProgress : S3UploadProgress
    {
        public CloudianUploadProgress()
        {
        }
    }
}
