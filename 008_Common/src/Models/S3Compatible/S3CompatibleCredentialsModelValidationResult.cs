/*
 * Reports a generic S3-compatible credential check as an error code with optional recommended
 * region fields. Storage is inherited, so the enum ends up as the int value of Code.
 */
namespace Common.Models.S3Compatible
{
    public class S3CompatibleCredentialsModelValidationResult : S3CredentialsModelValidationResult
    {
        /// <summary>
        /// The region arguments default to null, so a caller can pass only the code and both region
        /// fields stay null.
        /// </summary>
        public S3CompatibleCredentialsModelValidationResult(
            CloudReplicatorValidationAndErrorCodes validationEnum,
            string recommendedRegion = null,
            string recommendedRegionDisplayName = null) 
        : base(validationEnum, recommendedRegion, recommendedRegionDisplayName)
        {
            S3CredentialsModelValidationEnum = validationEnum;
            RecommendedRegion = recommendedRegion;
            RecommendedRegionDisplayName = recommendedRegionDisplayName;
        }
    }
}
