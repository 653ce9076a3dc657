/*
 * The S3 validation input as AWS uses it, adding no members.
 */
using Common.Models.S3Compatible;

namespace Common.Models.AWS
{
    public class AWSValidationInputModel : S3ValidationInputModel
    {
    }
}
