/*
 * Wraps a download's response stream with its byte range and file name; disposing the wrapper
 * disposes the stream if one is set.
 */
using System;
using System.IO;

namespace CloudInteractionManager.BackBlaze
{
    public class BackBlazeDownloadFileResponse : IDisposable
    {
        public Stream? ResponseStream { get; set; }

        public long RangeBytesStart { get; set; }

        public long RangeBytesEnd { get; set; }

        public string? FileName { get; set; }

        public void Dispose()
        {
            ResponseStream?.Dispose();
        }
    }
}
