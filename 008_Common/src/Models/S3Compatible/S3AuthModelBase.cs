/*
 * Extends the short S3 auth model with a bucket name and login region.
 */
namespace Common.Models.S3Compatible
{
    public class S3AuthModelBase : S3AuthModelShortBase
    {
        public string Bucket { get; set; }
        public string LoginRegion { get; set; }
    }
}
