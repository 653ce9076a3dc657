/*
 * Creates S3 clients for ActiveScale endpoints. The endpoint manager is either an
 * AWSRegionEndpointManager built from configuration or one passed in by the caller. Both factory
 * methods default the signature version to "4" when the credentials leave it empty, and they
 * differ only in the timeout they pass.
 */
using CloudInteractionManager.AWS;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.Interfaces;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;

namespace CloudInteractionManager.ActiveScale
{
    public class ActiveScaleClientStrategy : S3ClientStrategy
    {
        public ActiveScaleClientStrategy(IConfiguration configuration, ILog logger)
        {
            this.RegionEndpointManager = new AWSRegionEndpointManager(configuration, logger);
        }

        public ActiveScaleClientStrategy(IRegionEndpointManager regionEndpointManager)
        {
            this.RegionEndpointManager = regionEndpointManager;
        }

        /// <summary>
        /// Sealed, so the endpoint manager chosen by the constructors cannot be overridden by a
        /// subclass.
        /// </summary>
        protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

        public override Amazon.S3.AmazonS3Client CreateS3Client(S3AuthModelBase credentials)
        {
            // A SignatureVersion of null or "" becomes "4", while any other value such as "2" is
            // passed through unchanged, together with the base default timeout.
            string signatureVersion = string.IsNullOrEmpty(credentials.SignatureVersion) ? "4" : credentials.SignatureVersion;

            return this.CreateS3ClientImpl(credentials, this.DefaultTimeout, signatureVersion, true);
        }

        public override Amazon.S3.AmazonS3Client CreateS3ClientWithTimeout(S3AuthModelBase credentials, TimeSpan timeout)
        {
            // Same defaulting as CreateS3Client, but the caller's timeout replaces DefaultTimeout.
            string signatureVersion = string.IsNullOrEmpty(credentials.SignatureVersion) ? "4" : credentials.SignatureVersion;

            return this.CreateS3ClientImpl(credentials, timeout, signatureVersion, true);
        }
    }
}
