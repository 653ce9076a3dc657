/*
 * Plugs the ActiveScale auth and browsing models into the generic S3 item browser and supplies
 * ActiveScale validation parameters whenever the base class asks for them.
 */
using Common.Interfaces;
using Common.Models.ActiveScale;
using CloudInteractionManager.ActiveScale;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace ActiveScaleCloudReplicatorLogic
{
    public class ActiveScaleReplicatorItemBrowser : S3ReplicationItemBrowser<ActiveScaleAuthModel, ActiveScaleBrowsingParametersModel>
    {
        public ActiveScaleReplicatorItemBrowser(ICloudReplicatorResolver resolver, ILog logger) : base(resolver, logger, "ActiveScaleCloudReplicator")
        {
        }

        protected override ReplicatorCommon.ValidationParamsBase CreateValidationParams()
        {
            return new ActiveScaleValidationParameters();
        }
    }
}
