/*
 * Startup for the replicator web host. The constructor reuses or builds the shared static
 * configuration root. ConfigureServices sets up MVC with two model binders, registers every cloud
 * type both by class and by string name through AddByName, then loads replicator controllers, then
 * logging. RegisterControllers reads the ICloudReplicator by-name registration, so
 * RegisterServices must run first. Configure builds the pipeline, resolves each listed
 * replicator's replication and validation manager so wiring errors appear at startup, and then
 * logs the versions of the DLLs in the application folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using ActiveScaleCloudReplicatorLogic;
using ActiveScaleCloudReplicatorLogic.Interfaces;
using ActiveScaleCloudReplicatorLogic.Managers;
using AWSCloudReplicatorLogic;
using AWSCloudReplicatorLogic.Controllers.AWSJobModelBinder;
using AWSCloudReplicatorLogic.Interfaces;
using AWSCloudReplicatorLogic.Managers;
using AzureReplicatorLogic;
using AzureReplicatorLogic.Interfaces;
using BackBlazeReplicatorLogic;
using BackBlazeReplicatorLogic.Interfaces;
using CloudianReplicatorLogic;
using CloudianReplicatorLogic.Interfaces;
using CloudianReplicatorLogic.Managers;
using CloudInteractionManager.ActiveScale;
using CloudInteractionManager.ActiveScale.Interfaces;
using CloudInteractionManager.AWS.Interfaces;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.AzureInteraction;
using CloudInteractionManager.AzureInteraction.Interfaces;
using CloudInteractionManager.BackBlaze;
using CloudInteractionManager.BackBlaze.Interfaces;
using CloudInteractionManager.Cloudian;
using CloudInteractionManager.Cloudian.Interfaces;
using CloudInteractionManager.S3Compatible;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.SimpleFileTransfer;
using CloudInteractionManager.SimpleFileTransfer.Interfaces;
using CloudInteractionManager.Wasabi;
using CloudInteractionManager.Wasabi.Interfaces;
using CloudReplicatorServiceConsoleHost.DependencyInjectionExtension;
using CloudReplicatorServiceConsoleHost.Filters;
using CloudReplicatorServiceConsoleHost.Helpers;
using CloudReplicatorServiceConsoleHost.MiddlewareExtensions;
using CloudReplicatorServiceConsoleHost.Resolvers;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Loggers;
using DataAccessLayer.Interfaces;
using DataAccessLayer.UnitOfWorks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReplicatorCommon;
using ReplicatorCommon.Attributes;
using ReplicatorCommon.Interfaces;
using S3CompatibleCloudReplicatorLogic;
using S3CompatibleCloudReplicatorLogic.Interfaces;
using S3CompatibleCloudReplicatorLogic.Managers;
using SimpleFileTransferReplicatorLogic;
using WasabiCloudReplicatorLogic;
using WasabiCloudReplicatorLogic.Interfaces;
using WasabiCloudReplicatorLogic.Managers;

namespace CloudReplicatorServiceConsoleHost
{
	public class Startup
	{
		/// <summary>
		/// Names whose replication and validation managers Configure resolves eagerly. Each must
		/// equal a key passed to Add in RegisterServices. The other four registered names
		/// (SimpleFileTransfer, Wasabi, Cloudian, ActiveScale) are not resolved here, so their
		/// wiring is first exercised on use.
		/// </summary>
		public List<string> ReplicatorNames = new List<string>
		{
			"AWSCloudReplicator",
			"BackBlazeReplicator",
			"AzureReplicator",
			"S3CompatibleCloudReplicator"
		};

		/// <summary>
		/// The configuration root is a static on ConfigurationHelper. If another caller, such as a
		/// test host, already built it, that instance is kept as is. Otherwise it is built from the
		/// two JSON files.
		/// </summary>
		public Startup(IHostingEnvironment env)
		{    
			// For testing from different folder (need to build one time before running tests)
			if (ConfigurationHelper.ConfigurationRoot == null)
			{
				// Runs only when nothing has built the root yet, so the two files are read at most
				// once per process through this constructor.
				ConfigurationHelper.BuildConfigurationRoot("config.json", "endpointRegions.json");
			}

			// The same object that RegisterServices registers as the IConfiguration singleton, so
			// both views stay in step.
			Configuration = ConfigurationHelper.ConfigurationRoot;
		}

		/// <summary>
		/// Read in ConfigureServices for the "Logging" section.
		/// </summary>
		public IConfigurationRoot Configuration { get; }

		// This method gets called by the runtime. Use this method to add services to the container
		public void ConfigureServices(IServiceCollection services)
		{
			// The binders are added to the MVC options here, so they also apply to controllers
			// added later from replicator assemblies in RegisterControllers.
			services.AddMvc(options =>
			{
				options.AddAWSAuthModelBinder();
				options.AddAWSAuthModelShortBinder();
			});
			// Must come before RegisterControllers. GetReplicatorsAssemblyNames scans the service
			// collection for the ICloudReplicator named registration. Without it, no assembly
			// names are found and no replicator controllers are added.
			RegisterServices(services);
			RegisterControllers(services);
			// Console and debug loggers (the debug one is very verbose and costs performance).
			services.AddLogging(builder => builder.AddConfiguration(Configuration.GetSection("Logging")).AddConsole().AddDebug());
		}

		// This method gets called by the runtime. Use this method to configure the HTTP request pipeline
		public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory)
		{

			app.UseMvc();

			app.UseEnableRequestRewind();

			// The resolver is the singleton registered at the end of RegisterServices, taken from
			// the root provider.
			var cloudReplicatorResolver = (ICloudReplicatorResolver) app.ApplicationServices.GetService(typeof(ICloudReplicatorResolver));

			// Each replication and validation manager is registered as a singleton, so resolving
			// it here builds it once now. A missing dependency then throws during startup rather
			// than on the first request, and later lookups reuse these instances.
			foreach (string replicatorName in ReplicatorNames)
			{
				// To log Validation Manager would not fail in case of DI error.
				cloudReplicatorResolver.GetServiceByName<IReplicationManager>(replicatorName);
				// Resolved after the replication manager for the same name.
				cloudReplicatorResolver.GetServiceByName<IValidationManager>(replicatorName);
			}
			// ILog resolves to the FileLogger singleton registered in RegisterServices.
			LogDllVersions(app.ApplicationServices.GetService<ILog>());
		}

		/// <summary>
		/// Two layers of registration. First, each concrete class is added by its own type with a
		/// lifetime. Then each AddByName group maps classes to an interface under a string key,
		/// with the lifetime passed to Build. Cloud-specific classes are grouped by role in the
		/// same order of clouds.
		/// </summary>
		private static void RegisterServices(IServiceCollection services)
		{
			// Transient: every resolution creates a new unit of work instance.
			services.AddTransient<UploadJobUnitOfWork>();
			services.AddTransient<DownloadJobUnitOfWork>();
			services.AddTransient<ReplicationUnitOfWork>();
			services.AddTransient<AzureAccessTierUnitOfWork>();


			// The static root is registered as the instance, so there is no second configuration
			// object.
			services.AddSingleton<IConfiguration>(ConfigurationHelper.ConfigurationRoot);
			services.AddSingleton<ILog, FileLogger>();
			// Scoped: one instance per request scope, shared within that request.
			services.AddScoped<DisableQueries>();

			services.AddTransient<AmazonS3Operations>();
			services.AddTransient<SimpleFileTransferOperations>();
			services.AddTransient<BackBlazeOperations>();
			services.AddTransient<AzureStorageOperations>();
			services.AddTransient<WasabiS3Operations>();
			services.AddTransient<CloudianS3Operations>();
			services.AddTransient<ActiveScaleS3Operations>();
			services.AddTransient<S3CompatibleOperations>();

			// Singletons live for the whole process and are shared by all requests. A transient
			// they receive through their constructors is created once and kept for that lifetime.
			services.AddSingleton<AWSReplicationItemsUploader>();
			services.AddSingleton<SimpleFileTransferItemsUploader>();
			services.AddSingleton<BackBlazeItemsUploader>();
			services.AddSingleton<AzureItemsUploader>();
			services.AddSingleton<WasabiReplicationItemUploader>();
			services.AddSingleton<CloudianReplicationItemUploader>();
			services.AddSingleton<ActiveScaleReplicationItemUploader>();
			services.AddSingleton<S3CompatibleReplicationItemUploader>();

			services.AddSingleton<AWSReplicationItemsDownloader>();
			services.AddSingleton<SimpleFileTransferItemsDownloader>();
			services.AddSingleton<BackBlazeItemsDownloader>();
			services.AddSingleton<AzureItemsDownloader>();
			services.AddSingleton<WasabiReplicationItemsDownloader>();
			services.AddSingleton<CloudianReplicationItemsDownloader>();
			services.AddSingleton<ActiveScaleReplicationItemsDownloader>();
			services.AddSingleton<S3CompatibleReplicationItemsDownloader>();

			services.AddSingleton<SimpleFileTransferBrowser>();
			services.AddSingleton<AWSReplicationItemsBrowser>();
			services.AddSingleton<BackBlazeBrowser>();
			services.AddSingleton<AzureBrowser>();
			services.AddSingleton<WasabiReplicatorItemBrowser>();
			services.AddSingleton<CloudianReplicatorItemBrowser>();
			services.AddSingleton<ActiveScaleReplicatorItemBrowser>();
			services.AddSingleton<S3CompatibleReplicatorItemBrowser>();

			services.AddSingleton<SimpleFileTransferManager>();
			services.AddSingleton<AWSReplicationManager>();
			services.AddSingleton<BackBlazeManager>();
			services.AddSingleton<AzureReplicationManager>();
			services.AddSingleton<WasabiReplicationManager>();
			services.AddSingleton<CloudianReplicationManager>();
			services.AddSingleton<ActiveScaleReplicationManager>();
			services.AddSingleton<S3CompatibleReplicationManager>();

			services.AddSingleton<AWSCloudReplicator>();
			services.AddSingleton<SimpleFileTransferReplicator>();
			services.AddSingleton<BackBlazeReplicator>();
			services.AddSingleton<AzureReplicator>();
			services.AddSingleton<WasabiCloudReplicator>();
			services.AddSingleton<CloudianCloudReplicator>();
			services.AddSingleton<ActiveScaleCloudReplicator>();
			services.AddSingleton<S3CompatibleCloudReplicator>();

			services.AddSingleton<SimpleFileTransferValidationManager>();
			services.AddSingleton<BackBlazeValidationManager>();
			services.AddSingleton<AWSValidationManager>();
			services.AddSingleton<AzureValidationManager>();
			services.AddSingleton<WasabiValidationManager>();
			services.AddSingleton<CloudianValidationManager>();
			services.AddSingleton<ActiveScaleValidationManager>();
			services.AddSingleton<S3CompatibleValidationManager>();

			services.AddTransient<AWSCloudSnapshotRemover>();
			services.AddTransient<SimpleFileTransferCloudSnapshotRemover>();
			services.AddTransient<BackBlazeCloudSnapshotRemover>();
			services.AddTransient<AzureCloudSnapshotRemover>();
			services.AddTransient<WasabiSnapshotRemover>();
			services.AddTransient<CloudianSnapshotRemover>();
			services.AddTransient<ActiveScaleSnapshotRemover>();
			services.AddTransient<S3CompatibleSnapshotRemover>();

			services.AddTransient<AWSCloudReplicatorLogic.AWSLifeCycleConfigurator>();
			services.AddTransient<BackBlazeBucketConfiguration>();
			services.AddTransient<WasabiLifeCycleConfigurator>();
			services.AddTransient<CloudianLifeCycleConfigurator>();
			services.AddTransient<ActiveScaleLifeCycleConfigurator>();
			services.AddTransient<S3CompatibleLifecycleConfigurator>();

			// Register all unit of works in IUploadJobUnitOfWork => remove boilerplate for each underlying CloudType.
			string aws = "AWSCloudReplicator";
			// Keys for the named registrations below. They must match ReplicatorNames and whatever
			// names callers pass to GetServiceByName. A misspelled key registers the class under a
			// different name.
			string simpleFileTransfer = "SimpleFileTransferReplicator";
			string backblaze = "BackBlazeReplicator";
			string azure = "AzureReplicator";
			string wasabi = "WasabiCloudReplicator";
			string cloudian = "CloudianCloudReplicator";
			string activeScale = "ActiveScaleCloudReplicator";
			string s3Compatible = "S3CompatibleCloudReplicator";

			// Besides serving lookups, this group is what GetReplicatorsAssemblyNames reads by
			// reflection. The assembly of each implementation type added here is the one scanned
			// for controllers.
			services.AddByName<ICloudReplicator>()
				.Add<AWSCloudReplicator>(aws)
				.Add<SimpleFileTransferReplicator>(simpleFileTransfer)
				.Add<BackBlazeReplicator>(backblaze)
				.Add<AzureReplicator>(azure)
				.Add<WasabiCloudReplicator>(wasabi)
				.Add<CloudianCloudReplicator>(cloudian)
				.Add<ActiveScaleCloudReplicator>(activeScale)
				.Add<S3CompatibleCloudReplicator>(s3Compatible)
				.Build(AddServiceTypesEnum.AddSingleton); // Here you can set Singleton/Transient/Scoped

			services.AddByName<IReplicationManager>()
				.Add<SimpleFileTransferManager>(simpleFileTransfer)
				.Add<AWSReplicationManager>(aws)
				.Add<BackBlazeManager>(backblaze)
				.Add<AzureReplicationManager>(azure)
				.Add<WasabiReplicationManager>(wasabi)
				.Add<CloudianReplicationManager>(cloudian)
				.Add<ActiveScaleReplicationManager>(activeScale)
				.Add<S3CompatibleReplicationManager>(s3Compatible)
				.Build(AddServiceTypesEnum.AddSingleton);

			services.AddByName<IReplicationItemsBrowser>()
				.Add<SimpleFileTransferBrowser>(simpleFileTransfer)
				.Add<AWSReplicationItemsBrowser>(aws)
				.Add<BackBlazeBrowser>(backblaze)
				.Add<AzureBrowser>(azure)
				.Add<WasabiReplicatorItemBrowser>(wasabi)
				.Add<CloudianReplicatorItemBrowser>(cloudian)
				.Add<ActiveScaleReplicatorItemBrowser>(activeScale)
				.Add<S3CompatibleReplicatorItemBrowser>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);


			// The same UploadJobUnitOfWork class is mapped under all eight keys, so every cloud
			// name resolves the same implementation. A new cloud name needs its own line here, as
			// in the next two groups.
			services.AddByName<IUploadJobUnitOfWork>()
				.Add<UploadJobUnitOfWork>(simpleFileTransfer)
				.Add<UploadJobUnitOfWork>(aws)
				.Add<UploadJobUnitOfWork>(backblaze)
				.Add<UploadJobUnitOfWork>(azure)
				.Add<UploadJobUnitOfWork>(wasabi)
				.Add<UploadJobUnitOfWork>(cloudian)
				.Add<UploadJobUnitOfWork>(activeScale)
				.Add<UploadJobUnitOfWork>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);

			services.AddByName<IDownloadJobUnitOfWork>()
				.Add<DownloadJobUnitOfWork>(simpleFileTransfer)
				.Add<DownloadJobUnitOfWork>(aws)
				.Add<DownloadJobUnitOfWork>(backblaze)
				.Add<DownloadJobUnitOfWork>(azure)
				.Add<DownloadJobUnitOfWork>(wasabi)
				.Add<DownloadJobUnitOfWork>(cloudian)
				.Add<DownloadJobUnitOfWork>(activeScale)
				.Add<DownloadJobUnitOfWork>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);

			services.AddByName<IReplicationUnitOfWork>()
				.Add<ReplicationUnitOfWork>(simpleFileTransfer)
				.Add<ReplicationUnitOfWork>(aws)
				.Add<ReplicationUnitOfWork>(backblaze)
				.Add<ReplicationUnitOfWork>(azure)
				.Add<ReplicationUnitOfWork>(wasabi)
				.Add<ReplicationUnitOfWork>(cloudian)
				.Add<ReplicationUnitOfWork>(activeScale)
				.Add<ReplicationUnitOfWork>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);

			services.AddByName<IReplicationItemsDownloader>()
				.Add<SimpleFileTransferItemsDownloader>(simpleFileTransfer)
				.Add<AWSReplicationItemsDownloader>(aws)
				.Add<BackBlazeItemsDownloader>(backblaze)
				.Add<AzureItemsDownloader>(azure)
				.Add<WasabiReplicationItemsDownloader>(wasabi)
				.Add<CloudianReplicationItemsDownloader>(cloudian)
				.Add<ActiveScaleReplicationItemsDownloader>(activeScale)
				.Add<S3CompatibleReplicationItemsDownloader>(s3Compatible)
				.Build(AddServiceTypesEnum.AddSingleton);

			// Groups with a single key map a cloud-specific interface only under that cloud's
			// name.
			services.AddByName<IAmazonS3Operations>()
				.Add<AmazonS3Operations>(aws)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IWasabiS3Operations>()
				.Add<WasabiS3Operations>(wasabi)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<ICloudianS3Operations>()
				.Add<CloudianS3Operations>(cloudian)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<ISimpleFileTransferOperations>()
				.Add<SimpleFileTransferOperations>(simpleFileTransfer)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IBackBlazeOperations>()
				.Add<BackBlazeOperations>(backblaze)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IAzureStorageOperations>()
				.Add<AzureStorageOperations>(azure)
				.Build(AddServiceTypesEnum.AddTransient);
			// The access-tier unit of work is mapped only under the Azure key.
			services.AddByName<IAzureAccessTierUnitOfWork>()
				.Add<AzureAccessTierUnitOfWork>(azure)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IActiveScaleS3Operations>()
				.Add<ActiveScaleS3Operations>(activeScale)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IS3CompatibleOperations>()
				.Add<S3CompatibleOperations>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);


			// The same operations classes back the three low-level groups (browser, uploader,
			// downloader) as well as their cloud-specific interfaces above. One class per cloud
			// therefore serves several roles.
			services.AddByName<IBrowserLowLevel>()
				.Add<SimpleFileTransferOperations>(simpleFileTransfer)
				.Add<AmazonS3Operations>(aws)
				.Add<BackBlazeOperations>(backblaze)
				.Add<AzureStorageOperations>(azure)
				.Add<WasabiS3Operations>(wasabi)
				.Add<CloudianS3Operations>(cloudian)
				.Add<ActiveScaleS3Operations>(activeScale)
				.Add<S3CompatibleOperations>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);

			services.AddByName<IUploaderLowLevel>()
				.Add<SimpleFileTransferOperations>(simpleFileTransfer)
				.Add<AmazonS3Operations>(aws)
				.Add<BackBlazeOperations>(backblaze)
				.Add<AzureStorageOperations>(azure)
				.Add<WasabiS3Operations>(wasabi)
				.Add<CloudianS3Operations>(cloudian)
				.Add<ActiveScaleS3Operations>(activeScale)
				.Add<S3CompatibleOperations>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);

			services.AddByName<IDownloaderLowLevel>()
				.Add<SimpleFileTransferOperations>(simpleFileTransfer)
				.Add<AmazonS3Operations>(aws)
				.Add<BackBlazeOperations>(backblaze)
				.Add<AzureStorageOperations>(azure)
				.Add<WasabiS3Operations>(wasabi)
				.Add<CloudianS3Operations>(cloudian)
				.Add<ActiveScaleS3Operations>(activeScale)
				.Add<S3CompatibleOperations>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);

			services.AddByName<IReplicationItemsUploader>()
				.Add<SimpleFileTransferItemsUploader>(simpleFileTransfer)
				.Add<AWSReplicationItemsUploader>(aws)
				.Add<BackBlazeItemsUploader>(backblaze)
				.Add<AzureItemsUploader>(azure)
				.Add<WasabiReplicationItemUploader>(wasabi)
				.Add<CloudianReplicationItemUploader>(cloudian)
				.Add<ActiveScaleReplicationItemUploader>(activeScale)
				.Add<S3CompatibleReplicationItemUploader>(s3Compatible)
				.Build(AddServiceTypesEnum.AddSingleton);

			// This general validation group is built as singleton, while the cloud-specific
			// validation interfaces below are built as transient.
			services.AddByName<IValidationManager>()
				.Add<AWSValidationManager>(aws)
				.Add<SimpleFileTransferValidationManager>(simpleFileTransfer)
				.Add<BackBlazeValidationManager>(backblaze)
				.Add<AzureValidationManager>(azure)
				.Add<WasabiValidationManager>(wasabi)
				.Add<CloudianValidationManager>(cloudian)
				.Add<ActiveScaleValidationManager>(activeScale)
				.Add<S3CompatibleValidationManager>(s3Compatible)
				.Build(AddServiceTypesEnum.AddSingleton);

			services.AddByName<IAWSValidationManager>()
				.Add<AWSValidationManager>(aws)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IWasabiValidationManager>()
				.Add<WasabiValidationManager>(wasabi)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<ICloudianValidationManager>()
				.Add<CloudianValidationManager>(cloudian)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IAzureValidationManager>()
				.Add<AzureValidationManager>(azure)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IActiveScaleValidationManager>()
				.Add<ActiveScaleValidationManager>(activeScale)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IS3CompatibleValidationManager>()
				.Add<S3CompatibleValidationManager>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);

			// Snapshot removers exist for all eight keys and are built as transient.
			services.AddByName<ICloudSnapshotRemover>()
				.Add<SimpleFileTransferCloudSnapshotRemover>(simpleFileTransfer)
				.Add<AWSCloudSnapshotRemover>(aws)
				.Add<BackBlazeCloudSnapshotRemover>(backblaze)
				.Add<AzureCloudSnapshotRemover>(azure)
				.Add<WasabiSnapshotRemover>(wasabi)
				.Add<CloudianSnapshotRemover>(cloudian)
				.Add<ActiveScaleSnapshotRemover>(activeScale)
				.Add<S3CompatibleSnapshotRemover>(s3Compatible)
				.Build(AddServiceTypesEnum.AddTransient);

			// Only AWS and BackBlaze get named lifecycle or bucket configuration registrations.
			// The Wasabi, Cloudian, ActiveScale and S3-compatible configurators are registered by
			// concrete class only.
			services.AddByName<IAWSLifeCycleConfigurator>()
				.Add<AWSCloudReplicatorLogic.AWSLifeCycleConfigurator>(aws)
				.Build(AddServiceTypesEnum.AddTransient);
			services.AddByName<IBackBlazeBucketConfiguration>()
				.Add<BackBlazeBucketConfiguration>(backblaze)
				.Build(AddServiceTypesEnum.AddTransient);

			// The resolver that Configure and other callers use for GetServiceByName lookups
			// against the groups above.
			services.AddSingleton<ICloudReplicatorResolver, CloudReplicatorResolver>();

			// Data access layer context registration is in UnitOfWork classes.
		}

		/// <summary>
		/// Loads each assembly named by GetReplicatorsAssemblyNames, for example the assembly
		/// holding AWSCloudReplicator. It keeps the types that derive from MVC Controller and carry
		/// CloudReplicatorControllerAttribute, then adds their assemblies to MVC so those
		/// controllers are routed.
		/// </summary>
		private void RegisterControllers(IServiceCollection services)
		{
			try
			{
				// Find all types that are 'Controller' in all Replicators:
				var controllersDescriptors =
					GetReplicatorsAssemblyNames(services)
						.Select(replicatorName => Assembly.Load(new AssemblyName(replicatorName)))
						.ToList()
						.SelectMany(u => u.GetTypes().Where(type => typeof(Controller).IsAssignableFrom(type)))
						.Where(type => type.GetTypeInfo().GetCustomAttribute<CloudReplicatorControllerAttribute>() !=
						               null)
						.ToList();

				// Runs once per matching controller type. An assembly with several such
				// controllers is passed to AddApplicationPart once for each of them.
				foreach (var controller in controllersDescriptors)
				{
					// AddControllersAsServices registers the controller types in the container, so
					// they are created with constructor injection from the registrations above.
					services.AddMvc().AddApplicationPart(controller.GetTypeInfo().Assembly).AddControllersAsServices();
				}
			}
			catch (Exception)
			{
				// Rethrows the same exception with its stack trace intact. A failing Assembly.Load
				// or GetTypes therefore stops service configuration.
				throw;
			}
		}

		/// <summary>
		/// Returns the simple assembly name of every implementation in the ICloudReplicator named
		/// registration, one entry per key. With the eight keys that gives eight names, which
		/// repeat if implementations share an assembly. This relies on AddByName adding a service
		/// descriptor whose generic service type has ICloudReplicator as a type argument. Its
		/// ImplementationFactory target must also expose a field named "registrations" of type
		/// Dictionary&lt;string, Type&gt;.
		/// </summary>
		private List<string> GetReplicatorsAssemblyNames(IServiceCollection services)
		{
			var repServices = new List<string>();

			// Only descriptors whose service type is a constructed generic are candidates. Plain
			// registrations such as AddSingleton<AzureReplicator> have no type arguments.
			var types = services.Where(s => s.ServiceType.GenericTypeArguments.Any());

			foreach (var type in types)
			{
				foreach (var t in type.ServiceType.GenericTypeArguments)
				{
					// Matches by short type name only, not by namespace or assembly.
					if (t.Name == nameof(ICloudReplicator))
					{
						// ImplementationFactory is the delegate registered by AddByName. Its
						// Target is the object that captured the dictionary of name-to-type
						// mappings, read here by reflection through its "registrations" field.
						var registrations =
							(Dictionary<string, Type>) type.ImplementationFactory.Target.GetType()
								.GetField("registrations")
								.GetValue(type.ImplementationFactory.Target);

						// Each dictionary value is an implementation type such as
						// AWSCloudReplicator, turned into the simple name of its assembly for
						// Assembly.Load in RegisterControllers.
						repServices.AddRange(registrations.Select(item => item.Value.GetTypeInfo().Assembly.GetName().Name));
					}
				}
			}

			return repServices;
		}

		/// <summary>
		/// Collects every *.dll path under the application directory and loads each into the
		/// default load context. Files that fail to load are logged at trace level and skipped.
		/// Then the file and informational version of each loaded assembly is logged at debug
		/// level.
		/// </summary>
		private void LogDllVersions(ILog logger)
		{
			string currentDir = FileHelper.GetApplicationDir();
			var dllDescriptors = new List<string>();
			// FileHelper fills dllDescriptors through the ref parameter with the matching paths.
			FileHelper.DirSearchByPattern(currentDir, true, "*.dll", ref dllDescriptors);

			// The entry assembly is listed first, so the host's own version is logged even when no
			// DLL paths are found.
			var dlls = new List<Assembly> {Assembly.GetEntryAssembly()};
			foreach (var dll in dllDescriptors)
			{
				try
				{
					// Native DLLs or files that are not managed assemblies throw here. The catch
					// below logs and continues with the next path.
					dlls.Add(AssemblyLoadContext.Default.LoadFromAssemblyPath(dll));
				}
				catch (Exception)
				{
					logger.LogTrace($"Failed to load assembly: {dll}");
				}
			}

			foreach (var dll in dlls)
			{
				try
				{
					// Either attribute may be absent. The ?. in the message then prints an empty
					// value instead of throwing.
					var fileVersionAttrs = dll.GetCustomAttribute<AssemblyFileVersionAttribute>();
					var infoVersionAttrs = dll.GetCustomAttribute<AssemblyInformationalVersionAttribute>();

					logger.LogDebug(
						$"Assembly: {dll.FullName}. File version: {fileVersionAttrs?.Version}. Informational version: {infoVersionAttrs?.InformationalVersion}");
				}
				catch (Exception)
				{
					// A failure for one assembly is logged and the loop moves on to the rest.
					logger.LogTrace($"Failed to get version of assembly: {dll.FullName}");
				}
			}

		}
	}
}
