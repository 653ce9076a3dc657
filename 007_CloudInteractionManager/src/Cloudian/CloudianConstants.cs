/*
 * Multipart limits: parts of at least 5 MiB, at most 1000.
 */
namespace CloudInteractionManager.Cloudian
{
    public class CloudianConstants
    {
        public const long MinimalPartSizeForMultipartUpload = 5 * 1024 * 1024;
        public const int MaxPartsCount = 1000;
    }
}
