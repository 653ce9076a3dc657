using System;

namespace ReplicatorCommon.Exceptions
{
    /// <summary>
    /// Exception which occurs during adding upload job with errors
    /// </summary>
    public class AddUploadJobException : Exception
    {
        public AddUploadJobException(string m) : base(m)
        {

        }
    }
}
