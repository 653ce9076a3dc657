/*
 * S3 validation input extended with a signature version string.
 */
namespace Common.Models.S3Compatible
{
    public class S3CompatibleValidationInputModel : S3ValidationInputModel
    {
        public string SignatureVersion { get; set; }
    }
}
