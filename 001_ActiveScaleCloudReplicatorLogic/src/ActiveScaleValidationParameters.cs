/*
 * Gives ActiveScale its own type for S3 validation parameters, with no added members.
 */
using S3GenericCloudReplicatorLogic;

namespace ActiveScaleCloudReplicatorLogic
{
    public class ActiveScaleValidationParameters : S3ValidationParams
    {
    }
}
