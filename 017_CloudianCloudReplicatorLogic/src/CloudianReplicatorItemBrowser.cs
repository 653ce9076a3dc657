using Common.Interfaces;
using Common.Models.Cloudian;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace CloudianReplicatorLogic
{
    /// <summary>
    /// Browsing comes from the generic S3 browser; this class supplies the name and the Cloudian
    /// validation parameter type.
    /// </summary>
    public class CloudianReplicatorItemBrowser : S3ReplicationItemBrowser<CloudianAuthModel, CloudianBrowsingParametersModel>
    {
        public CloudianReplicatorItemBrowser(ICloudReplicatorResolver resolver, ILog logger) :
            base(resolver, logger, "CloudianCloudReplicator")
        {
        }

        protected override ValidationParamsBase CreateValidationParams()
        {
            return new CloudianValidationParameters();
        }
    }
}
