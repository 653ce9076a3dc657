/*
 * Defines the Entity Framework Core model for one SQLite database file whose path comes from the
 * static DbPath. DbPath is shared by every instance and has to be set before contexts are used.
 * Each instance forces its saves into transactions and maps every Job-derived entity into the
 * shared Job table. When the context is configured, it checks the path, creates an empty file if
 * none exists, and points the SQLite provider at it. The DbSets group jobs, snapshots,
 * per-provider authentication settings and enum lookup tables.
 */
using System.Linq;
using System.IO;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.ActiveScale;
using DataAccessLayer.Entities.AWS;
using DataAccessLayer.Entities.Azure;
using DataAccessLayer.Entities.BackBaze;
using DataAccessLayer.Entities.BackBlaze;
using DataAccessLayer.Entities.Cloudian;
using DataAccessLayer.Entities.S3Compatible;
using DataAccessLayer.Entities.S3Compatible.Base;
using DataAccessLayer.Entities.SimpleFileTransfer;
using DataAccessLayer.Entities.Wasabi;
using Microsoft.EntityFrameworkCore;

namespace DataAccessLayer
{
    public class CloudReplicatorContext : DbContext
    {
        /// <summary>
        /// OnConfiguring reads this on every context, so it must be assigned first, as
        /// DALHelper.InitializeDatabase does. An empty or null value makes configuration throw
        /// FileNotFoundException.
        /// </summary>
        public static string DbPath { get; set; }

        #region "JOB"
        /// <summary>
        /// Querying the base set returns jobs of every derived type from the shared Job table. The
        /// derived sets below read the same table filtered by discriminator.
        /// </summary>
        public DbSet<Job> Jobs { get; set; }
        // Upload Jobs
        public DbSet<UploadJob> UploadJobs { get; set; }
        public DbSet<S3UploadJob> S3UploadJobs { get; set; }
        public DbSet<AWSUploadJob> AWSUploadJobs { get; set; }
        public DbSet<SimpleFileTransferUploadJob> SimpleFileTransferUploadJobs { get; set; }
        public DbSet<BackBlazeUploadJob> BackBlazeUploadJobs { get; set; }
        public DbSet<AzureUploadJob> AzureUploadJobs { get; set; }
        public DbSet<WasabiUploadJob> WasabiUploadJobs { get; set; }
        public DbSet<CloudianUploadJob> CloudianUploadJobs { get; set; }
        public DbSet<ActiveScaleUploadJob> ActiveScaleUploadJobs { get; set; }
        public DbSet<S3CompatibleUploadJob> S3CompatibleUploadJobs { get; set; }
        public DbSet<UploadJobItem> UploadJobItems { get; set; }
        // Download Jobs 
        public DbSet<DownloadJob> DownloadJobs { get; set; }
        public DbSet<S3DownloadJob> S3DownloadJobs { get; set; }
        public DbSet<AWSDownloadJob> AWSDownloadJobs { get; set; }
        public DbSet<SimpleFileTransferDownloadJob> SimpleFileTransferDownloadJobs { get; set; }
        public DbSet<BackBlazeDownloadJob> BackBlazeDownloadJobs { get; set; }
        public DbSet<AzureDownloadJob> AzureDownloadJobs { get; set; }
        public DbSet<WasabiDownloadJob> WasabiDownloadJobs { get; set; }
        public DbSet<CloudianDownloadJob> CloudianDownloadJobs { get; set; }
        public DbSet<ActiveScaleDownloadJob> ActiveScaleDownloadJobs { get; set; }
        public DbSet<S3CompatibleDownloadJob> S3CompatibleDownloadJobs { get; set; }
        public DbSet<DownloadJobItem> DownloadJobItems { get; set; }
        public DbSet<DownloadJobItemRange> DownloadJobItemRanges { get; set; }
        public DbSet<UploadJobItemRange> UploadJobItemRange { get; set; }


        #endregion

        #region "Snapshots"

        /// <summary>
        /// Path is unique per item, through the index built in OnModelCreating.
        /// </summary>
        public DbSet<ReplicationItem> ReplicationItems { get; set; }
        public DbSet<Snapshot> Snapshots { get; set; }
        public DbSet<S3Snapshot> S3Snapshots { get; set; }
        public DbSet<AWSSnapshot> AWSSnapshots { get; set; }
        public DbSet<SimpleFileTransferSnapshot> SimpleFileTransferSnapshots { get; set; }
        public DbSet<BackBlazeSnapshot> BackBlazeSnapshots { get; set; }
        public DbSet<AzureSnapshot> AzureSnapshots { get; set; }
        public DbSet<WasabiSnapshot> WasabiSnapshots { get; set; }
        public DbSet<CloudianSnapshot> CloudianSnapshots { get; set; }
        public DbSet<ActiveScaleSnapshot> ActiveScaleSnapshots { get; set; }
        public DbSet<S3CompatibleSnapshot> S3CompatibleSnapshots { get; set; }
        #endregion

        #region "Settings"

        public DbSet<Setting> Settings { get; set; }

