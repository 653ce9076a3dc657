/*
 * Declares one asynchronous call that configures a bucket from credentials, extra retention data
 * and a retention value for cleaning up incomplete uploads.
 */
using Amazon;
using Common.Models;
using Common.Models.S3Compatible;
using System.Threading.Tasks;

namespace S3GenericCloudReplicatorLogic.Interfaces
{
    public interface IS3LifeCycleConfigurator
    {
        Task ConfigureBucket(S3AuthModelBase authModel, object additionalRetentionInformation, int cleanUpIncompleteUploadsRetention);
    }
}
