using CloudInteractionManager.Wasabi.Interfaces;
using ReplicatorCommon.Interfaces;
using S3GenericCloudReplicatorLogic;

namespace WasabiCloudReplicatorLogic
{
    using Common.Interfaces;
    using System.Diagnostics.CodeAnalysis;
    using WasabiCloudReplicatorLogic;

    /// <summary>
    /// Implements snapshot removal on Wasabi.
    /// </summary>
    /// <seealso cref="S3GenericCloudReplicatorLogic.S3CloudSnapshotRemover" />
    public class WasabiSnapshotRemover : S3CloudSnapshotRemover
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WasabiSnapshotRemover" /> class.
        /// </summary>
        /// <param name="resolver">The resolver.</param>
        /// <param name="logger">The logger.</param>
        public WasabiSnapshotRemover(ICloudReplicatorResolver resolver, ILog logger) :
            base(resolver, logger)
        {
            // Assigns the Wasabi logger and S3 operations over whatever the base constructor set
            // up, so removal goes through IWasabiS3Operations.
            log = logger;
            s3Operations = resolver.GetServiceByName<IWasabiS3Operations>("WasabiCloudReplicator");
        }

        /// <summary>
        /// Gets the name of the replicator.
        /// </summary>
        protected override string GetReplicatorName()
        {
            // Must match the name used for the s3Operations lookup above.
            return "WasabiCloudReplicator";
        }
    }
}
