/*
 * Builds AmazonS3Client instances for Cloudian storage through the shared S3ClientStrategy base,
 * with region endpoints resolved either by an AWSRegionEndpointManager built from configuration or
 * by one passed in.
 */
using Amazon.S3;
using CloudInteractionManager.AWS;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3Compatible.Base;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;

namespace CloudInteractionManager.Cloudian
{
    public class CloudianClientStrategy : S3ClientStrategy
    {
        #region Constructor
        public CloudianClientStrategy(IConfiguration configuration, ILog logger)
        {
            RegionEndpointManager = new AWSRegionEndpointManager(configuration, logger);
        }

        public CloudianClientStrategy(IRegionEndpointManager regionEndpointManager)
        {
            RegionEndpointManager = regionEndpointManager;
        }
        #endregion Constructor

        /// <summary>
        /// Set by both constructors; sealed, so no further subclass can override it.
        /// </summary>
        protected override sealed IRegionEndpointManager RegionEndpointManager { get; set; }

        public override AmazonS3Client CreateS3Client(S3AuthModelBase credentials)
        {
            // Falls back to signature version "4" when none is given, so null or "" becomes "4"
            // and any other value is passed through unchanged.
            var signatureVersion = string.IsNullOrEmpty(credentials.SignatureVersion) ? "4" : credentials.SignatureVersion;
            return CreateS3ClientImpl(credentials, DefaultTimeout, signatureVersion, true, false);
        }

        public override AmazonS3Client CreateS3ClientWithTimeout(S3AuthModelBase credentials, TimeSpan timeout)
        {
            // Same fallback as CreateS3Client, but with the caller's timeout instead of
            // DefaultTimeout.
            var signatureVersion = string.IsNullOrEmpty(credentials.SignatureVersion) ? "4" : credentials.SignatureVersion;
            return CreateS3ClientImpl(credentials, timeout, signatureVersion, true, false);
        }
    }
}
