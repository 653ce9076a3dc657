/*
 * Builds, loads and logs snapshot records for the storage providers. GenerateSnapshotSettings
 * turns a provider credential model into the matching persisted settings subclass, which callers
 * can then hand to CreateSnapshotOfType together with the replication items to form a new snapshot
 * of a chosen subclass. The three load methods fill a snapshot's SnapshotSettings navigation on
 * demand through the given context. LogSnapshotSettings writes a masked summary of a settings
 * object. The provider is chosen by runtime type tests, so a type that none of the tests match
 * yields null settings or no log line.
 */
using System;
using System.Collections.Generic;
using Common.Models;
using Common.Models.ActiveScale;
using Common.Models.AWS;
using Common.Models.Azure;
using Common.Models.BackBlaze;
using Common.Models.Cloudian;
using Common.Models.S3Compatible;
using Common.Models.SimpleFileTransfer;
using Common.Models.Wasabi;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.ActiveScale;
using DataAccessLayer.Entities.AWS;
using DataAccessLayer.Entities.Azure;
using DataAccessLayer.Entities.BackBlaze;
using DataAccessLayer.Entities.Cloudian;
using DataAccessLayer.Entities.S3Compatible;
using DataAccessLayer.Entities.S3Compatible.Base;
using DataAccessLayer.Entities.SimpleFileTransfer;
using DataAccessLayer.Entities.Wasabi;

namespace DataAccessLayer.Helpers
{
    public static class DALSnapshotsHelper
    {
        /// <summary>
        /// The caller picks both the snapshot subtype and the settings subtype; nothing is saved
        /// here, so the returned snapshot is persisted only once it is added to a context and
        /// saved.
        /// </summary>
        public static Snapshot CreateSnapshotOfType<TSnapshot, TAuthSnapshotSettings>(SnapshotLocationEnum snapshotLocation, List<ReplicationItem> replicationItems, TAuthSnapshotSettings snapshotAuthSettings)
            where TSnapshot : Snapshot, new()
            where TAuthSnapshotSettings : SnapshotSettings
        {
            var snapshot = new TSnapshot();
            // The creation date is local time from DateTime.Now, not UTC.
            snapshot.CreationDate = DateTime.Now;
            // A fresh GUID string gives each snapshot a distinct name, 36 characters in the
            // default format, well under the 1000-character limit on Name.
            snapshot.Name = Guid.NewGuid().ToString();
            snapshot.SnapshotLocation = snapshotLocation;
            // Replaces the empty list made by the Snapshot constructor with the caller's own list
            // instance; a null argument leaves ReplicationItems null.
            snapshot.ReplicationItems = replicationItems;
            snapshot.SnapshotSettings = snapshotAuthSettings;
            // Every new snapshot starts in the Created status, whatever its location.
            snapshot.SnapshotStatus = SnapshotStatusEnum.Created;

            return snapshot;
        }

        /// <summary>
        /// Load runs a query through ctx and assigns the result to UploadSnapshot.SnapshotSettings,
        /// so UploadSnapshot must already be set on the job.
        /// </summary>
        public static void LoadSnapshotSettingsForUploadJob(UploadJob job, CloudReplicatorContext ctx)
        {
            //Explicitly load snapshot settings
            ctx.Entry(job.UploadSnapshot).Reference(s => s.SnapshotSettings).Load();
        }

        /// <summary>
        /// The cast throws InvalidCastException when foundItem.Snapshot is of a different snapshot
        /// class, so TSnapshot must match the class the item's snapshot was stored as.
        /// </summary>
        public static void LoadSnapshotSettingsForSnapshotOfType<TSnapshot>(CloudReplicatorContext ctx, ReplicationItem foundItem) where TSnapshot:Snapshot
        {
            //Explicitly load snapshot settings
            ctx.Entry((TSnapshot)foundItem.Snapshot).Reference(s => s.SnapshotSettings).Load();
        }

        /// <summary>
        /// Performs the same explicit settings load as the two methods above, for a snapshot the
        /// caller already holds.
        /// </summary>
        public static void LoadAdditionalparametersForCurrentSnapshot(Snapshot snapshot, CloudReplicatorContext ctx)
        {
            ctx.Entry(snapshot).Reference(s => s.SnapshotSettings).Load();
        }

