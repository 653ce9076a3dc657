namespace CloudInteractionManager.AWS.S3
{
    /// <summary>
    /// Provides the values of the concrete actions, when the exception is occured.
    /// </summary>
    public enum ExceptionHandlerAction
    {
        /// <summary>
        /// Provides with taking no further action.
        /// </summary>
        None,
        /// <summary>
        /// Provides with rethrowing the exception.
        /// </summary>
        Rethrow,
        /// <summary>
        /// Provides with retrying the errored action.
        /// </summary>
        Retry
    }
}
