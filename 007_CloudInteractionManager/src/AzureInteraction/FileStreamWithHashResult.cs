/*
 * Pairs a data stream with an MD5 hash string; disposing this object disposes the stream, and a
 * null stream is allowed.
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
            Data?.Dispose();
        }
    }
}
