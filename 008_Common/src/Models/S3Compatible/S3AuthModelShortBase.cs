namespace Common.Models.S3Compatible
{
    /// <summary>
    /// Credentials of the S3 family without bucket and region.
    /// </summary>
    public class S3AuthModelShortBase : AuthModelBase
    {
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string ServiceUrl { get; set; }
        public string SignatureVersion { get; set; }
    }
}
