using S3GenericCloudReplicatorLogic;

namespace CloudianReplicatorLogic
{
    /// <summary>
    /// Cloudian validation parameters.
    /// </summary>
    public class CloudianValidationParameters : S3ValidationParams
    {
    }
}
