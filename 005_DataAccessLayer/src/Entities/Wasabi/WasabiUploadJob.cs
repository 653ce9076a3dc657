using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.Wasabi
{
    /// <summary>
    /// Wasabi upload job, a subtype of S3UploadJob with no extra fields.
    /// </summary>
    public class WasabiUploadJob : S3UploadJob
    {
    }
}
