/*
 * Creates Amazon S3 SDK clients for Wasabi, using the shared S3ClientStrategy logic. The region
 * endpoint manager is either built from configuration and a logger or passed in ready-made. Both
 * factory methods default the signature version to "4" when the credentials leave it empty, and
 * differ only in whether DefaultTimeout or a caller-given timeout is used.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using CloudInteractionManager.Base;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using Microsoft.Extensions.Configuration;
using System;
using Common.Models;
using Common.Interfaces;
using Common.Models.S3Compatible;

namespace CloudInteractionManager.Wasabi
{
    public class WasabiClientStrategy : S3ClientStrategy
    {
        public WasabiClientStrategy(IConfiguration configuration, ILog logger)
        {
            RegionEndpointManager = new WasabiRegionEndpointManager(configuration, logger);
        }

        public WasabiClientStrategy(IRegionEndpointManager regionEndpointManager)
        {
            RegionEndpointManager = regionEndpointManager;
        }

        /// <summary>
        /// Sealed so that no subclass can override it, which keeps the assignments in both
        /// constructors on this property.
        /// </summary>
        protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

        public override AmazonS3Client CreateS3Client(S3AuthModelBase credentials)
        {
            // A null or empty SignatureVersion falls back to "4".
            var signatureVersion = string.IsNullOrEmpty(credentials.SignatureVersion) ? "4" : credentials.SignatureVersion;
            return CreateS3ClientImpl(credentials, DefaultTimeout, signatureVersion, true, false);
        }

        public override AmazonS3Client CreateS3ClientWithTimeout(S3AuthModelBase credentials, TimeSpan timeout)
        {
            var signatureVersion = string.IsNullOrEmpty(credentials.SignatureVersion) ? "4" : credentials.SignatureVersion;
            // Same as CreateS3Client except that the caller's timeout replaces DefaultTimeout.
            return CreateS3ClientImpl(credentials, timeout, signatureVersion, true, false);
        }
    }
}
