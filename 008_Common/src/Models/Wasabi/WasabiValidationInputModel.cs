/*
 * S3 validation input reused unchanged under the Wasabi name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Wasabi
{
    public class WasabiValidationInputModel : S3ValidationInputModel
    {
    }
}
