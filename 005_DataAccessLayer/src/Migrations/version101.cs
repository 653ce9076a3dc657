/*
 * Upgrades a SQLite database used through Entity Framework Core to schema version 1.0.1 and
 * describes the entity model that goes with that version. Up and BuildTargetModel both act only
 * when DALHelper reports a database version below 1.0.1, so a database already at or above it gets
 * no operations and an empty target model. Up runs in a fixed order: it creates the new tables,
 * then the indexes on them, then copies the existing AWS credential rows into the shared
 * SnapshotSettings table, then saves copies of Snapshot and Job. BuildTargetModel first declares
 * every entity with its columns, keys and indexes, and then wires up the relationships in a second
 * pass. Down does nothing.
 */
using System;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.AWS;
using DataAccessLayer.Entities.Azure;
using DataAccessLayer.Entities.BackBlaze;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable 1591

namespace DataAccessLayer.Migrations
{
    /// <summary>
    /// Binds the migration to CloudReplicatorContext; EF Core orders migrations by the id string in
    /// the Migration attribute and records that id once the migration has been applied.
    /// </summary>
    [DbContext(typeof(CloudReplicatorContext))]
    [Migration("20170824123903_version101")]
    public class version101 : Migration
    {
        // Internal version based on database context content version
        private Version currentMigrationVersion = new Version(1, 0, 1);
        /// <summary>
        /// Compared with DALHelper.GetDatabaseVersion() under System.Version rules. Major, Minor,
        /// Build and Revision are compared in that order, and an unset Build counts as lower than
        /// 0. So 1.0 and 1.0.0 both sort below 1.0.1 and let the migration run, while 1.0.1 and 1.1
        /// do not.
        /// </summary>
        private Version CurrentMigrationVersion { get { return currentMigrationVersion; } }

