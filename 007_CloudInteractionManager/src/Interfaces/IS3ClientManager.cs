/*
 * Builds AWS SDK S3 and Glacier clients from S3-compatible credentials, a timeout and a signature
 * version string.
 */
using Amazon.Glacier;
using Amazon.S3;
using Common.Models.S3Compatible;
using System;

namespace CloudInteractionManager.Interfaces
{
    public interface IS3ClientManager
    {
        AmazonS3Client CreateS3Client(S3AuthModelBase credentials, TimeSpan timeSpan, string signatureVewrsion);

        AmazonGlacierClient CreateGlacierClient(S3AuthModelBase credentials, TimeSpan timeSpan, string signatureVewrsion);

        /// <summary>
        /// This overload takes no timeout, and its signatureVersion argument is optional.
        /// </summary>
        AmazonGlacierClient CreateGlacierClient(S3AuthModelBase credentials, string signatureVersion = "");
    }
}
