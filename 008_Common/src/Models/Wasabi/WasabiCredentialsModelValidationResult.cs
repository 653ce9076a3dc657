/*
 * Reports a Wasabi credential check as an error code with optional recommended region name and
 * display name. All of these are stored by the S3 base.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Wasabi
{
    public class WasabiCredentialsModelValidationResult : S3CredentialsModelValidationResult
    {
        /// <summary>
        /// The region arguments default to null, so a code alone yields a result with no region
        /// recommendation.
        /// </summary>
        public WasabiCredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes validationEnum, string recommendedRegion = null, string recommendedRegionDisplayName = null)
            : base(validationEnum, recommendedRegion, recommendedRegionDisplayName)
        {
            S3CredentialsModelValidationEnum = validationEnum;
            RecommendedRegion = recommendedRegion;
            RecommendedRegionDisplayName = recommendedRegionDisplayName;
        }
    }
}
