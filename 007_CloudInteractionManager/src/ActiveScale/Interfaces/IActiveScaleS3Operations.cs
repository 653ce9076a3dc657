using CloudInteractionManager.S3Compatible.Interfaces;

namespace CloudInteractionManager.ActiveScale.Interfaces
{
    /// <summary>
    /// S3 operations against ActiveScale.
    /// </summary>
    public interface IActiveScaleS3Operations : IS3Operations
    {
    }
}
