using CloudInteractionManager.S3Compatible.Interfaces;

namespace CloudInteractionManager.Cloudian.Interfaces
{
    /// <summary>
    /// S3 operations against Cloudian.
    /// </summary>
    public interface ICloudianS3Operations : IS3Operations
    {
    }
}
