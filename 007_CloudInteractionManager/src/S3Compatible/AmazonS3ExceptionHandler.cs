/*
 * Turns an exception from a storage call into a multi-line text summary, writing its parts to the
 * injected log as it goes. The caller's errorMessage is always logged as an error and opens the
 * summary. An AmazonS3Exception adds its message, plus its response body and inner message when
 * those are non-empty. Any other exception adds its message and, when present, its inner message.
 */
using CloudInteractionManager.S3Compatible.Interfaces;
using Common.Interfaces;
using System;
using System.Text;
using Amazon.S3;
using Amazon.Runtime;

namespace CloudInteractionManager.S3Compatible
{
    public class AmazonS3ExceptionHandler : Interfaces.IExceptionHandler
    {
        private ILog log;

        public AmazonS3ExceptionHandler(ILog log)
        {
            this.log = log;
        }

        #region Implementation of IExceptionHandler

        public string HandleException(Exception e, string errorMessage)
        {
            var errorInfo = new StringBuilder();
            errorInfo.Append(Environment.NewLine);

            errorInfo.Append(errorMessage);
            errorInfo.Append(Environment.NewLine);

            log.LogError(errorMessage);

            if (e is AmazonS3Exception awsEx)
            {
                string info = $"AmazonS3Exception::Error message: {awsEx.Message}.";
                log.LogInfo(info);
                errorInfo.Append(info);
                errorInfo.Append(Environment.NewLine);

                // The service error code is only logged and is never appended to the returned
                // text.
                log.LogInfo($"AmazonS3Exception::Error code: {awsEx.ErrorCode}.");

                if (!string.IsNullOrEmpty(awsEx.ResponseBody))
                {
                    string responseInfo = $"AmazonS3Exception::Response: {awsEx.ResponseBody}.";
                    log.LogInfo(responseInfo);
                    errorInfo.Append(responseInfo);
                    errorInfo.Append(Environment.NewLine);
                }

                if(!string.IsNullOrEmpty(awsEx.InnerException?.Message))
                {
                    string innerInfo = $"AmazonS3Exception::Inner exception message: {awsEx.InnerException.Message}.";
                    log.LogInfo(innerInfo);
                    errorInfo.Append(innerInfo);
                    errorInfo.Append(Environment.NewLine);
                }
            }
            else
            {
                // Example: with errorMessage "Upload failed" and an exception message "Timeout",
                // the result is a newline, "Upload failed", a newline, then "Message: Timeout".
                // Any inner message follows directly after that, with no separator.
                log.LogError(errorMessage + $". Message: {e.Message}");
                errorInfo.Append($"Message: {e.Message}");

                if (e.InnerException?.Message != null)
                {
                    log.LogError($"Inner exception message: {e.InnerException.Message}");
                    errorInfo.Append($"Inner exception message: {e.InnerException.Message}");
                }
            }

            return errorInfo.ToString();
        }

        #endregion
    }
}
