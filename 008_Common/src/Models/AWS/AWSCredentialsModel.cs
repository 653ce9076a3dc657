/*
 * Holds AWS access key, secret key and region as plain strings.
 */
namespace Common.Models.AWS
{
    public class AWSCredentialsModel
    {
        public string AccessKey { get; set; }

        public string SecretKey { get; set; }

        public string Region { get; set; }
    }
}
