namespace CloudInteractionManager.AzureInteraction
{
    /// <summary>
    /// Provides possible azure error codes
    /// </summary>
    public static class AzureErrorCodes
    {
        /// <summary>
        /// The HTTP 409 Conflict status, named here for operations that are refused on archived
        /// blobs.
        /// </summary>
        public const int NotPermittedToArchivesStatusCode = 409;
    }
}
