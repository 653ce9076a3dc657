/*
 * Carries the data stream of one transferred part together with its number, byte range, paths and
 * optional file position; disposing the response disposes that stream when it is not null.
 */
using System;
using System.IO;

namespace CloudInteractionManager.SimpleFileTransfer
{
    public class BaseSimpleFileTransferPartResponse : IDisposable
    {
        public Stream InputStream { get; set; }
        public int PartNumber { get; set; }
        public long BytesRangeStart { get; set; }
        public long BytesRangeEnd { get; set; }
        public string FilePath { get; set; }
        public string DestinationPath { get; set; }
        public long? FilePosition { get; set; }
        public void Dispose()
        {
            InputStream?.Dispose();
        }
    }
}
