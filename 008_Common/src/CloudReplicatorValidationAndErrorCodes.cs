/*
 * Names each failure kind with an explicit int, Ok being zero, so an int error code such as
 * IGeneralErrorsFormat.ErrorCode can map back to a member. Values below 100 name failed operations
 * and 101 to 111 name general conditions. The hundreds above that group provider cases: 2xx AWS
 * and S3, 260 to 270 S3 compatible, 3xx BackBlaze, 4xx Azure, 5xx the disk-based transfer and 7xx
 * Wasabi.
 */
namespace Common
{
    public enum CloudReplicatorValidationAndErrorCodes
    {
        Ok = 0,
        UploadError = 1,
        GettingUploadsError = 2,
        DeleteUploadJobError = 3,
        DownloadError = 4,
        GetDownloadsError = 5,
        RecoverySnapshotError = 6,
        DeleteDownloadJobError = 7,
        /// <summary>
        /// Numbering skips 8, 11 and 15 here, so members are matched by value and not by position;
        /// changing a number changes which member an existing int code maps to.
        /// </summary>
        BrowseItemsInBucketError = 9,
        ConfigureServiceError = 10,
        RetentionConfigurationError = 12,
        GettingSnapshotsError = 13,
        GetSnapshotItemsError = 14,
        ValidateSettingsError = 16,
        HearbeatError = 17,
        DeleteSnapshotError = 19,
        ValidationFailed = 23,

        /// <summary>
        /// These general conditions start at 101, clear of the operation codes below 100.
        /// </summary>
        NoInternetConnection = 101,
        ReplicationItemAlreadyExists = 102,
        IncorrectInterval = 103,
        IncorrectSnapshotId = 104,
        SnapshopNotFound = 105,
        DownloadJobAlreadyRunning = 106,
        InvalidCredentials = 107,
        BucketDoesNotExist = 108,
        BucketContainsRules = 109,
        ParameterNotFoundInConfig = 110,
        NoInternerConnectionOrIncorrectServiceURL = 111,

        #region AWS

        /// <summary>
        /// Code 211 combines the 210 case with BucketContainsRules, which is 109.
        /// </summary>
        AWSRegionDoesNotSupportGlacierTransition = 210,
        AWSRegionDoesNotSupportGlacierTransitionAndBucketContainsRules = 211,

        S3InvalidRegion = 220,
        S3GetAllRegions = 221,
        S3GetAllEndpointRegions = 222,

        S3RegionDoesNotExist = 250,

        #endregion

        #region S3 Compatible (also Cloudian)

        ServiceURLNotSpecified = 260,
        IncorrectSignatureVersion = 270,

        #endregion

        #region BackBlaze

        /// <summary>
        /// Providers have their own hundreds, so a new provider code goes in an unused range.
        /// </summary>
        BackBlazeWriteOnlyAllowedCapabilities = 310,

        #endregion

        #region Azure

        AzureNoInternetConnectionOrInvalidStorageAccount = 410,
        AzureInvalidRegion = 420,
        AzureAccessTiersAreNotSuppored = 440,
        AzureOperationNotPermittedOnAnArchivedBlob = 450,

        #endregion

        #region SimpleFileTransfer

        SimpleFileTransferPathIsNotDiskRoot = 510,
        SimpleFileTransferErrorWritingDiskMark = 520,
        SimpleFileTransferErrorReadingDiskMark = 521,
        SimpleFileTransferOperationFailed = 540,
        SimpleFileTransferDiskMarkDoesNotExist = 560,

        #endregion

        #region Wasabi

        /// <summary>
        /// Wasabi is the one case in the 7xx range.
        /// </summary>
        WasabiPoorAccountStanding = 720
        #endregion

    }
}
