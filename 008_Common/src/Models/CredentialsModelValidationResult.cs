/*
 * Holds a plain int Code that derived results expose as typed enum properties.
 */
namespace Common.Models
{
    public class CredentialsModelValidationResult
    {
        public int Code { get; set; }
    }
}
