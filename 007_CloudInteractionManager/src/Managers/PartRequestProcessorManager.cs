/*
 * Provides the arithmetic for multipart transfers. It adapts per-request timeouts, maps byte
 * positions to part numbers and byte ranges to lengths, and picks a part size that fits the
 * part-count limit. All methods work only on their arguments; the injected logger is the only
 * stored state, and the timeout and part-size methods log the value they return.
 */
using Common.Interfaces;
using System;

namespace CloudInteractionManager.Managers
{
    public class PartRequestProcessorManager
    {
        private ILog logger;
        
        public PartRequestProcessorManager(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns the default timeout when the measured duration does not exceed it; otherwise
        /// returns the measured duration capped at totalMilliseconds. For example, with a 3 min
        /// default and a 4 min cap, 2 min gives 3 min and 5 min gives 4 min.
        /// </summary>
        public TimeSpan CalculateTimeSpan(TimeSpan timeSpan, TimeSpan defaultTimeoutPerRequest, double totalMilliseconds)
        {
            var currentTimespan = default(TimeSpan);
            if (timeSpan <= defaultTimeoutPerRequest)
            {
                currentTimespan = defaultTimeoutPerRequest;
            }
            else
            {
                currentTimespan = TimeSpan.FromMilliseconds(Math.Min(timeSpan.TotalMilliseconds, totalMilliseconds));
            }

            logger.LogInfo($"Calculating current timeout: {currentTimespan}");

            return currentTimespan;
        }

        /// <summary>
        /// Adds the step to the current timeout but never goes past the maximum. For example, 9 min
        /// plus 2 min with a 10 min maximum gives 10 min.
        /// </summary>
        public TimeSpan IncreaseTimeSpan(TimeSpan timeSpan, TimeSpan increaseTimeoutSize, TimeSpan maxAllowedTimeSpanPerRequest)
        {
            var currentTimespan = TimeSpan.FromMilliseconds(Math.Min(timeSpan.TotalMilliseconds + increaseTimeoutSize.TotalMilliseconds,
                maxAllowedTimeSpanPerRequest.TotalMilliseconds));

            logger.LogInfo($"Increasing current timeout from {timeSpan} to {currentTimespan}");

            return currentTimespan;
        }

        public void LogError(Exception e, string operationName)
        {
            // The inner exception's message is added only when there is one; otherwise only the
            // outer message is written.
            if (e?.InnerException?.Message != null)
            {
                logger.LogError(operationName + " failed. Error message: " + e.Message + ". Inner exception message: " + e.InnerException.Message);
            }
            else
            {
                logger.LogError(operationName + " failed. Error message: " + e.Message);
            }
        }

        /// <summary>
        /// Part numbers are 1-based. A position inside the first part gives 1. With a 5 MB part
        /// size, position 10 MB gives 10/5+1 = 3. A zero part size throws DivideByZeroException.
        /// </summary>
        public int GetPartNumber(long position, long defaultPartSize)
        {
            return (int)(position / defaultPartSize) + 1;
        }

        public long GetRangeSize(long bytesRangeStart, long bytesRangeEnd)
        {
            // Both ends of the range are inclusive, so bytes 0 through 99 give 100.
            return bytesRangeEnd - bytesRangeStart + 1;
        }

        public long CalculateDesiredPartSize(long fileSize, long currentPartSize, long maxPartsPerUploadAllowed, long maxpartSizeAllowed, long maximumAllowedObjectSize)
        {
            // This is the smallest size that keeps the file within the part-count limit. For
            // example, 100,000 MB over 10,000 parts gives 10 MB.
            var desiredPartSize = (long)Math.Ceiling((double)fileSize / maxPartsPerUploadAllowed);
            
            // The file is rejected if even the smallest fitting part would exceed the per-part
            // maximum, or if the file is over the object size limit.
            if (desiredPartSize > maxpartSizeAllowed || fileSize > maximumAllowedObjectSize)
            {
                throw new ArgumentException($"File is too big. File size: {fileSize}." +
                                            " Maximum available file size for upload is" +
                                            $" '{maximumAllowedObjectSize}'");
            }
            else if (desiredPartSize < currentPartSize)
            {
                // When the fitting size is below the proposed minimum, the minimum is used
                // instead, capped at the per-part maximum. For example, a 1,000 MB file over
                // 10,000 parts gives 0.1 MB, so a 5 MB minimum wins.
                desiredPartSize = currentPartSize > maxpartSizeAllowed ? maxpartSizeAllowed : currentPartSize;
            }

            logger.LogWarning($"Input file length: {fileSize}");
            logger.LogInfo($"Calculated part size: {desiredPartSize}");

            return desiredPartSize;
        }
    }
}
