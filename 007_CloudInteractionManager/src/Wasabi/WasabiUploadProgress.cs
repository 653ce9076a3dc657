/*
 * Wasabi upload progress type that adds no members to S3UploadProgress.
 */
using CloudInteractionManager.S3Compatible;
using Common.Models.S3Compatible;
using Common.Models.Wasabi;

namespace CloudInteractionManager.Wasabi
{
    public class WasabiUploadProgress : S3UploadProgress
    {
        
    }
}
