/*
 * Base validation result with a numeric code and a separate string code.
 */
namespace Common.Models
{
    public class ValidationResultModelBase
    {
        public int ValidationCode { get; set; }
        public string ValidationCodeStr { get; set; }
    }
}
