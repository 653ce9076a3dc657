namespace AzureReplicatorLogic.Exceptions
{
    using System;

    /// <summary>
    /// Azure no internet connection or invalid storage account exception.
    /// </summary>
    public class AzureNoInternetConnectionOrInvalidStorageAccount : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzureNoInternetConnectionOrInvalidStorageAccount"/> class.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public AzureNoInternetConnectionOrInvalidStorageAccount(string message)
            : base(message)
        {
        }
    }
}
