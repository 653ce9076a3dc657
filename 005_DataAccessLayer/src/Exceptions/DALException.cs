using System;

namespace DataAccessLayer.Exceptions
{
    /// <seealso cref="System.Exception" />
    public class DALException : Exception
    {
        /// <summary>
        /// ErrorCode stays 0 unless a caller sets it after construction.
        /// </summary>
        public DALException(string m):base(m)
        {
        }

        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        /// <value>
        /// The error code.
        /// </value>
        public int ErrorCode { get; set; }
    }
}
