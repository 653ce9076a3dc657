/*
 * Upgrades the SQLite schema to version 1.0.1, but only when DALHelper reports an older database
 * version. It drops the Snapshot and Job tables through DALHelper, then records EF Core operations
 * that recreate both tables, copy rows from Snapshot_old, Job_old and DownloadProgressState, and
 * seed the BackBlaze, Azure and access-tier lookup tables. The DALHelper calls return a result
 * code inside Up, whereas every migrationBuilder call only records an operation that EF Core runs
 * after Up returns. Down records nothing. BuildTargetModel describes the entity model as it stands
 * after this migration.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using DataAccessLayer;
using DataAccessLayer.Enums;


namespace DataAccessLayer.Migrations
{
    /// <summary>
    /// EF Core binds the migration to CloudReplicatorContext through the first attribute and orders
    /// it among the other migrations by the id string in the second.
    /// </summary>
    [DbContext(typeof(CloudReplicatorContext))]
    [Migration("20170824152308_version101_InsertData")]
    public class version101_InsertData : Migration
    {
        /// <summary>
        /// Gate checked at the start of Up. A database at 1.0.0 satisfies the test and is upgraded;
        /// a database already at 1.0.1 or later gets no drops, copies or seeds.
        /// </summary>
        private Version currentMigrationVersion = new Version(1, 0, 1);

        /// <summary>
        /// Steps run in a fixed order: drop, recreate Snapshot, recreate Job, copy snapshots, copy
        /// jobs, then seed. Each copy needs its target table to exist, and the Job copy needs the
        /// Snapshot rows it references.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // When this test fails, the method returns without touching DALHelper or recording any
            // operation.
            if (DALHelper.GetDatabaseVersion() < currentMigrationVersion)
            {
                // The verbatim literal turns each doubled quote into a single quote character, so
                // the value carries its own double quotes and can be spliced straight into the SQL
                // text below. For example, the first one becomes the word AWSSnapshot wrapped in
                // double quotes.
                String aWSSnapshotDiscriminatorValue = @"""AWSSnapshot""";
                String downloadJobDiscriminatorValue = @"""DownloadJob""";
                String uploadJobDiscriminatorValue = @"""UploadJob""";
                String aWSUploadJobDiscriminatorValue = @"""AWSUploadJob""";
                String aWSDownloadJobDiscriminatorValue = @"""AWSDownloadJob""";

                // Interpolating an enum member writes its member name, not its number, so the
                // seeded Name text follows the enum names. Renaming a member in Common.Models
                // changes what this migration writes.
                String backBlazeDownloadProgressStateValueDownloadKeysExecuted = $@"""{Common.Models.BackBlaze.BackBlazeDownloadProgressState.Unknown}""";
                String backBlazeDownloadProgressStateValueDownloadDataExecuted = $@"""{Common.Models.BackBlaze.BackBlazeDownloadProgressState.RestoreFromB2}""";


                // The seeded ids 0 to 3 below are hard-coded in the order these four variables are
                // used. They are not taken from the enum's numeric values.
                String azureDownloadProgressStateValueDownloadKeysExecuted = $@"""{Common.Models.Azure.AzureDownloadProgressState.Unknown}""";
                String azureDownloadProgressStateValueSetHotAccessTierToArchivedBlobsExecuted = $@"""{Common.Models.Azure.AzureDownloadProgressState.RestoreFromAzure}""";
                String azureDownloadProgressStateValueSetCoolAccessTierToArchivedBlobsExecuted = $@"""{Common.Models.Azure.AzureDownloadProgressState.RequestedFromArchive}""";
                String azureDownloadProgressStateValueDownloadDataExecuted = $@"""{Common.Models.Azure.AzureDownloadProgressState.RequestedFromCool}""";

                // Same quoting scheme for the access-tier names. These fill rows 0 to 3 of
                // AzureAccessTierLocation in the order None, Hot, Cool, Archive.
                String azureAccessTierLocationValueNone = $@"""{AzureAccessTierLocationEnum.None}""";
                String azureAccessTierLocationValueHot = $@"""{AzureAccessTierLocationEnum.Hot}""";
                String azureAccessTierLocationValueCool = $@"""{AzureAccessTierLocationEnum.Cool}""";
                String azureAccessTierLocationValueArchive = $@"""{AzureAccessTierLocationEnum.Archive}""";

                // Covers the DALHelper drops and the recording of the later operations. Errors
                // raised when EF Core later runs the recorded SQL happen after Up has returned,
                // outside this block.
                try
                {
                    // Both start at zero so the catch below prints a code only for a command that
                    // had already returned a nonzero value before the exception.
                    Int32 executeSqlCommandResultSnapshot = default(Int32);
                    Int32 executeSqlCommandResultJob = default(Int32);
                    try
                    {
                        // Foreign-key enforcement is switched off around the drop because, with
                        // enforcement on, SQLite treats DROP TABLE as a delete of every row and
                        // fails if another table still references them. It is switched back on in
                        // the same command string.
                        executeSqlCommandResultSnapshot = DALHelper.ExecuteSqlCommand("PRAGMA foreign_keys=OFF;DROP TABLE Snapshot;PRAGMA foreign_keys=ON;");
                        // Runs only if the Snapshot drop did not throw, since both commands share
                        // one try block.
                        executeSqlCommandResultJob = DALHelper.ExecuteSqlCommand("PRAGMA foreign_keys=OFF;DROP TABLE Job;PRAGMA foreign_keys=ON;");
                    }
                    catch (Exception)
                    {

                        // If the Snapshot drop is the command that throws, its variable is still
                        // zero and no line is printed for it. A code appears only for a drop that
                        // completed first.
                        if (executeSqlCommandResultSnapshot != default(Int32))
                        {
                            Console.WriteLine($"Drop Snapshot table command execution failed with code: {executeSqlCommandResultSnapshot}");
                        }

                        if (executeSqlCommandResultJob != default(Int32))
                        {
                            Console.WriteLine($"Drop Job table command execution failed with code: {executeSqlCommandResultJob}");
                        }

                        // A bare throw keeps the original stack trace. The outer catch then logs
                        // the same exception again before rethrowing it to EF Core.
                        throw;
                    }

                    // Written as raw SQL so the foreign key to SnapshotSettings gets ON DELETE
                    // RESTRICT: a settings row cannot be deleted while any snapshot points at it.
                    // SnapshotSettingsId is nullable, so a snapshot may exist without settings.
                    migrationBuilder.Sql(@"
                CREATE TABLE Snapshot(
                  Id INTEGER NOT NULL CONSTRAINT PK_Snapshot PRIMARY KEY AUTOINCREMENT,
                  CreationDate TEXT NOT NULL,
                  Discriminator TEXT NOT NULL,
                  Name TEXT,
                  SnapshotLocation INTEGER NOT NULL,
                  SnapshotSettingsId INTEGER,
                  SnapshotStatus INTEGER NOT NULL,
                  CONSTRAINT FK_Snapshot_SnapshotSettings_SnapshotSettingsId FOREIGN KEY(SnapshotSettingsId) REFERENCES SnapshotSettings(Id) ON DELETE RESTRICT);
              ");

                    // Holds every job kind in one table. The provider-specific progress-state
                    // columns and both snapshot ids are nullable, so a row of one kind can leave
                    // the other kinds' columns empty.
                    migrationBuilder.CreateTable(
                        name: "Job",
                        columns: table => new
                        {
                            Id = table.Column<int>(nullable: false)
                                .Annotation("Sqlite:Autoincrement", true),
                            Discriminator = table.Column<string>(nullable: false),
                            ErrorMessage = table.Column<string>(nullable: true),
                            Name = table.Column<string>(maxLength: 1000, nullable: false),
                            Progress = table.Column<double>(nullable: false),
                            Status = table.Column<int>(nullable: false),
                            DownloadSnapshotId = table.Column<int>(nullable: true),
                            UploadSnapshotId = table.Column<int>(nullable: true),
                            AWSDownloadProgressState = table.Column<int>(nullable: true),
                            AzureDownloadProgressState = table.Column<int>(nullable: true),
                            BackBlazeDownloadProgressState = table.Column<int>(nullable: true),
                            SimpleFileTransferDownloadProgressState = table.Column<int>(nullable: true)
                        },
                        constraints: table =>
                        {
                            // With the Sqlite:Autoincrement annotation, SQLite creates Id as
                            // AUTOINCREMENT, so ids of deleted jobs are not handed out again.
                            table.PrimaryKey("PK_Job", x => x.Id);
                            // Deleting a snapshot also deletes every job that downloads it.
                            table.ForeignKey(
                                name: "FK_Job_Snapshot_DownloadSnapshotId",
                                column: x => x.DownloadSnapshotId,
                                principalTable: "Snapshot",
                                principalColumn: "Id",
                                onDelete: ReferentialAction.Cascade);
                            // Deleting a snapshot also deletes every job that uploads it, so a
                            // snapshot used in both directions removes jobs of both kinds.
                            table.ForeignKey(
                                name: "FK_Job_Snapshot_UploadSnapshotId",
                                column: x => x.UploadSnapshotId,
                                principalTable: "Snapshot",
                                principalColumn: "Id",
                                onDelete: ReferentialAction.Cascade);
                        });


                    // Copies every Snapshot_old row with its Id unchanged and stamps every row
                    // with the AWSSnapshot discriminator. The old AWSAuthSettingsId becomes
                    // SnapshotSettingsId. Keeping the Ids lets the copied jobs below keep pointing
                    // at the same snapshots. The second statement moves every
                    // DownloadProgressState row, Id included, into AWSDownloadProgressState.
                    migrationBuilder.Sql($@"
                                    INSERT INTO Snapshot 
                                         (
                                              Id,
                                              CreationDate,
                                              Discriminator,
                                              Name,
                                              SnapshotLocation,
                                              SnapshotSettingsId,
                                              SnapshotStatus                        
                                          )
                                          SELECT Id,
                                                 CreationDate,
                                                 {aWSSnapshotDiscriminatorValue},                               
                                                 Name,
                                                 SnapshotLocation,
                                                 AWSAuthSettingsId,
                                                 SnapshotStatus
                                          FROM Snapshot_old;

                                                    INSERT INTO AWSDownloadProgressState 
                                          (
                                              Id,
                                              Description,                                          
                                              Name                                                            
                                          )
                                          SELECT Id,
                                                 Description,                                                                            
                                                 Name                                                
                                          FROM DownloadProgressState;");

                    // The old DownloadProgressState column becomes AWSDownloadProgressState, and
                    // the Azure, BackBlaze and SimpleFileTransfer state columns stay NULL. The
                    // CASE maps UploadJob to AWSUploadJob and DownloadJob to AWSDownloadJob. Any
                    // other old value yields NULL, which the NOT NULL Discriminator column
                    // rejects, so the insert fails.
                    migrationBuilder.Sql($@"
                                INSERT INTO Job 
                                     (
                                      Id,              
                                      ErrorMessage,
                                      Name,
                                      Progress,
                                      Status,
                                      DownloadSnapshotId,
                                      UploadSnapshotId,
                                      AWSDownloadProgressState,
                                      Discriminator                                 
                                       )
                                      SELECT Id,                         
                                      ErrorMessage,
                                      Name,
                                      Progress,
                                      Status,
                                      DownloadSnapshotId,
                                      UploadSnapshotId,
                                      DownloadProgressState,
                                      CASE Discriminator
                                        WHEN {uploadJobDiscriminatorValue} THEN {aWSUploadJobDiscriminatorValue}
                                        WHEN {downloadJobDiscriminatorValue} THEN {aWSDownloadJobDiscriminatorValue}
                                        END Discriminator
                                 FROM Job_old;");

                    // The positional VALUES lists give, in order, a fixed id, an empty quoted
                    // second value and the quoted enum name, so they depend on the table's column
                    // order. Id 0 gets Unknown and id 1 gets RestoreFromB2.
                    migrationBuilder.Sql($@"
                    INSERT INTO BackBlazeDownloadProgressState VALUES(0, """", {backBlazeDownloadProgressStateValueDownloadKeysExecuted});
                    INSERT INTO BackBlazeDownloadProgressState VALUES(1, """", {backBlazeDownloadProgressStateValueDownloadDataExecuted});");


                    // Four rows with ids 0 to 3, holding the Unknown, RestoreFromAzure,
                    // RequestedFromArchive and RequestedFromCool names in that order.
                    migrationBuilder.Sql($@"
                    INSERT INTO AzureDownloadProgressState VALUES(0, """", {azureDownloadProgressStateValueDownloadKeysExecuted});
                    INSERT INTO AzureDownloadProgressState VALUES(1, """", {azureDownloadProgressStateValueSetHotAccessTierToArchivedBlobsExecuted});
                    INSERT INTO AzureDownloadProgressState VALUES(2, """", {azureDownloadProgressStateValueSetCoolAccessTierToArchivedBlobsExecuted});
                    INSERT INTO AzureDownloadProgressState VALUES(3, """", {azureDownloadProgressStateValueDownloadDataExecuted});");

                    // Four tier rows: 0 None, 1 Hot, 2 Cool, 3 Archive. The second value of each
                    // row is the same empty quoted value used in the other seeds.
                    migrationBuilder.Sql($@"
                    INSERT INTO AzureAccessTierLocation VALUES(0, """", {azureAccessTierLocationValueNone});
                    INSERT INTO AzureAccessTierLocation VALUES(1, """", {azureAccessTierLocationValueHot});
                    INSERT INTO AzureAccessTierLocation VALUES(2, """", {azureAccessTierLocationValueCool});
                    INSERT INTO AzureAccessTierLocation VALUES(3, """", {azureAccessTierLocationValueArchive});");
                }
                catch (System.Exception e)
                {
                    // Writes the whole exception, stack trace included, to the console. The
                    // rethrow then lets EF Core stop applying migrations.
                    Console.WriteLine(e);
                    throw;
                }
            }

        }

        /// <summary>
        /// Reverting this migration runs nothing, so the recreated tables, copied rows and seeded
        /// lookup rows stay in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }

        /// <summary>
        /// Entities are named by strings rather than CLR types, so this description stays the same
        /// if the entity classes change later. It only builds metadata and issues no SQL.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Marks the tooling version this model was produced with.
            modelBuilder
                .HasAnnotation("ProductVersion", "1.0.1");

            // Lookup entity with the same shape as the other state tables. Id has no
            // ValueGeneratedOnAdd, so keys are supplied explicitly, matching the copy that keeps
            // the old Ids. Name is required and both text fields are capped at 100.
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

            // One row per replication item inside a download job, tracking chunk size and progress
            // in bytes and percent. Both foreign keys are indexed.
            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJobItem", b =>
                {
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

            // One byte range of a download item, given by Start, Length and PartNumber as 64-bit
            // values so offsets past 2 GB fit.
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

            // Base of the job hierarchy, stored in the Job table with a Discriminator column that
            // EF Core uses to pick the CLR type for each row.
            modelBuilder.Entity("DataAccessLayer.Entities.Job", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Discriminator")
                        .IsRequired();

                    b.Property<string>("ErrorMessage");

                    // Capped at 1000 characters, matching maxLength 1000 in the CreateTable call.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(1000);

                    b.Property<double>("Progress");

                    b.Property<int>("Status");

                    b.HasKey("Id");

                    b.ToTable("Job");

                    // Rows whose Discriminator is Job materialise as plain Job. The migrated rows
                    // instead carry AWSUploadJob or AWSDownloadJob.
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

            // A file tracked for replication, with its location code, path and size. SnapshotId is
            // nullable, so an item may belong to no snapshot.
            modelBuilder.Entity("DataAccessLayer.Entities.ReplicationItem", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("Location");

                    b.Property<string>("Path")
                        .IsRequired()
                        .HasMaxLength(1000);

                    b.Property<long>("Size");

                    b.Property<int?>("SnapshotId");

                    b.HasKey("Id");

                    // The unique index lets no two replication items share a path, across all
                    // snapshots.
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

            // Name and value pairs, each capped at 1000 characters and both optional.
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

            // Base of the snapshot hierarchy. CreationDate is a DateTime here but is stored in the
            // TEXT column created by the raw SQL above.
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

                    // Nullable, matching the nullable SnapshotSettingsId column in the CREATE
                    // TABLE statement.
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

            // Base of the settings hierarchy with only Id and Discriminator. The AWS and
            // SimpleFileTransfer subtypes below add their columns to this same table.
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

            // Download jobs add a DownloadSnapshotId. In the model it is a non-nullable int, while
            // the Job table created above allows NULL there.
            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Job");

                    b.Property<int>("DownloadSnapshotId");

                    b.HasIndex("DownloadSnapshotId");

                    b.ToTable("DownloadJob");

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

            // The value AWSSnapshot must match the discriminator text written by the Snapshot copy
            // in Up. Otherwise EF Core would not read the copied rows back as AWSSnapshot.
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

            // AWS credentials and bucket details share the SnapshotSettings table with the other
            // settings subtypes. All four fields are required.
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

            // Disk mark, storage path, login and password, all required, stored in the shared
            // SnapshotSettings table.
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

            // AWSDownloadJob matches the value the CASE in Up assigns to old download jobs. Its
            // state column receives the old DownloadProgressState values.
            modelBuilder.Entity("DataAccessLayer.Entities.AWS.AWSDownloadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.DownloadJob");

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

            // AWSUploadJob matches the value the CASE in Up assigns to old upload jobs.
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

            // The relationship section reopens entities configured above. Each repeated Entity
            // call adds to the same entity rather than replacing it.
            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJobItem", b =>
                {
                    // Deleting a download job deletes its items, and through the range
                    // relationship below, their ranges too.
                    b.HasOne("DataAccessLayer.Entities.DownloadJob", "DownloadJob")
                        .WithMany("DownloadJobItems")
                        .HasForeignKey("DownloadJobId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // WithMany() with no argument gives ReplicationItem no collection of download
                    // items. Deleting a replication item still deletes the download items that
                    // point at it.
                    b.HasOne("DataAccessLayer.Entities.ReplicationItem", "ReplicationItem")
                        .WithMany()
                        .HasForeignKey("ReplicationItemId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJobItemRange", b =>
                {
                    // Completes the cascade chain from a download job through its items to their
                    // byte ranges.
                    b.HasOne("DataAccessLayer.Entities.DownloadJobItem", "DownloadJobItem")
                        .WithMany("DownloadJobItemRanges")
                        .HasForeignKey("DownloadJobItemId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("DataAccessLayer.Entities.ReplicationItem", b =>
                {
                    // Optional link from an item to its snapshot through the nullable SnapshotId.
                    // No delete behaviour is set here.
                    b.HasOne("DataAccessLayer.Entities.Snapshot", "Snapshot")
                        .WithMany("ReplicationItems")
                        .HasForeignKey("SnapshotId");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.Snapshot", b =>
                {
                    // Optional link to settings with no navigation back from SnapshotSettings.
                    b.HasOne("DataAccessLayer.Entities.SnapshotSettings", "SnapshotSettings")
                        .WithMany()
                        .HasForeignKey("SnapshotSettingsId");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.UploadJobItem", b =>
                {
                    // Deleting a replication item deletes the upload items that refer to it,
                    // mirroring the download side.
                    b.HasOne("DataAccessLayer.Entities.ReplicationItem", "ReplicationItem")
                        .WithMany()
                        .HasForeignKey("ReplicationItemId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting an upload job deletes its items, and through the next relationship,
                    // their ranges.
                    b.HasOne("DataAccessLayer.Entities.UploadJob", "UploadJob")
                        .WithMany("UploadJobItems")
                        .HasForeignKey("UploadJobId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("DataAccessLayer.Entities.UploadJobItemRange", b =>
                {
                    b.HasOne("DataAccessLayer.Entities.UploadJobItem", "UploadJobItem")
                        .WithMany("UploadJobItemRanges")
                        .HasForeignKey("UploadJobItemId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Cascade matches FK_Job_Snapshot_DownloadSnapshotId in the CreateTable call in Up.
            modelBuilder.Entity("DataAccessLayer.Entities.DownloadJob", b =>
                {
                    b.HasOne("DataAccessLayer.Entities.Snapshot", "DownloadSnapshot")
                        .WithMany()
                        .HasForeignKey("DownloadSnapshotId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Cascade matches FK_Job_Snapshot_UploadSnapshotId in the CreateTable call in Up.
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
