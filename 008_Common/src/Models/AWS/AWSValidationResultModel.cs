/*
 * A validation result that adds a recommended region name and display name.
 */
namespace Common.Models.AWS
{
    public class AWSValidationResultModel : ValidationResultModelBase
    {
        public string RecommendedRegion { get; set; }
        public string RecommendedRegionDisplayName { get; set; }
    }
}
