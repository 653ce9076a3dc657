using Common.Attributes;
using Common.Extensions;
using Common.Interfaces;
using Common.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon.Attributes;
using ReplicatorCommon.Interfaces;
using WasabiCloudReplicatorLogic.Interfaces;

namespace WasabiCloudReplicatorLogic.Controllers
{
    /// <seealso cref="Microsoft.AspNetCore.Mvc.Controller" />
    [CloudReplicatorController]
    public class WasabiConfigurationController : Controller
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WasabiConfigurationController"/> class.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="resolver">The resolver.</param>
        /// <param name="logger">The logger.</param>
        public WasabiConfigurationController(IConfiguration configuration, ICloudReplicatorResolver resolver, ILog logger)
        {
            Configuration = configuration;
            CloudReplicationResolver = resolver;
            Logger = logger;
            ModelConverter = new WasabiModelConverters();
            // Both services are resolved once, when the controller is constructed, using the same
            // registration name as the other Wasabi components.
            LifeCycleConfiguration = resolver.GetServiceByName<IWasabiLifecycleConfiguration>("WasabiCloudReplicator");
            WasabiValidationManager = resolver.GetServiceByName<IWasabiValidationManager>("WasabiCloudReplicator");
        }

        #region Properties

        /// <summary>
        /// Gets or sets the life cycle configuration.
        /// </summary>
        /// <value>
        /// The <see cref="WasabiCloudReplicatorLogic.Interfaces.IWasabiLifecycleConfiguration"/>.
        /// </value>
        public IWasabiLifecycleConfiguration LifeCycleConfiguration { get; set; }
        
        /// <summary>
        /// Gets or sets the wasabi validation manager.
        /// </summary>
        /// <value>
        /// The <see cref="WasabiCloudReplicatorLogic.Interfaces.IWasabiValidationManager"/>.
        /// </value>
        public IWasabiValidationManager WasabiValidationManager { get; set; }

        /// <summary>
        /// Gets or sets the configuration.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        public IConfiguration Configuration { get; set; }

        /// <summary>
        /// Gets or sets the cloud replication resolver.
        /// </summary>
        /// <value>
        /// The <see cref="ReplicatorCommon.Interfaces.ICloudReplicatorResolver"/>.
        /// </value>
        public ICloudReplicatorResolver CloudReplicationResolver { get; set; }

        /// <summary>
        /// Gets or sets the logger.
        /// </summary>
        /// <value>
        /// The Common.Interfaces.ILog.
        /// </value>
        public ILog Logger { get; set; }

        private WasabiModelConverters ModelConverter { get; set; }

        #endregion
    }
}
