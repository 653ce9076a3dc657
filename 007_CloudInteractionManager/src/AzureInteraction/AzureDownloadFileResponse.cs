/*
 * Holds a downloaded blob's stream together with its name and the byte range it covers.
 */
using System;
using System.IO;

namespace CloudInteractionManager.AzureInteraction
{
    public class AzureDownloadFileResponse : IDisposable
    {
        public Stream ResponseStream { get; set; }
        public long RangeBytesStart { get; set; }
        public long RangeBytesEnd { get; set; }
        public string BlobName { get; set; }

        /// <summary>
        /// Disposes only the stream, and does nothing if it is null.
        /// </summary>
        public void Dispose()
        {
            ResponseStream?.Dispose();
        }
    }
}
