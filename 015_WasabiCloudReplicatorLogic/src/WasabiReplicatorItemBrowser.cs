/*
 * Adapts the generic S3 item browser to the Wasabi auth and browsing models and passes the
 * WasabiCloudReplicator name to its base; its only addition is the validation parameter type.
 */
using Common.Attributes;
using Common.Interfaces;
using Common.Models.Wasabi;
using CloudInteractionManager.Wasabi.Interfaces;
using DataAccessLayer.Entities.Wasabi;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace WasabiCloudReplicatorLogic
{
    public class WasabiReplicatorItemBrowser : S3ReplicationItemBrowser<WasabiAuthModel, WasabiBrowsingParametersModel>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WasabiReplicatorItemBrowser"/> class.
        /// </summary>
        /// <param name="resolver">The resolver.</param>
        /// <param name="logger">The logger.</param>
        public WasabiReplicatorItemBrowser(ICloudReplicatorResolver resolver, ILog logger) : 
            base(resolver, logger, "WasabiCloudReplicator")
        {
        }

        /// <summary>
        /// Returns a new WasabiValidationParameters on each call. That class adds nothing to
        /// S3ValidationParams, so validation uses the generic S3 parameters.
        /// </summary>
        protected override ValidationParamsBase CreateValidationParams()
        {
            return new WasabiValidationParameters();
        }
    }
}
