/*
 * Builds AmazonS3Client instances for S3-compatible storage on top of the S3ClientStrategy base.
 * Either constructor sets the region endpoint manager the base relies on. Both factory methods
 * defer to the inherited CreateS3ClientImpl and differ only in the timeout they pass.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;

namespace CloudInteractionManager.S3Compatible
{
    public class S3CompatibleClientStrategy : S3ClientStrategy
    {
        protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="configuration">Application configuration</param>
        public S3CompatibleClientStrategy(IConfiguration configuration, ILog logger)
        {
            // Builds the S3-compatible endpoint manager from configuration and logger, while the
            // second constructor lets a caller inject one instead.
            RegionEndpointManager = new S3CompatibleRegionEndpointManager(configuration, logger);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="regionEndpointManager"></param>
        public S3CompatibleClientStrategy(IRegionEndpointManager regionEndpointManager)
        {
            RegionEndpointManager = regionEndpointManager;
        }

        #region Public methods

        /// <summary>
        /// Base implementation of the method for creating an S3 client
        /// </summary>
        /// <param name="credentials">Auth settings of wasabi-like secret</param>
        /// <returns>S3 client</returns>
        public override AmazonS3Client CreateS3Client(S3AuthModelBase credentials)
        {
            // A null or empty SignatureVersion falls back to "4", and any other value such as "2"
            // is passed through unchanged.
            var signature = string.IsNullOrEmpty(credentials.SignatureVersion) ? "4" : credentials.SignatureVersion;

            return CreateS3ClientImpl(credentials, DefaultTimeout, signature, true);
        }

        public override AmazonS3Client CreateS3ClientWithTimeout(S3AuthModelBase credentials, TimeSpan timeout)
        {
            var signature = string.IsNullOrEmpty(credentials.SignatureVersion) ? "4" : credentials.SignatureVersion;

            // Same as CreateS3Client, but with the caller's timeout in place of DefaultTimeout.
            return CreateS3ClientImpl(credentials, timeout, signature, true);
        }

        #endregion
    }
}
