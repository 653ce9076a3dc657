/*
 * Exception with settable properties only, for the upload ID, the error message and the inner
 * exception's message.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Exceptions
{
    public class UploadPartException : Exception
    {
        public string UploadId { get; set; }

        public string ErrorMessage { get; set; }

        public string InnerExceptionMessage { get; set; }
    }
}
