/*
 * Base result for S3-style credential checks, shared by the AWS, ActiveScale, Cloudian, Wasabi and
 * generic S3-compatible results. It keeps the outcome as an int in the inherited Code and may add
 * a recommended region name and display name.
 */
namespace Common.Models.S3Compatible
{
    public class S3CredentialsModelValidationResult : CredentialsModelValidationResult
    {
        /// <summary>
        /// Built with only the code, RecommendedRegion and RecommendedRegionDisplayName stay null.
        /// </summary>
        public S3CredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes validationEnum)
        {
            S3CredentialsModelValidationEnum = validationEnum;
        }

        public S3CredentialsModelValidationResult(CloudReplicatorValidationAndErrorCodes validationEnum, string recommendedRegion, string recommendedRegionDisplayName)
        {
            S3CredentialsModelValidationEnum = validationEnum;
            RecommendedRegion = recommendedRegion;
            RecommendedRegionDisplayName = recommendedRegionDisplayName;
        }

        /// <summary>
        /// A typed view of Code, not a separate field: setting stores the int value, and reading
        /// casts Code back, so the two cannot drift apart.
        /// </summary>
        public CloudReplicatorValidationAndErrorCodes S3CredentialsModelValidationEnum
        {
            get => (CloudReplicatorValidationAndErrorCodes)Code;
            set => Code = (int)value;
        }
        public string RecommendedRegion { get; set; }
        public string RecommendedRegionDisplayName { get; set; }
    }
}
