using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3Compatible.Base;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System;

namespace CloudInteractionManager.AWS.S3
{
    /// <summary>
    /// AWS flavour of the S3 client strategy. It supplies the region endpoint manager the base uses
    /// to resolve where clients connect.
    /// </summary>
    public class AWSClientStrategy : S3ClientStrategy
    {
        /// <summary>
        /// Creates new AWS client strategy
        /// </summary>
        /// <param name="configuration">Application configuration</param>
        /// <param name="logger">Logger to log actions during verification</param>
        public AWSClientStrategy(
            IConfiguration configuration,
            ILog logger)
        {
            RegionEndpointManager = new AWSRegionEndpointManager(configuration, logger);
        }

        /// <summary>
        /// Creates new AWS client strategy
        /// </summary>
        /// <param name="regionEndpointManager">AWS region endpoint manager</param>
        public AWSClientStrategy(IRegionEndpointManager regionEndpointManager)
        {
            RegionEndpointManager = regionEndpointManager;
        }

        #region Abstract properties

        /// <summary>
        /// Sealed and set from the constructors, so subclasses cannot replace how regions are
        /// resolved.
        /// </summary>
        protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

        #endregion

        #region Implement abstract methods

        /// <summary>
        /// Create AmazonS3Client with given credentials
        /// </summary>
        /// <param name="credentials">AWS specific credentials to login</param>
        public override AmazonS3Client CreateS3Client(S3AuthModelBase credentials)
        {
            // Both factory methods pass the same fixed arguments to the base, so a client made
            // with a timeout differs from this one only in its timeout.
            return CreateS3ClientImpl(credentials, DefaultTimeout, "4", false, true);
        }

        public override AmazonS3Client CreateS3ClientWithTimeout(S3AuthModelBase credentials, TimeSpan timeout)
        {
            return CreateS3ClientImpl(credentials, timeout, "4", false, true);
        }

        #endregion
    }
}