        /// <summary>
        /// The Azure unit of work casts a snapshot's SnapshotSettings to AzureAuthSnapshotSettings,
        /// so each snapshot's settings are read through this group of types.
        /// </summary>
        public DbSet<S3AuthSnapshotSettings> S3AuthSnapshotSettings { get; set; }
        public DbSet<AWSAuthSnapshotSettings> AWSAuthSettings { get; set; }
        public DbSet<SimpleFileTransferAuthSnapshotSettings> SimpleFileTransferAuthSettings { get; set; }
        public DbSet<BackBlazeAuthSnapshotSettings> BackBlazeAuthSnapshotSettings { get; set; }
        public DbSet<AzureAuthSnapshotSettings> AzureAuthSnapshotSettings { get; set; }
        public DbSet<WasabiAuthSnapshotSettings> WasabiAuthSnapshotSettings { get; set; }
        public DbSet<CloudianAuthSnapshotSettings> CloudianAuthSnapshotSettings { get; set; }
        public DbSet<ActiveScaleAuthSnapshotSettings> ActiveScaleAuthSnapshotSettings { get; set; }
        public DbSet<S3CompatibleAuthSnapshotSettings> S3CompatibleAuthSnapshotSettings { get; set; }

        #endregion

        #region "Enums"

        /// <summary>
        /// Lookup tables whose rows mirror enum members. DALHelper.EnsureDbIsCreated fills them
        /// through SeedEnumData only when it first creates the schema, using each member's integer
        /// value as Id.
        /// </summary>
        public DbSet<ReplicationItemLocation> ReplicationItemLocations { get; set; }
        public DbSet<SnapshotLocation> SnapshotLocations { get; set; }
        public DbSet<JobStatus> JobStatuses { get; set; }
        public DbSet<SnapshotStatus> SnapshotStatuses { get; set; }
        public DbSet<AWSDownloadProgressState> AWSDownloadProgressState { get; set; }
        public DbSet<AzureAccessTierLocation> AzureAccessTierLocation { get; set; }
        public DbSet<SimpleFileTransferDownloadProgressState> SimpleFileTransferDownloadProgressState { get; set; }
        public DbSet<BackBlazeDownloadProgressState> BackBlazeDownloadProgressState { get; set; }
        public DbSet<SimpleFileTransferDownloadJob> SimpleFileTransferDownloadJob { get; set; }
        public DbSet<AzureDownloadProgressState> AzureDownloadProgressState { get; set; }
        public DbSet<WasabiDownloadProgressState> WasabiDownloadProgressState { get; set; }
        public DbSet<CloudianDownloadProgressState> CloudianDownloadProgressState { get; set; }
        public DbSet<ActiveScaleDownloadProgressState> ActiveScaleDownloadProgressState { get; set; }
        public DbSet<S3CompatibleDownloadProgressState> S3CompatibleDownloadProgressState { get; set; }

        #endregion 

        public CloudReplicatorContext()
        {
            // EF Core 7 and later save a single statement without a transaction; SQLite then
            // commits it inside the statement, where a concurrent reader makes it fail at once
            // with "database is locked". In a transaction the commit waits for the reader.
            Database.AutoTransactionBehavior = AutoTransactionBehavior.Always;
        }

        /// <summary>
        /// Adds the unique index on replication item paths and forces the single-table layout for
        /// the job hierarchy.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Saving a second ReplicationItem with an existing Path fails with a unique-constraint
            // error from SaveChanges.
            modelBuilder.Entity<ReplicationItem>().HasIndex(ri => ri.Path).IsUnique();
            // All jobs share the Job table (one hierarchy with a discriminator), as the migrations
            // build it; a [Table] on a derived job would split it into tables of its own.
            modelBuilder.Entity<Job>().UseTphMappingStrategy();
            // Walks every entity type assignable to Job, Job itself included, and sets its table
            // name to Job. No derived type can then keep a table name taken from its own DbSet
            // property or attributes.
            foreach (var jobType in modelBuilder.Model.GetEntityTypes().Where(t => typeof(Job).IsAssignableFrom(t.ClrType)))
            {
                jobType.SetTableName("Job");
            }  
        }


        /// <summary>
        /// Validates DbPath and makes sure the file exists before handing SQLite the connection
        /// string. It throws rather than choosing a default location.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (string.IsNullOrEmpty(DbPath))
            {
                throw new System.IO.FileNotFoundException("Cannot create database file. Database file path is empty");
            }

            var dataFilePath = DbPath;

            // For a bare file name such as "replicator.db", GetDirectoryName returns an empty
            // string. The directory check is then skipped, and the file is resolved against the
            // current working directory.
            var dirName = System.IO.Path.GetDirectoryName(DbPath);

            if (!string.IsNullOrEmpty(dirName))
            {
                if (!System.IO.Directory.Exists(dirName))
                {
                    throw new System.IO.DirectoryNotFoundException("Database path is not valid. Path: " + dirName);
                }
            }

            // Only the directory must already exist; the file itself is created empty here.
            // Dispose closes the handle at once so SQLite can open the file. EnsureCreated later
            // finds no tables in it and builds the schema.
            if (!System.IO.File.Exists(dataFilePath))
            {
                System.IO.File.Create(dataFilePath).Dispose();
            }

            //https://stackoverflow.com/questions/30252678/creating-database-if-not-exists-when-using-entity-framework-connection-string-i
            var sqliteConnectionString = $"Data Source={dataFilePath};";
            optionsBuilder.UseSqlite(sqliteConnectionString);
        }
    }
}
