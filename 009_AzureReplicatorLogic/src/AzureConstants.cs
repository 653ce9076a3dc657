namespace AzureReplicatorLogic
{
    /// <summary>
    /// Contains constants specific for Azure cloud operations.
    /// </summary>
    public class AzureConstants
    {
        /// <summary>
        /// Specifies at how many ranges item should be divided, when uploading to azure storage.
        /// </summary>
        public const int UploadJobItemRangesNumber = 5;

        /// <summary>
        /// What is the default value for 'restore stay in' field.
        /// Specifies for how long the restored item should stay in hot tier after being uploaded from archive tier.
        /// Must be greater then 2.
        /// </summary>
        public const int AzureFileRestoreStayInDefaultDefaultValue = 5;

        /// <summary>
        /// Prefix for login request in government region.
        /// </summary>
        public const string GovernmentRegionLoginPrefix = "usgovcloudapi";

        /// <summary>
        /// Prefix for login request in public region.
        /// </summary>
        public const string PublicRegionLoginPrefix = "windows";
    }
}
