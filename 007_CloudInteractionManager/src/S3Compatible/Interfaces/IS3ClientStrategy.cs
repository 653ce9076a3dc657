/*
 * Creates S3 clients from S3-compatible credentials, with or without an explicit timeout.
 */
using System;
using Amazon.S3;
using Common.Models.S3Compatible;

namespace CloudInteractionManager.S3Compatible.Interfaces
{
    public interface IS3ClientStrategy
    {
        AmazonS3Client CreateS3Client(S3AuthModelBase credentials);

        AmazonS3Client CreateS3ClientWithTimeout(S3AuthModelBase credentials, TimeSpan timeout);

    }
}
