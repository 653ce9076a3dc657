/*
 * Builds AWS SDK S3 and Glacier clients from an S3AuthModelBase that holds keys, a login region
 * and an optional service URL. Subclasses supply RegionEndpointManager and the two abstract S3
 * factory methods. The protected helpers do the shared work: find a region endpoint whose
 * SystemName contains the login region, build a config with the given timeout, apply an optional
 * signature version and service URL, and create the client. The Glacier helper always requires a
 * matching region. The S3 helper looks a region up only when one is given, and can skip the check.
 */
using Amazon.Glacier;
using Amazon.Runtime;
using Amazon.S3;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common.Models.S3Compatible;
using System;
using System.Linq;

namespace CloudInteractionManager.S3Compatible.Base
{
    public abstract class S3ClientStrategy : IS3ClientStrategy
    {
        /// <summary>
        /// Public, non-readonly field set to three minutes, so any holder of the instance can
        /// reassign it.
        /// </summary>
        public TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);

        protected abstract IRegionEndpointManager RegionEndpointManager { get; set; }

        public abstract AmazonS3Client CreateS3Client(S3AuthModelBase credentials);


        /// <summary>
        /// Create client with specific unique timeout
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="timeout"></param>
        /// <returns>AmazonS3Client</returns>
        public abstract AmazonS3Client CreateS3ClientWithTimeout(S3AuthModelBase credentials, TimeSpan timeout);

        protected AmazonGlacierClient CreateGlacierClientImpl(S3AuthModelBase credentials, TimeSpan timeSpan,
            string signatureVewrsion)
        {
            var credential = new BasicAWSCredentials(credentials.AccessKey, credentials.SecretKey);
            // Substring match, so the first endpoint in list order wins; for example, "us-east"
            // would match whichever of "us-east-1" or "us-east-2" is listed first. A null
            // LoginRegion makes Contains throw ArgumentNullException.
            var region = RegionEndpointManager.RegionEndpoints.FirstOrDefault(s =>
                s.SystemName.Contains(credentials.LoginRegion));

            var config = new AmazonGlacierConfig
            {
                RegionEndpoint = region,
                Timeout = timeSpan
            };

            if (!String.IsNullOrEmpty(credentials.ServiceUrl))
            {
                config.ServiceURL = credentials.ServiceUrl;
            }

            if (!String.IsNullOrEmpty(signatureVewrsion))
                config.SignatureVersion = signatureVewrsion;

            // The unknown-region check comes only after the config is built, but it still runs
            // before any client is created.
            if (region == null)
                throw new ArgumentException("Region: " + credentials.LoginRegion + " was not found");

            return new AmazonGlacierClient(credential, config);
        }
        /// <summary>
        /// By default, path-style addressing is forced and an unmatched region throws. With
        /// checkRegion false, an unknown region is accepted and RegionEndpoint is left null.
        /// </summary>
        protected AmazonS3Client CreateS3ClientImpl(S3AuthModelBase credentials, TimeSpan timeSpan, string signatureVewrsion, bool forcePathStyle = true, bool checkRegion = true)
        {
            AmazonS3Config config = null;
            var credential = new BasicAWSCredentials(credentials.AccessKey, credentials.SecretKey);

            // An empty or null LoginRegion skips the lookup entirely, so the config has no
            // RegionEndpoint and no region check is made.
            if (!String.IsNullOrEmpty(credentials.LoginRegion))
            {
                var region = RegionEndpointManager.RegionEndpoints.FirstOrDefault(s =>
                    s.SystemName.Contains(credentials.LoginRegion));

                if (checkRegion && region == null)
                    throw new ArgumentException("Region: " + credentials.LoginRegion + " was not found");

                config = new AmazonS3Config
                {
                    Timeout = timeSpan,
                    RegionEndpoint = region,
                    ForcePathStyle = forcePathStyle
                };
            }
            else
            {
                config = new AmazonS3Config
                {
                    Timeout = timeSpan,
                    ForcePathStyle = forcePathStyle
                };
            }

            // An empty signature version leaves the SDK's own default in place.
            if (!String.IsNullOrEmpty(signatureVewrsion))
                config.SignatureVersion = signatureVewrsion;

            if (!String.IsNullOrEmpty(credentials.ServiceUrl))
            {
                config.ServiceURL = credentials.ServiceUrl;
            }

            return new AmazonS3Client(credential, config);
        }

    }
}
