using ReplicatorCommon;

namespace S3GenericCloudReplicatorLogic
{
    /// <summary>
    /// Validation settings for S3-compatible destinations.
    /// </summary>
    public class S3ValidationParams : ValidationParamsBase
    {
        /// <summary>
        /// Allow creating policies for the bucket 
        /// </summary>
        public bool AllowRulesInBucket { get; set; }
    }
}
