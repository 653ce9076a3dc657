namespace AzureReplicatorLogic
{
    using ReplicatorCommon;

    /// <summary>
    /// Azure validation parameters.
    /// </summary>
    public class AzureValidationParams : ValidationParamsBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AzureValidationParams"/> class.
        /// </summary>
        public AzureValidationParams()
            : base()
        {
        }
    }
}
