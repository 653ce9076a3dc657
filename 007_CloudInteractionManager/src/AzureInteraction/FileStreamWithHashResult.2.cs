/*
 * Pairs a data stream with its MD5 hash string; disposing the object disposes the stream, and a
 * null stream is skipped.
 */
using System;
using System.IO;

namespace CloudInteractionManager.AzureInteraction
{
    public class FileStreamWithHashResult : IDisposable
    {
        public Stream Data { get; set; }
        public string MD5Hash { get; set; }
        public void Dispose()
        {
            this.Data?.Dispose();
        }
    }
}