        /// <summary>
        /// Nothing here checks whether a table already exists, so the version gate below is the
        /// only guard against creating the 1.0.1 tables a second time. Tables come first because
        /// the indexes and the INSERT that follow need them in place.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // When the database already reports 1.0.1 or later, the whole body is skipped and the
            // migration runs with no operations.
            if (DALHelper.GetDatabaseVersion() < CurrentMigrationVersion)
            {

                // The value carries its own double quotes because it is spliced raw into the
                // INSERT below as the Discriminator value. It must equal the discriminator that
                // BuildTargetModel gives AWSAuthSnapshotSettings, or the copied rows will not be
                // read as that subtype.
                var settingsDiscriminatorDefaultValue = "\"AWSAuthSnapshotSettings\"";
                // nameof yields the bare class name, so these table names follow the entity
                // classes. Renaming AWSDownloadProgressState would change the table this migration
                // creates, while the literal passed to ToTable in BuildTargetModel would stay the
                // same.
                var awsDownloadProgressState = nameof(AWSDownloadProgressState);
                var backBlazeDownloadProgressState = nameof(BackBlazeDownloadProgressState);
                var azureDownloadProgressState = nameof(AzureDownloadProgressState);
                var azureAccessTierLocation = nameof(AzureAccessTierLocation);


                #region new tables
                // Lookup table: Id has no autoincrement annotation, so each inserted row must
                // bring its own Id. Name is required, and both text columns are capped at 100
                // characters. The next two tables repeat this shape for BackBlaze and Azure.
                migrationBuilder.CreateTable(
                    name: awsDownloadProgressState,
                    columns: table => new
                    {
                        Id = table.Column<int>(nullable: false),
                        Description = table.Column<string>(maxLength: 100, nullable: true),
                        Name = table.Column<string>(maxLength: 100, nullable: false)
                    },
                    constraints: table =>
                    {
                        // The key name comes from the same variable, for example
                        // PK_AWSDownloadProgressState, so it stays in step with the table name.
                        table.PrimaryKey($"PK_{awsDownloadProgressState}", x => x.Id);
                    });

                migrationBuilder.CreateTable(
                    name: backBlazeDownloadProgressState,
                    columns: table => new
                    {
                        Id = table.Column<int>(nullable: false),
                        Description = table.Column<string>(maxLength: 100, nullable: true),
                        Name = table.Column<string>(maxLength: 100, nullable: false)
                    },
                    constraints: table =>
                    {
                        table.PrimaryKey($"PK_{backBlazeDownloadProgressState}", x => x.Id);
                    });

                migrationBuilder.CreateTable(
                    name: azureDownloadProgressState,
                    columns: table => new
                    {
                        Id = table.Column<int>(nullable: false),
                        Description = table.Column<string>(maxLength: 100, nullable: true),
                        Name = table.Column<string>(maxLength: 100, nullable: false)
                    },
                    constraints: table =>
                    {
                        table.PrimaryKey($"PK_{azureDownloadProgressState}", x => x.Id);
                    });

                // Holds every snapshot-settings subtype in one table, told apart by Discriminator.
                // Every provider-specific column is nullable because a row fills only the columns
                // of its own subtype. For example, an AWS row sets AccessKey, BucketName,
                // LoginRegion and SecretKey and leaves Login, Port and the Azure and BackBlaze
                // columns null.
                migrationBuilder.CreateTable(
                    name: "SnapshotSettings",
                    columns: table => new
                    {
                        Id = table.Column<int>(nullable: false)
                            .Annotation("Sqlite:Autoincrement", true),
                        Discriminator = table.Column<string>(nullable: false),
                        AccessKey = table.Column<string>(nullable: true),
                        BucketName = table.Column<string>(nullable: true),
                        LoginRegion = table.Column<string>(nullable: true),
                        SecretKey = table.Column<string>(nullable: true),
                        FileStoragePath = table.Column<string>(nullable: true),
                        Login = table.Column<string>(nullable: true),
                        Port = table.Column<int>(nullable: true),
                        ConnectionTimeout = table.Column<int>(nullable: true),
                        AzureAccessTier = table.Column<int>(nullable: true),
                        LastValidationDate = table.Column<DateTime>(nullable: true),
                        Password = table.Column<string>(nullable: true),
                        DiskMarkGuid = table.Column<string>(nullable: true),

                        //Added in version 1.0.1
                        BackBlazeKeyID = table.Column<string>(nullable: true),
                        BackBlazeBucketID = table.Column<string>(nullable: true),
                        BackBlazeApplicationKey = table.Column<string>(nullable: true),
                        AzureAccountName = table.Column<string>(nullable: true),
                        AzureContainerName = table.Column<string>(nullable: true),
                        AzureAccountKey = table.Column<string>(nullable: true)

                    },
                    constraints: table =>
                    {
                        // Rows copied from AWSAuthSettings keep their old Ids, so existing
                        // Snapshot.SnapshotSettingsId values still point at the right settings
                        // row. For example, an AWSAuthSettings row with Id 3 becomes
                        // SnapshotSettings row 3. SQLite accepts explicit Ids in an autoincrement
                        // column as long as they are unique, and later inserts continue above the
                        // largest one.
                        table.PrimaryKey("PK_SnapshotSettings", x => x.Id);
                    });

                // Same lookup shape as the progress-state tables, here for Azure access tiers. The
                // AzureAccessTier column in SnapshotSettings is a plain int with no foreign key to
                // this table.
                migrationBuilder.CreateTable(
                    name: azureAccessTierLocation,
                    columns: table => new
                    {
                        Id = table.Column<int>(nullable: false),
                        Description = table.Column<string>(maxLength: 100, nullable: true),
                        Name = table.Column<string>(maxLength: 100, nullable: false)
                    },
                    constraints: table =>
                    {
                        table.PrimaryKey($"PK_{azureAccessTierLocation}", x => x.Id);
                    });

                // Start, Length and PartNumber are required 64-bit values, and ETag is the only
                // nullable column. Each row belongs to exactly one UploadJobItem through the
                // required UploadJobItemId.
                migrationBuilder.CreateTable(
                    name: "UploadJobItemRange",
                    columns: table => new
                    {
                        Id = table.Column<int>(nullable: false)
                            .Annotation("Sqlite:Autoincrement", true),
                        ETag = table.Column<string>(nullable: true),
                        Length = table.Column<long>(nullable: false),
                        PartNumber = table.Column<long>(nullable: false),
                        Start = table.Column<long>(nullable: false),
                        UploadJobItemId = table.Column<int>(nullable: false)
                    },
                    constraints: table =>
                    {
                        table.PrimaryKey("PK_UploadJobItemRange", x => x.Id);
                        // Cascade delete: removing an UploadJobItem row also removes its ranges.
                        // The UploadJobItem table is not created in this method, so it must
                        // already exist when this statement runs.
                        table.ForeignKey(
                            name: "FK_UploadJobItemRange_UploadJobItem_UploadJobItemId",
                            column: x => x.UploadJobItemId,
                            principalTable: "UploadJobItem",
                            principalColumn: "Id",
                            onDelete: ReferentialAction.Cascade);
                    });

                #endregion

                #region new indexes
                // Indexes the existing Snapshot.SnapshotSettingsId column, which now refers to
                // SnapshotSettings rows. The name follows the IX_Table_Column pattern that EF Core
                // expects for the HasIndex declared on Snapshot in BuildTargetModel.
                migrationBuilder.CreateIndex(
                    name: "IX_Snapshot_SnapshotSettingsId",
                    table: "Snapshot",
                    column: "SnapshotSettingsId");

                // Index on the foreign-key column, so finding or cascading the ranges of one
                // UploadJobItem does not need a scan of the whole table.
                migrationBuilder.CreateIndex(
                    name: "IX_UploadJobItemRange_UploadJobItemId",
                    table: "UploadJobItemRange",
                    column: "UploadJobItemId");

                #endregion

                #region data migration
                // Setting Snapshot full object in SnapshotSettingsId denormalized column does not contains full object - only Id of it.
                migrationBuilder.Sql($@"PRAGMA foreign_keys = 0;          

                              INSERT INTO SnapshotSettings 
                                    (
                                        Id,
                                        AccessKey,
                                        BucketName,
                                        LoginRegion,
                                        SecretKey,
                                        Discriminator                     
                                    )
                                    SELECT Id,
                                           AccessKey,
                                           BucketName,
                                           LoginRegion,
                                           SecretKey,
                                           {settingsDiscriminatorDefaultValue}
                                    FROM AWSAuthSettings;                                             
                              ");

                // CREATE TABLE ... AS SELECT copies the current columns and rows of Snapshot and
                // Job into new tables, but not their primary keys, indexes or constraints. It runs
                // after SnapshotSettings is filled and fails if a table named Snapshot_old or
                // Job_old already exists.
                migrationBuilder.Sql(@"  CREATE TABLE Snapshot_old AS SELECT * FROM Snapshot;                                                                  
                                      CREATE TABLE Job_old AS SELECT * FROM Job;");

                #endregion

            }
        }
        /// <summary>
        /// Rolling back past this migration issues no operations, so the 1.0.1 tables, indexes,
        /// copied rows and saved tables all stay in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            //not supported
        }

