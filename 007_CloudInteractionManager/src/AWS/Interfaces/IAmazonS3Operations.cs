using System.Threading.Tasks;
using Common.Interfaces;
using Common.Models.AWS;
using CloudInteractionManager.S3Compatible.Interfaces;
namespace CloudInteractionManager.AWS.Interfaces
{
    /// <summary>
    /// Provides interface for AmazonS3 cloud interaction
    /// </summary>
    public interface IAmazonS3Operations :
        IS3Operations,
        IDownloaderLowLevel,
        IUploaderLowLevel,
        IBrowserLowLevel
    {
        /// <summary>
        /// Provides an option to archive data to glacier
        /// </summary>
        /// <param name="credentials">Provides credentials to make operations on cloud</param>
        /// <param name="transferToGlacierRetention">Timeout to move data to glacier archive</param>
        /// <param name="cleanUpIncompleteUploadsRetention">Timeout to cleanup the incomplete uploads</param>
        Task ConfigureArchivingToGlacier(AWSAuthModel credentials, int transferToGlacierRetention, int cleanUpIncompleteUploadsRetention);
    }
}
