/*
 * Reports an AWS credential check as an error code plus a recommended region name and display
 * name. All storage comes from the S3 base, so the inherited Code carries the enum's int value.
 */
using Common.Models.S3Compatible;

namespace Common.Models.AWS
{
    public class AWSCredentialsModelValidationResult : S3CredentialsModelValidationResult
    {
        /// <summary>
        /// Passes all three values to the base three-argument constructor, so the code and regions
        /// are set there first.
        /// </summary>
        public AWSCredentialsModelValidationResult(
            CloudReplicatorValidationAndErrorCodes validationEnum, 
            string recommendedRegion, 
            string recommendedRegionDisplayName
        ) 
        : base(validationEnum, recommendedRegion, recommendedRegionDisplayName)
        {
            S3CredentialsModelValidationEnum = validationEnum;
            RecommendedRegion = recommendedRegion;
            RecommendedRegionDisplayName = recommendedRegionDisplayName;
        }
    }
}
