/*
 * A region with its name, display name and default flag.
 */
namespace Common.Models
{
    public class EndpointRegionModel
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsDefault { get; set; }
    }
}
