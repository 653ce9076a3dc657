/*
 * Creates Glacier and S3 clients from a credential model. Each client gets its access and secret
 * keys, a timeout, an optional signature version and an optional service URL. The region is
 * resolved against the endpoint list exposed by the injected region endpoint manager, and an
 * unknown region raises ArgumentException.
 */
using Amazon;
using Amazon.Glacier;
using Amazon.Runtime;
using Amazon.S3;
using Common.Interfaces;
using Common.Models.S3Compatible;
using CloudInteractionManager.Interfaces;
using System;
using System.Linq;

namespace CloudInteractionManager.Managers
{
    public class S3ClientManager : IS3ClientManager
    {
        /// <summary>
        /// This is a public mutable static, so changing it alters the timeout for every later call
        /// to the Glacier overload that takes no timeout.
        /// </summary>
        public static TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);

        public S3ClientManager(IRegionEndpointManager regionEndpointManager, ILog logger)
        {
            RegionEndpointManager = regionEndpointManager;
            Logger = logger;
        }

        private IRegionEndpointManager RegionEndpointManager { get; set; }
        private ILog Logger { get; set; }

        public AmazonGlacierClient CreateGlacierClient(S3AuthModelBase credentials, string signatureVersion = "")
        {
            return CreateGlacierClient(credentials, DefaultTimeout, signatureVersion);
        }

        public AmazonGlacierClient CreateGlacierClient(S3AuthModelBase credentials, TimeSpan timeSpan, string signatureVewrsion)
        {
            var awsCreds = new BasicAWSCredentials(credentials.AccessKey, credentials.SecretKey);
            // This picks the first endpoint whose system name contains the login region as a
            // substring, so a partial value such as "us-east" matches the first endpoint that
            // contains it.
            var region = RegionEndpointManager.RegionEndpoints.FirstOrDefault(s => s.SystemName.Contains(credentials.LoginRegion));

            var clientConfig = new AmazonGlacierConfig()
            {
                RegionEndpoint = region,
                Timeout = timeSpan
            };

            if (!string.IsNullOrEmpty(credentials.ServiceUrl))
            {
                clientConfig.ServiceURL = credentials.ServiceUrl;
            }

            if (!string.IsNullOrEmpty(signatureVewrsion))
            {
                clientConfig.SignatureVersion = signatureVewrsion;
            }

            // The region check comes after the config is built, but no client is constructed
            // without a region.
            if (region == null)
            {
                throw new ArgumentException($"Region: {credentials.LoginRegion} was not found");
            }

            return new AmazonGlacierClient(awsCreds, clientConfig);
        }

        public AmazonS3Client CreateS3Client(S3AuthModelBase credentials, TimeSpan timeSpan, string signatureVewrsion)
        {
            var awsCreds = new BasicAWSCredentials(credentials.AccessKey, credentials.SecretKey);
            var region = RegionEndpointManager.RegionEndpoints.FirstOrDefault(s => s.SystemName.Contains(credentials.LoginRegion));

            if (region == null)
            {
                throw new ArgumentException($"Region: {credentials.LoginRegion} was not found");
            }

            var s3Config = new AmazonS3Config()
            {
                Timeout = timeSpan,
                RegionEndpoint = region,
                ForcePathStyle = true,
            };

            if (!string.IsNullOrEmpty(signatureVewrsion))
            {
                s3Config.SignatureVersion = signatureVewrsion;
            }

            if (!string.IsNullOrEmpty(credentials.ServiceUrl))
            {
                // A custom service URL is applied only when one is given, so an S3-compatible
                // endpoint other than AWS can be targeted.
                s3Config.ServiceURL = credentials.ServiceUrl;
            }

            return new AmazonS3Client(awsCreds, s3Config);
        }
    }
}