        /// <summary>
        /// Picks the settings class from the runtime type of credentials and copies its fields
        /// across. The final cast throws InvalidCastException if the settings it built are not a
        /// TSnapshotAuthSettings.
        /// </summary>
        public static TSnapshotAuthSettings GenerateSnapshotSettings<TSnapshotAuthSettings>(AuthModelBase credentials) where TSnapshotAuthSettings:SnapshotSettings
        {
            // Stays null when credentials is null or matches none of the tested types; the final
            // cast then returns null instead of throwing.
            SnapshotSettings settings = null;

            // The checks are separate ifs, not else-ifs, so a model that matched more than one
            // tested type would end with the settings of the last match.
            if (credentials is AWSAuthModel awsCast)
            {
                // AWS ignores any signature version on the model and always stores "4".
                settings = new AWSAuthSnapshotSettings()
                {
                    AccessKey = awsCast.AccessKey,
                    BucketName = awsCast.Bucket,
                    LoginRegion = awsCast.LoginRegion,
                    SecretKey = awsCast.SecretKey,
                    ServiceURL = awsCast.ServiceUrl,
                    SignatureVersion = "4"
                };
            }

            if (credentials is SimpleFileTransferAuthModel sFCast)
            {
                settings = new SimpleFileTransferAuthSnapshotSettings()
                {
                    DiskMarkGuid = sFCast.DiskMarkGuid,
                    DiskMarkText = sFCast.DiskMarkTxt,
                    FileStoragePath = sFCast.FilePath,
                    Login = sFCast.Login,
                    Password = sFCast.Password
                };

            }

            // BackBlaze keeps only the account id, application key and bucket, with no region or
            // signature version.
            if (credentials is BackBlazeAuthModel backBlazeCast)
            {
                settings = new BackBlazeAuthSnapshotSettings()
                {
                    BucketName = backBlazeCast.BucketName,
                    ApplicationKey = backBlazeCast.ApplicationKey,
                    AccountId = backBlazeCast.AccountID,

                };
            }

            // Azure also copies DaysFromHotToCool and DaysFromCoolToArchive unchanged from the
            // model.
            if (credentials is AzureAuthModel azureCast)
            {
                settings = new AzureAuthSnapshotSettings()
                {
                    AccountName = azureCast.AccountName,
                    AccountKey = azureCast.AccountKey,
                    ContainerName = azureCast.ContainerName,
                    LoginRegion = azureCast.LoginRegion,
                    DaysFromHotToCool = azureCast.DaysFromHotToCool,
                    DaysFromCoolToArchive = azureCast.DaysFromCoolToArchive

                };

            }

            if (credentials is WasabiAuthModel wasabiCast)
            {
                // A null or empty signature version falls back to "4": a model value of "" gives
                // "4", while "2" is kept as "2".
                var sign = string.IsNullOrEmpty(wasabiCast.SignatureVersion) ? "4" : wasabiCast.SignatureVersion;
                settings = new WasabiAuthSnapshotSettings()
                {
                    AccessKey = wasabiCast.AccessKey,
                    SecretKey = wasabiCast.SecretKey,
                    BucketName = wasabiCast.Bucket,
                    LoginRegion = wasabiCast.LoginRegion,
                    ServiceURL = wasabiCast.ServiceUrl,
                    SignatureVersion = sign
                };

            }

            if (credentials is CloudianAuthModel cloudianCast)
            {
                // Uses the same fallback to "4" as Wasabi; any other value is stored as given.
                var sign = string.IsNullOrEmpty(cloudianCast.SignatureVersion) ? "4" : cloudianCast.SignatureVersion;
                settings = new CloudianAuthSnapshotSettings()
                {
                    AccessKey = cloudianCast.AccessKey,
                    SecretKey = cloudianCast.SecretKey,
                    BucketName = cloudianCast.Bucket,
                    LoginRegion = cloudianCast.LoginRegion,
                    ServiceURL = cloudianCast.ServiceUrl,
                    SignatureVersion = sign
                };

            }

            //ActiveScale handling
            if (credentials is ActiveScaleAuthModel activeScaleCast)
            {
                // ActiveScale applies the same rule, where an empty signature version becomes "4".
                var sign = string.IsNullOrEmpty(activeScaleCast.SignatureVersion) ? "4" : activeScaleCast.SignatureVersion;
                settings = new ActiveScaleAuthSnapshotSettings()
                {
                    AccessKey = activeScaleCast.AccessKey,
                    SecretKey = activeScaleCast.SecretKey,
                    BucketName = activeScaleCast.Bucket,
                    LoginRegion = activeScaleCast.LoginRegion,
                    ServiceURL = activeScaleCast.ServiceUrl,
                    SignatureVersion = sign
                };

            }

            //Generic S3 Compatible object storage
            if (credentials is S3CompatibleAuthModel cast)
            {
                // Generic S3-compatible storage also turns an empty signature version into "4" and
                // keeps any other value.
                var sign = string.IsNullOrEmpty(cast.SignatureVersion) ? "4" : cast.SignatureVersion;
                settings = new S3CompatibleAuthSnapshotSettings()
                {
                    AccessKey = cast.AccessKey,
                    SecretKey = cast.SecretKey,
                    BucketName = cast.Bucket,
                    LoginRegion = cast.LoginRegion,
                    ServiceURL = cast.ServiceUrl,
                    SignatureVersion = sign
                };
            }

            return (TSnapshotAuthSettings) settings;
        }

