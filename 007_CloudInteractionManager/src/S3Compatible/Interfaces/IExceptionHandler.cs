/*
 * Turns an exception plus a caller-supplied message into a result string.
 */
using System;

namespace CloudInteractionManager.S3Compatible.Interfaces
{
    public interface IExceptionHandler
    {
        string HandleException(Exception e, string errorMessage);
    }
}
