/*
 * Specializes the generic S3 item browser for AWS credentials and browsing parameters, bound to
 * the services registered as "AWSCloudReplicator". The only behaviour it changes is the validation
 * parameters it hands to the base class.
 */
using CloudInteractionManager.AWS.Exceptions;
using CloudInteractionManager.AWS.Interfaces;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.S3Compatible.Exceptions;
using Common.EventArgs;
using Common.Extensions;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.AWS;
using Common.Models.S3Compatible;
using ReplicatorCommon;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace AWSCloudReplicatorLogic
{
    public class AWSReplicationItemsBrowser : S3ReplicationItemBrowser<AWSAuthModel, AWSBrowsingParametersModel>
    {
        public AWSReplicationItemsBrowser(ICloudReplicatorResolver resolver, ILog logger)
            : base(resolver, logger, "AWSCloudReplicator")
        {
        }

        /// <summary>
        /// Validation built from these parameters lets a bucket that already contains rules pass
        /// instead of failing.
        /// </summary>
        protected override ValidationParamsBase CreateValidationParams()
        {
            return new AWSValidationParams() { AllowRulesInBucket = true };
        }
    }
}
