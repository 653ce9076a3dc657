using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3CompatibleBase.S3;

namespace CloudInteractionManager.AWS.S3
{
    /// <summary>
    /// Extends S3UploadAdditionalParameters and adds
    /// nothing to it for now.
    /// </summary>
    public class AWSUploadAdditionalParameters : S3UploadAdditionalParameters
    {
    }
}
