/*
 * A one-way schema migration that drops four tables: AWSAuthSettings, DownloadProgressState,
 * Job_old and Snapshot_old. It does this only when the version that DALHelper reports for the
 * database is below 1.0.1. Up runs the four DROP statements in a fixed order through DALHelper and
 * stores each returned int in its own field. If any statement throws, the catch prints every
 * stored result that is non-zero and then rethrows. BuildTargetModel describes the entity model as
 * it stands after this migration, so later migrations are compared against that shape and not
 * against the dropped tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace DataAccessLayer.Migrations
{
    /// <summary>
    /// Entity Framework finds this migration through these two attributes: the context type it
    /// belongs to and the migration id, whose timestamp prefix sets its place among the other
    /// migrations.
    /// </summary>
    [DbContext(typeof(CloudReplicatorContext))]
    [Migration("20170825101107_version101_DeleteOldTables")]
    public class version101_DeleteOldTables : Migration
    {
        /// <summary>
        /// The version this migration brings the database to. System.Version compares major, then
        /// minor, then build, so a database at 1.0.0 runs the drops and one at 1.0.1 or 1.1.0 skips
        /// them.
        /// </summary>
        private Version currentMigrationVersion = new Version(1, 0, 1);

        /// <summary>
        /// These four fields hold the value returned by each DROP call. An int field starts at
        /// zero, and a field is written only when its call returns normally, so a field whose
        /// command never ran stays at zero and is not printed by the validation method.
        /// </summary>
        private int dropAwsAuthSettingsCommandExecutionResult;
        private int dropdownloadProgressStateCommandExecutionResult;
        private int dropJobOldCommandExecutionResult;
        private int dropSnapshotOldCommandExecutionResult;

        /// <summary>
        /// The migration builder is never used here. The drops go straight through DALHelper
        /// instead of being queued as migration operations, so they run as soon as Up is called.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This version check makes the migration a no-op on a database that already reports
            // 1.0.1 or later, so running it again does not try to drop tables that are already
            // gone.
            if (DALHelper.GetDatabaseVersion() < currentMigrationVersion)
            {
                // The statements run in the order written. If one throws, the statements after it
                // never run, and the statements before it have already taken effect in the
                // database.
                try
                {
                    // A plain DROP TABLE with no existence check, so a missing table makes the
                    // call fail and sends control to the catch below.
                    dropAwsAuthSettingsCommandExecutionResult = DALHelper.ExecuteSqlCommand("DROP TABLE AWSAuthSettings");
                    dropdownloadProgressStateCommandExecutionResult = DALHelper.ExecuteSqlCommand("DROP TABLE DownloadProgressState");
                    dropJobOldCommandExecutionResult = DALHelper.ExecuteSqlCommand("DROP TABLE Job_old");
                    dropSnapshotOldCommandExecutionResult = DALHelper.ExecuteSqlCommand("DROP TABLE Snapshot_old");
                }
                catch (Exception)
                {
                    // This reports only the results that were stored before the failure; the
                    // exception's own message is not printed here.
                    ValidateCommandExecutionResultsAndLog();

                    // A bare rethrow keeps the original stack trace and lets the migration run
                    // fail instead of being marked as applied.
                    throw;
                }
            }
        }

        /// <summary>
        /// Down is empty, so rolling this migration back does not recreate any of the four tables
        /// or their data.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Prints a console line for each stored drop result that is not zero. With all four
        /// results at zero it prints nothing, and it returns nothing either way.
        /// </summary>
        private void ValidateCommandExecutionResultsAndLog()
        {
            if (dropAwsAuthSettingsCommandExecutionResult != 0)
            {
                Console.WriteLine($"Drop AWSAuthSettings table command execution failed with code: {dropAwsAuthSettingsCommandExecutionResult}");
            }

            if (dropdownloadProgressStateCommandExecutionResult != 0)
            {
                Console.WriteLine($"Drop DownloadProgressState table command execution failed with code: {dropdownloadProgressStateCommandExecutionResult}");
            }

            if (dropJobOldCommandExecutionResult != 0)
            {
                Console.WriteLine($"Drop Job_old table command execution failed with code: {dropJobOldCommandExecutionResult}");
            }

            if (dropSnapshotOldCommandExecutionResult != 0)
            {
                Console.WriteLine($"Drop Snapshot_old table command execution failed with code: {dropSnapshotOldCommandExecutionResult}");
            }
        }

        /// <summary>
        /// Entity Framework reads this method to get the full model after this migration. It maps
        /// each entity by its full type name as a string, so the snapshot does not depend on the
        /// entity classes as they exist now.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.0.1");

            // This lookup table's Id has no ValueGeneratedOnAdd, so its keys are not generated on
            // insert and rows must be given their Id. The same pattern holds for JobStatus,
            // ReplicationItemLocation, SnapshotLocation, SnapshotStatus and
            // SimpleFileTransferDownloadProgressState.
            modelBuilder.Entity("DataAccessLayer.Entities.AWS.AWSDownloadProgressState", b =>
                {
                    b.Property<int>("Id");

                    b.Property<string>("Description")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    b.ToTable("AWSDownloadProgressState");
                });

            // Each download job item links one ReplicationItem to one DownloadJob. Both foreign
            // keys are indexed, and their relationships are set up further down in this method.
            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJobItem", b =>
                {
                    // Here ValueGeneratedOnAdd means the database assigns the key when a row is
                    // inserted, unlike the lookup tables.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("DownloadChunkSizeBytes");

                    b.Property<int>("DownloadJobId");

                    b.Property<double>("DownloadProgressBytes");

                    b.Property<double>("DownloadProgressPercent");

                    b.Property<int>("ReplicationItemId");

                    b.HasKey("Id");

                    b.HasIndex("DownloadJobId");

                    b.HasIndex("ReplicationItemId");

                    b.ToTable("DownloadJobItem");
                });

            // Ranges belong to a DownloadJobItem through DownloadJobItemId. Start, Length and
            // PartNumber are longs, so offsets and part counts are not limited to the int range.
            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJobItemRange", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("DownloadJobItemId");

                    b.Property<long>("Length");

                    b.Property<long>("PartNumber");

                    b.Property<long>("Start");

                    b.HasKey("Id");

                    b.HasIndex("DownloadJobItemId");

                    b.ToTable("DownloadJobItemRange");
                });

            // Job is the root of a hierarchy. DownloadJob, UploadJob and their AWS and
            // SimpleFileTransfer subtypes are declared below with Job as their base type.
            modelBuilder.Entity("DataAccessLayer.Entities.Job", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    // The Discriminator column is required because each row has to record which
                    // concrete job type it holds.
                    b.Property<string>("Discriminator")
                        .IsRequired();

                    b.Property<string>("ErrorMessage");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(1000);

                    b.Property<double>("Progress");

                    b.Property<int>("Status");

                    b.HasKey("Id");

                    b.ToTable("Job");

                    // A row that is a plain Job, and not one of its subtypes, stores the string
                    // "Job" in its Discriminator column.
                    b.HasDiscriminator<string>("Discriminator").HasValue("Job");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.JobStatus", b =>
                {
                    b.Property<int>("Id");

                    b.Property<string>("Description")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    b.ToTable("JobStatus");
                });

            // A ReplicationItem is a path of up to 1000 characters with a size and a location. The
            // location is a plain int column; no relationship to ReplicationItemLocation is
            // configured in this model.
            modelBuilder.Entity("DataAccessLayer.Entities.ReplicationItem", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Location");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(1000);

                    b.Property<long>("Size");

                    // SnapshotId is nullable, so an item can be stored without belonging to any
                    // snapshot.
                    b.Property<int?>("SnapshotId");

                    b.HasKey("Id");

                    // The unique index on Path covers the whole table, not just one snapshot, so
                    // inserting a second item with the same path fails even if it belongs to
                    // another snapshot.
                    b.HasIndex("Path")
                        .IsUnique();

                    b.HasIndex("SnapshotId");

                    b.ToTable("ReplicationItem");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.ReplicationItemLocation", b =>
                {
                    b.Property<int>("Id");

                    b.Property<string>("Description")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    b.ToTable("ReplicationItemLocation");
                });

            // Both setting columns are optional strings capped at 1000 characters. Nothing here
            // makes SettingName unique, so duplicate names are allowed.
            modelBuilder.Entity("DataAccessLayer.Entities.Setting", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("SettingName")
                        .HasMaxLength(1000);

                    b.Property<string>("SettingValue")
                        .HasMaxLength(1000);

                    b.HasKey("Id");

                    b.ToTable("Setting");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.SimpleFileTransfer.SimpleFileTransferDownloadProgressState", b =>
                {
                    b.Property<int>("Id");

                    b.Property<string>("Description")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    b.ToTable("SimpleFileTransferDownloadProgressState");
                });

            // Snapshot is a hierarchy root as well. AWSSnapshot and SimpleFileTransferSnapshot map
            // to this same table and are told apart only by the Discriminator value.
            modelBuilder.Entity("DataAccessLayer.Entities.Snapshot", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreationDate");

                    b.Property<string>("Discriminator")
                        .IsRequired();

                    b.Property<string>("Name")
                        .HasMaxLength(1000);

                    b.Property<int>("SnapshotLocation");

                    // This nullable link means a snapshot can exist with no settings row at all.
                    b.Property<int?>("SnapshotSettingsId");

                    b.Property<int>("SnapshotStatus");

                    b.HasKey("Id");

                    b.HasIndex("SnapshotSettingsId");

                    b.ToTable("Snapshot");

                    b.HasDiscriminator<string>("Discriminator").HasValue("Snapshot");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.SnapshotLocation", b =>
                {
                    b.Property<int>("Id");

                    b.Property<string>("Description")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    b.ToTable("SnapshotLocation");
                });

            // Only an Id and a Discriminator are declared here. The credential columns come from
            // the two settings subtypes declared below, which share this table.
            modelBuilder.Entity("DataAccessLayer.Entities.SnapshotSettings", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Discriminator")
                        .IsRequired();

                    b.HasKey("Id");

                    b.ToTable("SnapshotSettings");

                    b.HasDiscriminator<string>("Discriminator").HasValue("SnapshotSettings");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.SnapshotStatus", b =>
                {
                    b.Property<int>("Id");

                    b.Property<string>("Description")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    b.ToTable("SnapshotStatus");
                });

            // This mirrors DownloadJobItem for uploads. It also has an UploadId string column that
            // DownloadJobItem does not have.
            modelBuilder.Entity("DataAccessLayer.Entities.UploadJobItem", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ReplicationItemId");

                    b.Property<long>("UploadChunkSizeBytes");

                    b.Property<string>("UploadId");

                    b.Property<int>("UploadJobId");

                    b.Property<double>("UploadProgressBytes");

                    b.Property<double>("UploadProgressPercent");

                    b.HasKey("Id");

                    b.HasIndex("ReplicationItemId");

                    b.HasIndex("UploadJobId");

                    b.ToTable("UploadJobItem");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.UploadJobItemRange", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("Length");

                    b.Property<long>("PartNumber");

                    b.Property<long>("Start");

                    b.Property<int>("UploadJobItemId");

                    b.HasKey("Id");

                    b.HasIndex("UploadJobItemId");

                    b.ToTable("UploadJobItemRange");
                });

            // Derived job types declare the Job entity as their base and add their own columns.
            // DownloadJob adds the indexed DownloadSnapshotId.
            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Job");

                    b.Property<int>("DownloadSnapshotId");

                    b.HasIndex("DownloadSnapshotId");

                    // Although Job is the base type, this subtype names its own table here. The
                    // AWS and SimpleFileTransfer download jobs below name the same DownloadJob
                    // table.
                    b.ToTable("DownloadJob");

                    // Here HasDiscriminator takes no property because the discriminator column is
                    // inherited from Job; only this type's value is set.
                    b.HasDiscriminator().HasValue("DownloadJob");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.UploadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Job");

                    b.Property<int>("UploadSnapshotId");

                    b.HasIndex("UploadSnapshotId");

                    b.ToTable("UploadJob");

                    b.HasDiscriminator().HasValue("UploadJob");
                });

            // AWSSnapshot adds no columns. It differs from its base only by storing "AWSSnapshot"
            // as its Discriminator value.
            modelBuilder.Entity("DataAccessLayer.Entities.AWS.AWSSnapshot", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Snapshot");

                    b.ToTable("Snapshot");

                    b.HasDiscriminator().HasValue("AWSSnapshot");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.SimpleFileTransfer.SimpleFileTransferSnapshot", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Snapshot");

                    b.ToTable("Snapshot");

                    b.HasDiscriminator().HasValue("SimpleFileTransferSnapshot");
                });

            // These four required string columns sit in the SnapshotSettings table next to the
            // SimpleFileTransfer settings columns. A row uses only the columns of the type named
            // in its Discriminator.
            modelBuilder.Entity("DataAccessLayer.Entities.AWSAuthSnapshotSettings", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.SnapshotSettings");

                    b.Property<string>("AccessKey")
                        .IsRequired();

                    b.Property<string>("BucketName")
                        .IsRequired();

                    b.Property<string>("LoginRegion")
                        .IsRequired();

                    b.Property<string>("SecretKey")
                        .IsRequired();

                    b.ToTable("SnapshotSettings");

                    b.HasDiscriminator().HasValue("AWSAuthSnapshotSettings");
                });

            // This is the SimpleFileTransfer settings type. Its four required columns share the
            // SnapshotSettings table with the AWS ones.
            modelBuilder.Entity("DataAccessLayer.Entities.SimpleFileTransfer.SimpleFileTransferAuthSnapshotSettings", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.SnapshotSettings");

                    b.Property<string>("DiskMarkGuid")
                        .IsRequired();

                    b.Property<string>("FileStoragePath")
                        .IsRequired();

                    b.Property<string>("Login")
                        .IsRequired();

                    b.Property<string>("Password")
                        .IsRequired();

                    b.ToTable("SnapshotSettings");

                    b.HasDiscriminator().HasValue("SimpleFileTransferAuthSnapshotSettings");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.AWS.AWSDownloadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.DownloadJob");

                    // The progress state is stored as a plain int. No relationship to the
                    // AWSDownloadProgressState table is configured, so the value is not checked
                    // against that table by a foreign key here.
                    b.Property<int>("AWSDownloadProgressState");

                    b.ToTable("DownloadJob");

                    b.HasDiscriminator().HasValue("AWSDownloadJob");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.SimpleFileTransfer.SimpleFileTransferDownloadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.DownloadJob");

                    b.Property<int>("SimpleFileTransferDownloadProgressState");

                    b.ToTable("DownloadJob");

                    b.HasDiscriminator().HasValue("SimpleFileTransferDownloadJob");
                });

            // Both upload job subtypes add no columns and map to the UploadJob table. Only their
            // Discriminator values tell them apart.
            modelBuilder.Entity("DataAccessLayer.Entities.AWS.AWSUploadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.UploadJob");

                    b.ToTable("UploadJob");

                    b.HasDiscriminator().HasValue("AWSUploadJob");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.SimpleFileTransfer.SimpleFileTransferUploadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.UploadJob");

                    b.ToTable("UploadJob");

                    b.HasDiscriminator().HasValue("SimpleFileTransferUploadJob");
                });

            // Relationships are declared in a second pass, after every entity has been declared,
            // so each side of a link already exists when it is wired up.
            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJobItem", b =>
                {
                    // Cascade delete here means deleting a DownloadJob also deletes its items.
                    // Through the range relationship below, their DownloadJobItemRange rows are
                    // deleted too.
                    b.HasOne("DataAccessLayer.Entities.DownloadJob", "DownloadJob")
                        .WithMany("DownloadJobItems")
                        .HasForeignKey("DownloadJobId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // WithMany with no argument means ReplicationItem has no collection pointing
                    // back to its job items. Deleting a ReplicationItem still cascades to the
                    // download items that use it.
                    b.HasOne("DataAccessLayer.Entities.ReplicationItem", "ReplicationItem")
                        .WithMany()
                        .HasForeignKey("ReplicationItemId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJobItemRange", b =>
                {
                    b.HasOne("DataAccessLayer.Entities.DownloadJobItem", "DownloadJobItem")
                        .WithMany("DownloadJobItemRanges")
                        .HasForeignKey("DownloadJobItemId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // No delete behaviour is set on this link, and SnapshotId is nullable, so the
            // relationship is optional.
            modelBuilder.Entity("DataAccessLayer.Entities.ReplicationItem", b =>
                {
                    b.HasOne("DataAccessLayer.Entities.Snapshot", "Snapshot")
                        .WithMany("ReplicationItems")
                        .HasForeignKey("SnapshotId");
                });

            // This settings link is optional as well and has no navigation back from
            // SnapshotSettings, so several snapshots can point at the same settings row.
            modelBuilder.Entity("DataAccessLayer.Entities.Snapshot", b =>
                {
                    b.HasOne("DataAccessLayer.Entities.SnapshotSettings", "SnapshotSettings")
                        .WithMany()
                        .HasForeignKey("SnapshotSettingsId");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.UploadJobItem", b =>
                {
                    b.HasOne("DataAccessLayer.Entities.ReplicationItem", "ReplicationItem")
                        .WithMany()
                        .HasForeignKey("ReplicationItemId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("DataAccessLayer.Entities.UploadJob", "UploadJob")
                        .WithMany("UploadJobItems")
                        .HasForeignKey("UploadJobId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting an UploadJobItem cascades to its ranges, in the same way as on the download
            // side.
            modelBuilder.Entity("DataAccessLayer.Entities.UploadJobItemRange", b =>
                {
                    b.HasOne("DataAccessLayer.Entities.UploadJobItem", "UploadJobItem")
                        .WithMany("UploadJobItemRanges")
                        .HasForeignKey("UploadJobItemId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a Snapshot cascades to the download jobs that point at it through
            // DownloadSnapshotId, and from there to their items and ranges.
            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJob", b =>
                {
                    b.HasOne("DataAccessLayer.Entities.Snapshot", "DownloadSnapshot")
                        .WithMany()
                        .HasForeignKey("DownloadSnapshotId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // This mirrors the download case: deleting the Snapshot named by UploadSnapshotId
            // removes those upload jobs, then their items and ranges through the cascades above.
            modelBuilder.Entity("DataAccessLayer.Entities.UploadJob", b =>
                {
                    b.HasOne("DataAccessLayer.Entities.Snapshot", "UploadSnapshot")
                        .WithMany()
                        .HasForeignKey("UploadSnapshotId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
