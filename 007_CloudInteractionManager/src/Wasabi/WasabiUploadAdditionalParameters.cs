/*
 * Wasabi upload parameters type that adds no members to S3UploadAdditionalParameters.
 */
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.Models.S3Compatible;
using Common.Models.Wasabi;

namespace CloudInteractionManager.Wasabi
{
    public class WasabiUploadAdditionalParameters : S3UploadAdditionalParameters
    {
    }
}