        /// <summary>
        /// Describes the entity model as it stands at 1.0.1 for EF Core's migration machinery and
        /// does not touch the database itself. It uses the same version gate as Up, so once the
        /// database reports 1.0.1 or later the model built here stays empty. Entities are named by
        /// full type-name strings rather than CLR types, so the model does not depend on how the
        /// classes look today.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            if (DALHelper.GetDatabaseVersion() < CurrentMigrationVersion)
            {

                // Sets the annotation to the same 1.0.1 held in CurrentMigrationVersion.
                modelBuilder
                    .HasAnnotation("ProductVersion", "1.0.1");


                // The table name here is a literal, and it must match the nameof-based name that
                // Up used when it created the table.
                modelBuilder.Entity("DataAccessLayer.Entities.AWS.AWSDownloadProgressState", b =>
                    {
                        // No ValueGeneratedOnAdd, in line with the table having no autoincrement,
                        // so whoever inserts the row supplies the Id.
                        b.Property<int>("Id");

                        b.Property<string>("Description")
                            .HasMaxLength(100);

                        b.Property<string>("Name")
                            .IsRequired()
                            .HasMaxLength(100);

                        b.HasKey("Id");

                        b.ToTable("AWSDownloadProgressState");
                    });

                // Links a DownloadJob to a ReplicationItem and carries the progress of the
                // download. Both foreign keys are indexed here and tied to their tables in the
                // relationship pass further down.
                modelBuilder.Entity("DataAccessLayer.Entities.DownloadJobItem", b =>
                    {
                        // ValueGeneratedOnAdd leaves the Id to the database on insert, unlike the
                        // lookup entities.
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

                // Per-part record for a DownloadJobItem, with Start, Length and PartNumber like
                // UploadJobItemRange but without an ETag.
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

                // Root of the job hierarchy. Discriminator holds the concrete type name, "Job" for
                // the base type itself, and DownloadJob, UploadJob and the provider-specific job
                // types set their own values.
                modelBuilder.Entity("DataAccessLayer.Entities.Job", b =>
                    {
                        b.Property<int>("Id")
                            .ValueGeneratedOnAdd();

                        b.Property<string>("Discriminator")
                            .IsRequired();

                        b.Property<string>("ErrorMessage");

                        b.Property<string>("Name")
                            .IsRequired()
                            .HasMaxLength(1000);

                        b.Property<double>("Progress");

                        // Status is a plain int, and no relationship to the JobStatus entity is
                        // configured in this model.
                        b.Property<int>("Status");

                        b.HasKey("Id");

                        b.ToTable("Job");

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

                // ReplicationItem rows are reached from snapshots and from both kinds of job item
                // through the relationships declared in the second pass.
                modelBuilder.Entity("DataAccessLayer.Entities.ReplicationItem", b =>
                    {
                        b.Property<int>("Id")
                            .ValueGeneratedOnAdd();

                        // Location is a plain int, and the model configures no relationship to
                        // ReplicationItemLocation.
                        b.Property<int>("Location");

                        b.Property<string>("Path")
                            .IsRequired()
                            .HasMaxLength(1000);

                        b.Property<long>("Size");

                        // Nullable, so an item can exist without belonging to any snapshot.
                        b.Property<int?>("SnapshotId");

                        b.HasKey("Id");

                        // The index is unique on Path alone, so two items with the same Path
                        // cannot be stored even under different snapshots.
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

                // Both columns are optional and capped at 1000 characters. Nothing makes
                // SettingName unique, so duplicate names can be stored.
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

                // Same lookup shape as AWSDownloadProgressState, with a caller-supplied Id and a
                // required Name.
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

                // Base of the snapshot hierarchy. AWSSnapshot and SimpleFileTransferSnapshot map
                // to the same Snapshot table and differ only by their Discriminator value.
                modelBuilder.Entity("DataAccessLayer.Entities.Snapshot", b =>
                    {
                        b.Property<int>("Id")
                            .ValueGeneratedOnAdd();

                        b.Property<DateTime>("CreationDate");

                        b.Property<string>("Discriminator")
                            .IsRequired();

                        b.Property<string>("Name")
                            .HasMaxLength(1000);

                        // SnapshotLocation and SnapshotStatus are plain ints; this model ties them
                        // to no lookup entity.
                        b.Property<int>("SnapshotLocation");

                        // Optional foreign key to SnapshotSettings, backed by the
                        // IX_Snapshot_SnapshotSettingsId index that Up creates.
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

                // Base of the settings hierarchy, carrying only Id and Discriminator. Each subtype
                // adds its own columns to the same SnapshotSettings table.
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

                // Upload counterpart of DownloadJobItem, plus an UploadId string; its ranges are
                // the UploadJobItemRange rows that Up creates.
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

                // Derives from Job and adds the required DownloadSnapshotId. The AWS and
                // SimpleFileTransfer download jobs derive from it in turn, each with its own
                // discriminator value.
                modelBuilder.Entity("DataAccessLayer.Entities.DownloadJob", b =>
                    {
                        b.HasBaseType("DataAccessLayer.Entities.Job");


                        b.Property<int>("DownloadSnapshotId");

                        b.HasIndex("DownloadSnapshotId");

                        b.ToTable("DownloadJob");

                        b.HasDiscriminator().HasValue("DownloadJob");
                    });

                // Upload counterpart of DownloadJob, keyed to its snapshot through
                // UploadSnapshotId.
                modelBuilder.Entity("DataAccessLayer.Entities.UploadJob", b =>
                    {
                        b.HasBaseType("DataAccessLayer.Entities.Job");


                        b.Property<int>("UploadSnapshotId");

                        b.HasIndex("UploadSnapshotId");

                        b.ToTable("UploadJob");

                        b.HasDiscriminator().HasValue("UploadJob");
                    });

                // Adds no properties; only the discriminator value sets it apart from other
                // snapshots.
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

                // The four credential columns are required for this subtype only. Because every
                // subtype shares the table, Up creates them as nullable. Its discriminator value
                // must match the quoted string that Up writes into the copied rows.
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

                // Second settings subtype, requiring DiskMarkGuid, FileStoragePath, Login and
                // Password. The AWS columns stay null in its rows.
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

                // AWSDownloadProgressState here is an int column on the job, not a relationship to
                // the lookup entity of the same name.
                modelBuilder.Entity("DataAccessLayer.Entities.AWS.AWSDownloadJob", b =>
                    {
                        b.HasBaseType("DataAccessLayer.Entities.DownloadJob");

                        b.Property<int>("AWSDownloadProgressState");

                        b.ToTable("DownloadJob");

                        b.HasDiscriminator().HasValue("AWSDownloadJob");
                    });

                // Same pattern as AWSDownloadJob, with a SimpleFileTransferDownloadProgressState
                // int column.
                modelBuilder.Entity("DataAccessLayer.Entities.SimpleFileTransfer.SimpleFileTransferDownloadJob", b =>
                    {
                        b.HasBaseType("DataAccessLayer.Entities.DownloadJob");

                        b.Property<int>("SimpleFileTransferDownloadProgressState");

                        b.ToTable("DownloadJob");

                        b.HasDiscriminator().HasValue("SimpleFileTransferDownloadJob");
                    });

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

                // Relationship pass: calling Entity again with the same name configures the entity
                // already declared above instead of adding a new one.
                modelBuilder.Entity("DataAccessLayer.Entities.DownloadJobItem", b =>
                    {
                        // In the model, deleting a DownloadJob cascades to its DownloadJobItems,
                        // and through the next block to their ranges.
                        b.HasOne("DataAccessLayer.Entities.DownloadJob", "DownloadJob")
                            .WithMany("DownloadJobItems")
                            .HasForeignKey("DownloadJobId")
                            .OnDelete(DeleteBehavior.Cascade);

                        // Also cascades from ReplicationItem: deleting an item deletes every
                        // DownloadJobItem that refers to it. WithMany() with no name means
                        // ReplicationItem has no collection navigation back to these rows.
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

                // No OnDelete is given, so the optional SnapshotId takes EF Core's default delete
                // behaviour for optional relationships.
                modelBuilder.Entity("DataAccessLayer.Entities.ReplicationItem", b =>
                    {
                        b.HasOne("DataAccessLayer.Entities.Snapshot", "Snapshot")
                            .WithMany("ReplicationItems")
                            .HasForeignKey("SnapshotId");
                    });

                // One SnapshotSettings row can serve many snapshots, and SnapshotSettings has no
                // navigation back to them.
                modelBuilder.Entity("DataAccessLayer.Entities.Snapshot", b =>
                    {
                        b.HasOne("DataAccessLayer.Entities.SnapshotSettings", "SnapshotSettings")
                            .WithMany()
                            .HasForeignKey("SnapshotSettingsId");
                    });

                // Deleting either the ReplicationItem or the UploadJob cascades to the
                // UploadJobItem.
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

                modelBuilder.Entity("DataAccessLayer.Entities.UploadJobItemRange", b =>
                    {
                        // Matches the cascade foreign key that Up puts on the UploadJobItemRange
                        // table.
                        b.HasOne("DataAccessLayer.Entities.UploadJobItem", "UploadJobItem")
                            .WithMany("UploadJobItemRanges")
                            .HasForeignKey("UploadJobItemId")
                            .OnDelete(DeleteBehavior.Cascade);
                    });

                // Cascade chain: deleting snapshot 7 deletes every DownloadJob whose
                // DownloadSnapshotId is 7, then their DownloadJobItems, then those items'
                // DownloadJobItemRanges.
                modelBuilder.Entity("DataAccessLayer.Entities.DownloadJob", b =>
                    {
                        b.HasOne("DataAccessLayer.Entities.Snapshot", "DownloadSnapshot")
                            .WithMany()
                            .HasForeignKey("DownloadSnapshotId")
                            .OnDelete(DeleteBehavior.Cascade);
                    });

                // Same chain for uploads: snapshot, then UploadJob, then UploadJobItem, then
                // UploadJobItemRange.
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
}
#pragma warning restore 1591
