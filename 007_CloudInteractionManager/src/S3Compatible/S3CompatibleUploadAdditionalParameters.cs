using CloudInteractionManager.S3CompatibleBase.S3;

namespace CloudInteractionManager.S3Compatible
{
    /// <inheritdoc />
    public class S3CompatibleUploadAdditionalParameters : S3UploadAdditionalParameters
    {
    }
}
