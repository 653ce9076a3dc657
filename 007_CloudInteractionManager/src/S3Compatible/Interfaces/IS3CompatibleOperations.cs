namespace CloudInteractionManager.S3Compatible.Interfaces
{
    /// <summary>
    /// S3 operations against an S3 compatible storage.
    /// </summary>
    public interface IS3CompatibleOperations : IS3Operations
    {
    }
}
