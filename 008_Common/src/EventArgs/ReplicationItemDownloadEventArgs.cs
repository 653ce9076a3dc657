/*
 * Download progress event data: path, progress in percent, cancel and error flags with a message,
 * plus a free-form job meta string.
 */
using System;

namespace Common.EventArgs
{
    public class ReplicationItemDownloadEventArgs : System.EventArgs
    {
        public string Path { get; set; }
        public double ProgressPercent { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
        public String JobMetaInfo { get; set; }
    }
}
