/*
 * Reports an ActiveScale credential check as an error code plus a recommended region name and
 * display name. Everything is stored by the S3 base, where the enum is kept as its int value in
 * Code.
 */
using Common.Models.S3Compatible;

namespace Common.Models.ActiveScale
{
    public class ActiveScaleCredentialsModelValidationResult : S3CredentialsModelValidationResult
    {
        /// <summary>
        /// All three arguments are required here and are sent on to the base three-argument
        /// constructor.
        /// </summary>
        public ActiveScaleCredentialsModelValidationResult(
            CloudReplicatorValidationAndErrorCodes validationEnum,
            string recommendedRegion,
            string recommendedRegionDisplayName)
        : base(validationEnum, recommendedRegion, recommendedRegionDisplayName)
        {
            S3CredentialsModelValidationEnum = validationEnum;
            RecommendedRegion = recommendedRegion;
            RecommendedRegionDisplayName = recommendedRegionDisplayName;
        }
    }
}
