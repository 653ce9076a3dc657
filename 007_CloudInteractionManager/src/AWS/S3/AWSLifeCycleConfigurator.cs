/*
 * Reads and writes the lifecycle configuration of an S3 bucket through the supplied client.
 * ConfigureBucket builds one enabled rule that covers every key, aborts unfinished multipart
 * uploads and optionally moves objects to Glacier. It then stores that rule as the bucket's whole
 * configuration.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Common.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CloudInteractionManager.AWS.S3
{
    public class AWSLifeCycleConfigurator
    {
        /// <summary>
        /// Fixed id, so every bucket configured here gets a rule with the same id.
        /// </summary>
        private const string CloudReplicatorRuleId = "CloudReplicatorRuleId";
        private ILog log;
        private IAmazonS3 s3Client;

        public AWSLifeCycleConfigurator(ILog log, IAmazonS3 s3Client)
        {
            this.log = log;
            this.s3Client = s3Client;
        }

        public async Task<LifecycleConfiguration> GetLifeCycleConfiguration(string bucketName) {
            var getLifecycleConfigurationRequest = new GetLifecycleConfigurationRequest()
            {
                BucketName = bucketName
            };

            var lifecycle = await this.s3Client.GetLifecycleConfigurationAsync(getLifecycleConfigurationRequest);
            return lifecycle.Configuration;
        }

        public async Task ConfigureBucket(string bucketName, int transferToGlacierRetention, int cleanUpIncompleteUploadsRetention)
        {
            LifecycleConfiguration conf = new LifecycleConfiguration();
            // The empty prefix filter makes the rule apply to every object in the bucket.
            // Incomplete multipart uploads are aborted cleanUpIncompleteUploadsRetention days
            // after they start.
            var rule = new LifecycleRule()
            {
                Id = CloudReplicatorRuleId,
                Filter = new LifecycleFilter()
                {
                    LifecycleFilterPredicate = new LifecyclePrefixPredicate() { Prefix = string.Empty }
                },
                Status = LifecycleRuleStatus.Enabled,
                AbortIncompleteMultipartUpload = new LifecycleRuleAbortIncompleteMultipartUpload()
                {
                    DaysAfterInitiation = cleanUpIncompleteUploadsRetention
                }
            };
            // A negative retention skips the Glacier transition. For example, (bucket, 30, 7)
            // moves objects to Glacier after 30 days and aborts unfinished uploads after 7, while
            // (bucket, -1, 7) only aborts uploads.
            if (transferToGlacierRetention >= 0)
            {
                rule.Transitions = new List<LifecycleTransition>()
                {
                    new LifecycleTransition()
                    {
                        Days = transferToGlacierRetention,
                        StorageClass = S3StorageClass.Glacier
                    }
                };
            }

            conf.Rules = new List<LifecycleRule>()
            {
                rule
            };

            // Putting a lifecycle configuration replaces the bucket's existing rules, so any rules
            // not built here are removed.
            await this.PutLifeCycleConfiguration(conf, bucketName);
        }

        private async Task PutLifeCycleConfiguration(LifecycleConfiguration configuration, string bucketName)
        {
            var putLifecycleConfigurationRequest = new PutLifecycleConfigurationRequest()
            {
                BucketName = bucketName,
                Configuration = configuration
            };

            await this.s3Client.PutLifecycleConfigurationAsync(putLifecycleConfigurationRequest);
        }

    }
}
