/*
 * Declares the asynchronous calls a BackBlaze client exposes: authorization, bucket lookup and
 * lifecycle updates, single and large-file uploads, listing, ranged download and deletion. Only
 * Initialize takes no arguments, no other member accepts credentials, and every other call takes a
 * CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Models.BackBlaze;

namespace CloudInteractionManager.BackBlaze.Interfaces
{
    public interface IBackBlazeClient
    {
        Task<BackBlazeAuthorizationModel> Initialize();

        Task<BackBlazeBucketModel> GetBucketByName(string bucketName, CancellationToken cancellationToken);

        Task<BackBlazeBucketModel> UpdateBucketLifecycleRules(BackBlazeBucketLifeCycleConfig lifeCycleConfig, CancellationToken cancellationToken);

        Task<BackBlazeUploadFileResult> UploadFile(string filePath, CancellationToken cancellationToken);

        /// <summary>
        /// Starts the large-file sequence the signatures lay out: GetUploadPartUrl takes a fileId,
        /// UploadPart takes that call's response with a part request, and FinishlargeFileUploading
        /// takes the list of SHA-1 checksums with the same fileId.
        /// </summary>
        Task<BackBlazeStartLargeFileUploadResult> StartlargeFileUpload(string filePath, string bucketId, CancellationToken cancellationToken);

        Task<BackBlazeGetUploadPartUrlResponse> GetUploadPartUrl(string filePath, string fileId, CancellationToken cancellationToken);

        Task<BackBlazeB2UploadPartResponse> UploadPart(BackBlazeGetUploadPartUrlResponse getUploadPartResponse, string filePath,
            BackBlazeB2UploadPartRequest uploadPartRequest, string jobMetaInfo, CancellationToken cancellationToken);

        Task<BackBlazeUploadFileResult> FinishlargeFileUploading(List<string> sha1Checksums, string fileId, CancellationToken cancellationToken);

        Task<BackBlazeUnfinishedlargeFilesResult> GetListOfUnfinishedLargeFiles(string bucketName, CancellationToken cancellationToken);

        Task<BackBlazeStartLargeFileUploadResult> CancelLargeFile(string fileId, CancellationToken cancellationToken);

        /// <summary>
        /// Takes a part count and a starting part number, so a caller can request the parts list in
        /// batches.
        /// </summary>
        Task<BackBlazeListParts> GetUploadedFileParts(string fileId, int maxpartCount, int startPartNumber, CancellationToken cancellationToken);

        Task<BackBlazeGetListFilesResponse> GetListOfFilesInBucket(string bucketName, string prefix, string startFromKey, int numberOfFiles, CancellationToken cancellationToken);

        Task<BackBlazeDownloadFileResponse> DownloadFileByName(string fileName, long rangeBytesStart, long rangeBytesEnd, CancellationToken cancellationToken);

        Task<BackBlazeFile> DeleteFileFromBucket(string fileId, string fileName, CancellationToken cancellationToken);
    }
}
