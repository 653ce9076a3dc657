using System;

namespace ReplicatorCommon.Exceptions
{
    /// <summary>
    /// Exception which could occur while adding download job
    /// </summary>
    public class AddDownloadJobException : Exception
    {
        public AddDownloadJobException(string m) : base(m)
        {

        }
    }
}
