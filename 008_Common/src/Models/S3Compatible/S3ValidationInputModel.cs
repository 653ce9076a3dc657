namespace Common.Models.S3Compatible
{
    public class S3ValidationInputModel : ValidationInputModelBase
    {
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string Bucket { get; set; }
        public string Region { get; set; }
        public string ServiceURL { get; set; }
    }
}
