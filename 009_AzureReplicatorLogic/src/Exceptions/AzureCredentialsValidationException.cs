namespace AzureReplicatorLogic.Exceptions
{
    using Common.Models;
    using ReplicatorCommon.Exceptions;
    using System;

    /// <summary>
    /// Azure invalid credentials exception.
    /// </summary>
    public class AzureCredentialsValidationException : CredentialsValidationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzureCredentialsValidationException"/> class.
        /// </summary>
        /// <param name="validationResult">Validation result.</param>
        /// <param name="message">Exception message.</param>
        public AzureCredentialsValidationException(CredentialsModelValidationResult validationResult, string message)
            : base(validationResult, message)
        {
            // The base constructor already receives validationResult. Setting it again here keeps
            // the property equal to the argument even if the base stores or derives it
            // differently.
            ValidationResult = validationResult;
        }
    }
}
