using CloudInteractionManager.S3Compatible.Interfaces;

namespace CloudInteractionManager.Wasabi.Interfaces
{
    /// <summary>
    /// S3 operations against Wasabi.
    /// </summary>
    public interface IWasabiS3Operations : IS3Operations
    {
    }
}
