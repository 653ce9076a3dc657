/*
 * S3 validation input reused unchanged under the Cloudian name.
 */
using Common.Models.S3Compatible;

namespace Common.Models.Cloudian
{
    public class CloudianValidationInputModel : S3ValidationInputModel
    {
    }
}