        /// <summary>
        /// Writes one info-level line for each matching provider type, with the secret, password or
        /// key shown as *** instead of its value. Nothing is logged for null settings or for a type
        /// none of the checks match.
        /// </summary>
        public static void LogSnapshotSettings(Common.Interfaces.ILog logger, SnapshotSettings credentials)
        {
            // These are separate ifs as well, so every type check that matches adds its own line.
            if (credentials is AWSAuthSnapshotSettings awsCast)
            {
                logger.LogInfo($"DAL:Adding new credentials: Access key: {awsCast.AccessKey}, Security key: ***, Bucket: {awsCast.BucketName}, Region: {awsCast.LoginRegion}");
            }

            if (credentials is SimpleFileTransferAuthSnapshotSettings sFCast)
            {
                logger.LogInfo($"DAL:Adding new credentials: Login: {sFCast.Login}, Password: ***,File storage location: {sFCast.FileStoragePath}, DiskMark: {sFCast.DiskMarkGuid}");
            }

            if (credentials is BackBlazeAuthSnapshotSettings backBlazeCast)
            {
                logger.LogInfo($"DAL:Adding new credentials: AccountId: {backBlazeCast.AccountId}, ApplicationKey: ***,BucketName: {backBlazeCast.BucketName}");
            }

            if (credentials is AzureAuthSnapshotSettings azureCast)
            {
                logger.LogInfo($"DAL:Adding new credentials: AccountName: {azureCast.AccountName}, AccountKey: ***,ContainerName: {azureCast.ContainerName}");
            }

            if (credentials is WasabiAuthSnapshotSettings wasabiCast)
            {
                // The S3-style lines print the access key under the AccountName label and the
                // bucket under the ContainerName label, the same labels the Azure line uses.
                logger.LogInfo($"DAL:Adding new credentials: AccountName: {wasabiCast.AccessKey}, AccountKey: ***,ContainerName: {wasabiCast.BucketName}");
            }
            if (credentials is CloudianAuthSnapshotSettings cloudianCast)
            {
                logger.LogInfo($"DAL:Adding new credentials: AccountName: {cloudianCast.AccessKey}, AccountKey: ***,ContainerName: {cloudianCast.BucketName}");
            }

            //ActiveScale handling
            if (credentials is ActiveScaleAuthSnapshotSettings activeScaleCast)
            {
                logger.LogInfo($"DAL:Adding new credentials: AccountName: {activeScaleCast.AccessKey}, AccountKey: ***,ContainerName: {activeScaleCast.BucketName}");
            }

            //Generic S3 Compatible object storage
            if (credentials is S3CompatibleAuthSnapshotSettings cast)
            {
                // Only this line also includes the signature version.
                logger.LogInfo($"DAL:Adding new credentials: AccountName: {cast.AccessKey}, AccountKey: ***,ContainerName: {cast.BucketName},$Signature version: {cast.SignatureVersion}");
            }
        }
    }
}
