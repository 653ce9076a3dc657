using S3GenericCloudReplicatorLogic;

namespace WasabiCloudReplicatorLogic
{
    /// <summary>
    ///  
    /// Wasabi validation parameters.
    /// </summary>
    /// <seealso cref="ReplicatorCommon.ValidationParamsBase" />
    public class WasabiValidationParameters : S3ValidationParams
    {
    }
}
