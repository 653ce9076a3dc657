/*
 * AWS-specific name for the generic S3 validation parameters; adds no members.
 */
using S3GenericCloudReplicatorLogic;

namespace AWSCloudReplicatorLogic
{
    public class AWSValidationParams : S3ValidationParams
    {
    }
}
