using ReplicatorCommon;

namespace BackBlazeReplicatorLogic
{
    /// <summary>
    /// BackBlaze validation parameters.
    /// </summary>
    public class BackBlazeValidationParams : ValidationParamsBase
    {
        /// <summary>
        /// When false, a bucket that already has lifecycle rules fails validation.
        /// </summary>
        public bool AllowRulesInBucket { get; set; }
    }
}
