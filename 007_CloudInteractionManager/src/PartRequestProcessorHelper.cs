/*
 * Static helpers shared by the part-based transfer processors. They pick a per-request timeout,
 * log failures, map a byte position to a 1-based part number and compute speed and progress
 * percentages. They also check that credentials have the expected type and add up the bytes
 * already moved for resumed transfers. For S3 multipart uploads they confirm that an upload ID
 * still exists and list its already uploaded parts page by page so a transfer can resume.
 */
using Amazon.S3.Model;
using Common.Helpers;
using Common.Interfaces;
using Common.Models;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Models.S3Compatible;

namespace CloudInteractionManager
{
    public static class PartRequestProcessorHelper
    {
        /// <summary>
        /// Any requested span at or below the default gives the default; a larger span is capped at
        /// totalMilliseconds. For example, with a 30 s default and a 300000 ms cap, 45 s stays 45 s
        /// and 400 s becomes 300 s.
        /// </summary>
        public static TimeSpan CalculateTimeSpan(ILog log, TimeSpan timeSpan, TimeSpan defaultTimeoutPerRequest, double totalMilliseconds)
        {
            TimeSpan result = new TimeSpan();
            if (timeSpan <= defaultTimeoutPerRequest)
            {
                result = defaultTimeoutPerRequest;
            }
            else
            {
                result = TimeSpan.FromMilliseconds(Math.Min(timeSpan.TotalMilliseconds, totalMilliseconds));
            }
            log.LogInfo($"Calculating current timeout: {result}");

            return result;
        }

        public static void LogError(ILog log, Exception e, string operationName)
        {
            // Accepts a null exception and adds the inner message only when one exists.
            if (e != null && e.InnerException?.Message != null)
            {
                log.LogError(operationName + " failed. " +
                    "Error message: " + e.Message + ". Inner exception message: " + e.InnerException.Message);
            }
            else
            {
                log.LogError(operationName + " failed. Error message: " + e?.Message);
            }
        }

        public static int GetPartNumber(long position, long defaultPartSize)
        {
            // Part numbers are 1-based. With 5242880-byte parts, position 0 gives 1 and position
            // 10485760 gives 3. A zero part size throws DivideByZeroException from the integer
            // division.
            return (int)(position / defaultPartSize) + 1;
        }

        public static double CalculateSpeedMbytesPerSeconds(long partSize, TimeSpan duration)
        {
            // Bytes per second divided by 1024 twice gives MiB/s, so 10485760 bytes in 2 s gives
            // 5. A zero duration yields infinity, not an exception.
            return partSize / duration.TotalSeconds / 1024 / 1024;
        }

        public static double RoundDigitsForProgress(long transferredFileSize, long totalFileSize)
        {
            // The result is a percentage truncated to four decimals. For 1 of 3, rounding gives
            // 0.333333333333333, and ×100 ×10000 then truncation gives 333333, so the result is
            // 33.3333. A zero total gives NaN or infinity.
            return Math.Truncate(Math.Round((double)transferredFileSize / totalFileSize, 15) * 100 * 10000) / 10000;
        }

        public static void CheckAuthenticationTypeAndThrow<T>(AuthModelBase credentials)
        {
            // A credentials object of a derived type also passes, because `is` accepts subclasses.
            if (!(credentials is T))
            {
                throw new ArgumentException("Expected credentials type: " + typeof(T).Name + ". Actual type: " +
                    credentials.GetType().Name);
            }
        }

        public static long CalculateAlreadyProcessedFileSize(
            List<int> alreadyDownloadedParts, int partsCount, long partSize, long lastPartSize)
        {
            return CalculateAlreadyProcessedFileSizeImpl(alreadyDownloadedParts, partsCount, partSize, lastPartSize);
        }

        public static long CalculateAlreadyProcessedFileSize(List<int> alreadyDownloadedParts, long fileSize, long partSize)
        {
            int partsCount = FileHelper.CalculateChunksForFile(fileSize, partSize);
            // The remainder is the size of a short final part. For example, 12 MiB with 5 MiB
            // parts gives 2 MiB. When the file divides evenly the remainder is 0, and the
            // implementation then counts the last part as full size. The zero check avoids a
            // modulo by zero.
            long lastPartSize = partSize == 0 ? partSize : fileSize % partSize;
            
            return CalculateAlreadyProcessedFileSizeImpl(alreadyDownloadedParts, partsCount, partSize, lastPartSize);
        }

        public static async Task<List<PartDetail>> GetAlreadyUploadedParts(
            IS3ClientStrategy clientCreator,
            S3AuthModelBase credentials,
            string uploadId,
            string keyName,
            CancellationToken cancellationToken)
        {
            List<PartDetail> parts = new List<PartDetail>();
            try
            {
                var s3Client = clientCreator.CreateS3Client(credentials);

                int partNumberMarker = 0;
                bool lastPartsRequestedPiece = false;

                // The upload ID is first looked up among the bucket's multipart uploads, so a
                // missing upload fails with S3BucketNotFoundException instead of a ListParts
                // error.
                var multipartUploads = await s3Client.ListMultipartUploadsAsync(credentials.Bucket, cancellationToken);
                if(multipartUploads.MultipartUploads.Any(u=> u.UploadId == uploadId))
                {
                    do
                    {
                        var listPartsRequest = new ListPartsRequest
                        {
                            BucketName = credentials.Bucket,
                            Key = keyName,
                            UploadId = uploadId,
                            PartNumberMarker = partNumberMarker.ToString()
                        };
                        var listPartsResponse = await s3Client.ListPartsAsync(listPartsRequest, cancellationToken);
                        parts.AddRange(listPartsResponse.Parts);
                        // Each page holds up to 1000 parts. A full page moves the marker by 1000,
                        // so it continues; a marker from 0 to 1000 keeps going, while 1000 to 1500
                        // stops. An empty page leaves the marker short of a full step and also
                        // stops.
                        if (listPartsResponse.NextPartNumberMarker < partNumberMarker + 1000)
                        {
                            lastPartsRequestedPiece = true;
                        }
                        partNumberMarker = listPartsResponse.NextPartNumberMarker;
                    } while (!lastPartsRequestedPiece);
                }
                else
                {
                    throw new S3BucketNotFoundException($"There is no multiple uploads with Upload id: '{uploadId}' in bucket: '{credentials.Bucket}'");
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return parts;
        }

        /// <summary>
        /// The total is worked out from the count of part numbers, treating every part as full size
        /// except the last, whose number equals partsCount. For example, with 3 parts of 5 MiB and
        /// a 2 MiB last part, parts {1, 3} give 1 × 5 + 2 = 7 MiB.
        /// </summary>
        private static long CalculateAlreadyProcessedFileSizeImpl(
            List<int> alreadyDownloadedParts, int partsCount, long partSize, long lastPartSize)
        {
            // If there are no parts at all already downloaded
            if(!alreadyDownloadedParts.Any())
            {
                return 0;
            }

            // If last part was already downloaded
            if (alreadyDownloadedParts.Contains(partsCount) && lastPartSize != 0)
            {
                return (alreadyDownloadedParts.Count - 1) * partSize + lastPartSize;
            }

            // If last part wasn't downloaded
            return alreadyDownloadedParts.Count * partSize;
        }
    }
}
