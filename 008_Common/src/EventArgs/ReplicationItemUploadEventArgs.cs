/*
 * Upload progress event data. It adds a bucket name and a numeric error code to the download
 * fields, and its progress property carries no percent in its name.
 */
using System;

namespace Common.EventArgs
{
    public class ReplicationItemUploadEventArgs : System.EventArgs
    {
        public string Path { get; set; }
        public double Progress { get; set; }
        public string Bucket { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
        public int ErrorCode { get; set; }
        public string JobMetaInfo { get; set; }
    }
}
