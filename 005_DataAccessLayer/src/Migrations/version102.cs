/*
 * Adds per-provider download-progress state to the schema and records the model EF Core expects
 * afterwards. Up first turns enum member names into quoted SQL literals, then adds four nullable
 * int columns to Job and two nullable string columns to SnapshotSettings, creates four
 * Id/Name/Description lookup tables, and seeds each with two rows through raw SQL. Down drops the
 * four lookup tables, then the six added columns. BuildTargetModel issues no SQL; it gives EF Core
 * this migration's target model, including the single-table hierarchies that tell subclasses apart
 * by a string Discriminator column.
 */
using Common.Models.S3Compatible;
using Common.Models.ActiveScale;
using Common.Models.Cloudian;
using Common.Models.Wasabi;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DataAccessLayer.Migrations
{
    /// <summary>
    /// The Migration attribute's id string orders this migration among the others and is what EF
    /// Core records once it is applied, so changing it makes an already-migrated database treat
    /// this as a new, unapplied migration.
    /// </summary>
    [DbContext(typeof(CloudReplicatorContext))]
    [Migration("20180905083844_version102")]
    public class version102 : Migration
    {
        /// <summary>
        /// The steps must stay in this order: the literals are built first, the tables are created
        /// next, and only then can the raw INSERTs run against them, because each builder call runs
        /// in sequence.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {   
            #region Conversions
            #region Active Scale
            // Each enum name is wrapped in double quotes so it can be pasted straight into the raw
            // SQL below. For example, Unknown becomes "Unknown" (quotes included). SQLite
            // reads a double-quoted token that matches no column as a string literal, which is why
            // these values land as text.
            string insertDownloadProgressStateNotStarted = string.Format("\"{0}\"", ActiveScaleDownloadProgressState.Unknown);
            // string.Format calls ToString on the enum value, which gives the member name, so the
            // seeded text follows the enum source. Renaming a member changes what a fresh database
            // receives, while databases already migrated keep the old text.
            string insertDownloadProgressStateComplete = string.Format("\"{0}\"", ActiveScaleDownloadProgressState.RestoreFromS3);
            #endregion

            #region Cloudian
            // Same quoting as above for the Cloudian enum; the resulting names go into
            // CloudianDownloadProgressState rows 0 and 1.
            string insertCloudianDownloadProgressStateNotStarted = string.Format("\"{0}\"", CloudianDownloadProgressState.Unknown);
            string insertCloudianDownloadProgressStateComplete = string.Format("\"{0}\"", CloudianDownloadProgressState.RestoreFromS3);
            #endregion

            #region Wasabi
            // Same quoting for the Wasabi enum, feeding rows 0 and 1 of
            // WasabiDownloadProgressState.
            string insertWasabiDownloadProgressStateNotStarted = string.Format("\"{0}\"", WasabiDownloadProgressState.Unknown);
            string insertWasabiDownloadProgressStateComplete = string.Format("\"{0}\"", WasabiDownloadProgressState.RestoreFromS3);
            #endregion

            #region S3Compatible
            // Same quoting for the S3Compatible enum, feeding rows 0 and 1 of
            // S3CompatibleDownloadProgressState.
            string insertS3CompatibleDownloadProgressStateNotStarted = string.Format("\"{0}\"", S3CompatibleDownloadProgressState.Unknown);
            string insertS3CompatibleDownloadProgressStateComplete = string.Format("\"{0}\"", S3CompatibleDownloadProgressState.RestoreFromS3);
            #endregion
            #endregion

            #region Add Properties
            // Nullable, so rows already in Job get NULL in the new column and no default value is
            // needed for them.
            migrationBuilder.AddColumn<int>(
                name: "ActiveScaleDownloadProgressState",
                table: "Job",
                nullable: true);
            // One progress-state column per provider, each named like the matching lookup table
            // created below; all four are nullable ints.
            migrationBuilder.AddColumn<int>(
                name: "CloudianDownloadProgressState",
                table: "Job",
                nullable: true);
            // Same nullable int column pattern as above, for Wasabi.
            migrationBuilder.AddColumn<int>(
                name: "WasabiDownloadProgressState",
                table: "Job", 
                nullable: true);
            // Same nullable int column pattern, for S3Compatible.
            migrationBuilder.AddColumn<int>(
                name: "S3CompatibleDownloadProgressState",
                table: "Job",
                nullable: true);
            // nameof ties the column name to the property name. Renaming the property would change
            // the column this migration creates on new databases, while databases that already ran
            // it keep the old name.
            migrationBuilder.AddColumn<string>(
                name: nameof(DataAccessLayer.Entities.S3Compatible.S3CompatibleAuthSnapshotSettings.ServiceURL),
                table: "SnapshotSettings",
                nullable: true);
            // Added as a nullable string, like ServiceURL above, so existing SnapshotSettings rows
            // of every settings type stay valid.
            migrationBuilder.AddColumn<string>(
                name: nameof(DataAccessLayer.Entities.S3Compatible.S3CompatibleAuthSnapshotSettings.SignatureVersion),
                table: "SnapshotSettings",
                nullable: true);
            #endregion

            #region Add Tables
            #region Active Scale
            // The seed INSERTs below give values by position, so they depend on this column order:
            // Id, then Name, then Description. Name may be null, and Description is required. Both
            // are limited to 100 characters.
            migrationBuilder.CreateTable(
                name: "ActiveScaleDownloadProgressState",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false),
                    Name = table.Column<string>(maxLength: 100, nullable: true),
                    Description = table.Column<string>(maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    // The key name is the prefix joined to the table name, giving
                    // PK_ActiveScaleDownloadProgressState. The same pattern is used for the other
                    // three tables.
                    table.PrimaryKey("PK_" + "ActiveScaleDownloadProgressState", x => x.Id);
                });
            #endregion
            #region Cloudian
            // Same three-column shape as the ActiveScale table, so the same positional INSERT
            // works against it.
            migrationBuilder.CreateTable(
                name: "CloudianDownloadProgressState",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false),
                    Name = table.Column<string>(maxLength: 100, nullable: true),
                    Description = table.Column<string>(maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_" + "CloudianDownloadProgressState", x => x.Id);
                });
            #endregion
            #region Wasabi
            // Same shape again for Wasabi; Id is the primary key and receives the literal ids 0
            // and 1 from the seed step.
            migrationBuilder.CreateTable(
                name: "WasabiDownloadProgressState",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false),
                    Name = table.Column<string>(maxLength: 100, nullable: true),
                    Description = table.Column<string>(maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_" + "WasabiDownloadProgressState", x => x.Id);
                });
            #endregion
            #region S3Compatible
            // Same shape for S3Compatible, and it is the last table created before the seed SQL
            // runs.
            migrationBuilder.CreateTable(
                name: "S3CompatibleDownloadProgressState",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false),
                    Name = table.Column<string>(maxLength: 100, nullable: true),
                    Description = table.Column<string>(maxLength: 100, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_" + "S3CompatibleDownloadProgressState", x => x.Id);
                });
            #endregion
            #endregion

            #region Insert Data

            #region Active Scale
            // Traced for row 0: the statement becomes INSERT INTO ActiveScaleDownloadProgressState
            // VALUES(0, "", "Unknown"), so 0 fills Id, the second value fills Name and the enum
            // name fills Description. The ids 0 and 1 are literals, not the enum's numeric values.
            // Both statements go in one Sql call. A second run on the same table would fail on the
            // duplicate Id, so this relies on the table being newly created above.
            migrationBuilder.Sql("\r\n                    INSERT INTO ActiveScaleDownloadProgressState VALUES(0, \"\", " + insertDownloadProgressStateNotStarted + ");" +
                    "\r\n                    INSERT INTO ActiveScaleDownloadProgressState VALUES(1, \"\", " + insertDownloadProgressStateComplete + ");"
            );
            #endregion

            #region Cloudian
            // Same two-row seed for Cloudian. The leading line breaks and spaces are only
            // whitespace inside the SQL text.
            migrationBuilder.Sql("\r\n                        INSERT INTO CloudianDownloadProgressState VALUES(0, \"\", " + insertCloudianDownloadProgressStateNotStarted + ");" +
                        "\r\n                        INSERT INTO CloudianDownloadProgressState VALUES(1, \"\", " + insertCloudianDownloadProgressStateComplete + ");"
            );
            #endregion

            #region Wasabi
            // Same two-row seed for Wasabi, with ids 0 and 1 given literally.
            migrationBuilder.Sql("\r\n                        INSERT INTO WasabiDownloadProgressState VALUES(0, \"\", " + insertWasabiDownloadProgressStateNotStarted + ");" +
                        "\r\n                        INSERT INTO WasabiDownloadProgressState VALUES(1, \"\", " + insertWasabiDownloadProgressStateComplete + ");"
            );
            #endregion

            #region S3Compatible
            // Same two-row seed for S3Compatible; this is the final step of Up.
            migrationBuilder.Sql("\r\n                        INSERT INTO S3CompatibleDownloadProgressState VALUES(0, \"\", " + insertS3CompatibleDownloadProgressStateNotStarted + ");" +
                        "\r\n                        INSERT INTO S3CompatibleDownloadProgressState VALUES(1, \"\", " + insertS3CompatibleDownloadProgressStateComplete + ");"
            );
            #endregion
            #endregion
        }

        /// <summary>
        /// Undoes Up: the lookup tables go first, and their seeded rows go with them, so running Up
        /// again recreates and reseeds them. The added columns are dropped after that.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            #region Drop Data Base
            // No foreign keys are declared between these tables and Job in this migration, so they
            // can be dropped before the Job columns.
            migrationBuilder.DropTable(
                name: "ActiveScaleDownloadProgressState");
            migrationBuilder.DropTable(
                name: "CloudianDownloadProgressState");
            migrationBuilder.DropTable(
                name: "WasabiDownloadProgressState");
            migrationBuilder.DropTable(
                name: "S3CompatibleDownloadProgressState");
            #endregion

            #region Drop Columns
            // The names must resolve to the same strings Up used. Both sides use nameof on the
            // same properties, so they stay in step.
            migrationBuilder.DropColumn(
                name: nameof(DataAccessLayer.Entities.S3Compatible.S3CompatibleAuthSnapshotSettings.ServiceURL),
                table: "SnapshotSettings");
            migrationBuilder.DropColumn(
                name: nameof(DataAccessLayer.Entities.S3Compatible.S3CompatibleAuthSnapshotSettings.SignatureVersion),
                table: "SnapshotSettings");
            // The four Job columns are dropped in a different order than Up added them; each drop
            // is independent of the others.
            migrationBuilder.DropColumn(
                name: "CloudianDownloadProgressState",
                table: "Job");
            migrationBuilder.DropColumn(
                name: "WasabiDownloadProgressState",
                table: "Job");
            migrationBuilder.DropColumn(
                name: "ActiveScaleDownloadProgressState",
                table: "Job");
            migrationBuilder.DropColumn(
                name: "S3CompatibleDownloadProgressState",
                table: "Job");
            #endregion
        }

        /// <summary>
        /// Records the model as it stands after this migration; EF Core reads it as this
        /// migration's target model. It creates nothing in the database, so every table and column
        /// here exists only if Up or an earlier migration made it.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core product version string the snapshot was built with.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.0.1-rtm-125");

            // Entities are named by string rather than by CLR type, so this snapshot does not
            // depend on the entity classes existing in their current form. Here Name is required
            // and Description is optional.
            modelBuilder.Entity("DataAccessLayer.Entities.ActiveScale.ActiveScaleDownloadProgressState", b =>
                {
                    b.Property<int>("Id");

                    b.Property<string>("Description")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    b.ToTable("ActiveScaleDownloadProgressState");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.S3Compatible.S3CompatibleDownloadProgressState", b =>
                {
                    b.Property<int>("Id");

                    b.Property<string>("Description")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    b.ToTable("ActiveScaleDownloadProgressState");
                });

            // Cloudian lookup entity, mapped the same way by string name onto its own table.
            modelBuilder.Entity("DataAccessLayer.Entities.Cloudian.CloudianDownloadProgressState", b =>
                {
                    b.Property<int>("Id");

                    b.Property<string>("Description")
                        .HasMaxLength(100);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    b.ToTable("CloudianDownloadProgressState");
                });

            // Every Snapshot subtype is stored in the one Snapshot table. EF Core writes the
            // HasValue string into Discriminator on insert and uses it on read to pick the class;
            // for example, an AWSSnapshot row stores "AWSSnapshot".
            modelBuilder.Entity<DataAccessLayer.Entities.Snapshot>()
                .ToTable("Snapshot")
                .HasDiscriminator<string>("Discriminator")
                .HasValue<DataAccessLayer.Entities.ActiveScale.ActiveScaleSnapshot>("ActiveScaleSnapshot")
                .HasValue<DataAccessLayer.Entities.Cloudian.CloudianSnapshot>("CloudianSnapshot")
                .HasValue<DataAccessLayer.Entities.Wasabi.WasabiSnapshot>("WasabiSnapshot")
                .HasValue<DataAccessLayer.Entities.AWS.AWSSnapshot>("AWSSnapshot")
                .HasValue<DataAccessLayer.Entities.S3Compatible.S3CompatibleSnapshot>("S3CompatibleSnapshot");

            // Same single-table scheme for download jobs: all five provider subclasses share
            // DownloadJob, told apart by the Discriminator string.
            modelBuilder.Entity<DataAccessLayer.Entities.DownloadJob>()
                .ToTable("DownloadJob")
                .HasDiscriminator<string>("Discriminator")
                .HasValue<DataAccessLayer.Entities.ActiveScale.ActiveScaleDownloadJob>("ActiveScaleDownloadJob")
                .HasValue<DataAccessLayer.Entities.Cloudian.CloudianDownloadJob>("CloudianDownloadJob")
                .HasValue<DataAccessLayer.Entities.Wasabi.WasabiDownloadJob>("WasabiDownloadJob")
                .HasValue<DataAccessLayer.Entities.AWS.AWSDownloadJob>("AWSDownloadJob")
                .HasValue<DataAccessLayer.Entities.S3Compatible.S3CompatibleDownloadJob>("S3CompatibleDownloadJob");

            // Same scheme for upload jobs in the UploadJob table, with one discriminator value per
            // provider subclass.
            modelBuilder.Entity<DataAccessLayer.Entities.UploadJob>()
                .ToTable("UploadJob")
                .HasDiscriminator<string>("Discriminator")
                .HasValue<DataAccessLayer.Entities.ActiveScale.ActiveScaleUploadJob>("ActiveScaleUploadJob")
                .HasValue<DataAccessLayer.Entities.Cloudian.CloudianUploadJob>("CloudianUploadJob")
                .HasValue<DataAccessLayer.Entities.Wasabi.WasabiUploadJob>("WasabiUploadJob")
                .HasValue<DataAccessLayer.Entities.AWS.AWSUploadJob>("AWSUploadJob")
                .HasValue<DataAccessLayer.Entities.S3Compatible.S3CompatibleUploadJob>("S3CompatibleUploadJob");

            // Settings subclasses share SnapshotSettings. The ServiceURL and SignatureVersion
            // columns that Up adds belong to this table.
            modelBuilder.Entity<DataAccessLayer.Entities.SnapshotSettings>()
                .ToTable("SnapshotSettings")
                .HasDiscriminator<string>("Discriminator")
                .HasValue<DataAccessLayer.Entities.ActiveScale.ActiveScaleAuthSnapshotSettings>("ActiveScaleAuthSnapshotSettings")
                .HasValue<DataAccessLayer.Entities.Cloudian.CloudianAuthSnapshotSettings>("CloudianAuthSnapshotSettings")
                .HasValue<DataAccessLayer.Entities.Wasabi.WasabiAuthSnapshotSettings>("WasabiAuthSnapshotSettings")
                .HasValue<DataAccessLayer.Entities.AWS.AWSAuthSnapshotSettings>("AWSAuthSnapshotSettings")
                .HasValue<DataAccessLayer.Entities.S3Compatible.S3CompatibleAuthSnapshotSettings>("S3CompatibleAuthSnapshotSettings");

            // Each derived type names its base and repeats the base's table, which is what keeps
            // it in the shared Snapshot table rather than a table of its own.
            modelBuilder.Entity("DataAccessLayer.Entities.ActiveScale.ActiveScaleSnapshot", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Snapshot");

                    b.ToTable("Snapshot");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.S3Compatible.S3CompatibleSnapshot", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Snapshot");

                    b.ToTable("Snapshot");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.AWS.AWSSnapshot", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Snapshot");

                    b.ToTable("Snapshot");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.Cloudian.CloudianSnapshot", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Snapshot");

                    b.ToTable("Snapshot");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.Wasabi.WasabiSnapshot", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.Snapshot");

                    b.ToTable("Snapshot");
                });

            // HasColumnName pins each property to one fixed column name. As a result, the
            // same-named properties of the four sibling settings types all map to the same columns
            // of SnapshotSettings rather than to separate ones.
            modelBuilder.Entity("DataAccessLayer.Entities.ActiveScale.ActiveScaleAuthSnapshotSettings", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.SnapshotSettings");

                    b.Property<string>("AccessKey")
                        .IsRequired()
                        .HasColumnName("AccessKey");

                    b.Property<string>("BucketName")
                        .IsRequired()
                        .HasColumnName("BucketName");

                    b.Property<string>("LoginRegion")
                        .IsRequired()
                        .HasColumnName("LoginRegion");

                    b.Property<string>("SecretKey")
                        .IsRequired()
                        .HasColumnName("SecretKey");

                    // ServiceURL and SignatureVersion are marked required here, but Up adds both
                    // columns with nullable: true, so the table itself accepts rows without them.
                    b.Property<string>("ServiceURL")
                        .IsRequired()
                        .HasColumnName("ServiceURL");

                    b.Property<string>("SignatureVersion")
                        .IsRequired()
                        .HasColumnName("SignatureVersion");

                    b.ToTable("SnapshotSettings");
                });

            // Cloudian settings use the same six pinned column names as ActiveScale, so both types
            // read and write the same columns.
            modelBuilder.Entity("DataAccessLayer.Entities.Cloudian.CloudianAuthSnapshotSettings", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.SnapshotSettings");

                    b.Property<string>("AccessKey")
                        .IsRequired()
                        .HasColumnName("AccessKey");

                    b.Property<string>("BucketName")
                        .IsRequired()
                        .HasColumnName("BucketName");

                    b.Property<string>("LoginRegion")
                        .IsRequired()
                        .HasColumnName("LoginRegion");

                    b.Property<string>("SecretKey")
                        .IsRequired()
                        .HasColumnName("SecretKey");

                    b.Property<string>("ServiceURL")
                        .IsRequired()
                        .HasColumnName("ServiceURL");

                    b.Property<string>("SignatureVersion")
                        .IsRequired()
                        .HasColumnName("SignatureVersion");

                    b.ToTable("SnapshotSettings");
                });

            // Wasabi settings follow the same pinned mapping onto the shared SnapshotSettings
            // columns.
            modelBuilder.Entity("DataAccessLayer.Entities.Wasabi.WasabiAuthSnapshotSettings", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.SnapshotSettings");

                    b.Property<string>("AccessKey")
                        .IsRequired()
                        .HasColumnName("AccessKey");

                    b.Property<string>("BucketName")
                        .IsRequired()
                        .HasColumnName("BucketName");

                    b.Property<string>("LoginRegion")
                        .IsRequired()
                        .HasColumnName("LoginRegion");

                    b.Property<string>("SecretKey")
                        .IsRequired()
                        .HasColumnName("SecretKey");

                    b.Property<string>("ServiceURL")
                        .IsRequired()
                        .HasColumnName("ServiceURL");

                    b.Property<string>("SignatureVersion")
                        .IsRequired()
                        .HasColumnName("SignatureVersion");

                    b.ToTable("SnapshotSettings");
                });

            // The S3Compatible settings entity owns the two properties whose names Up and Down
            // take through nameof.
            modelBuilder.Entity("DataAccessLayer.Entities.S3Compatible.S3CompatibleAuthSnapshotSettings", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.SnapshotSettings");

                    b.Property<string>("AccessKey")
                        .IsRequired()
                        .HasColumnName("AccessKey");

                    b.Property<string>("BucketName")
                        .IsRequired()
                        .HasColumnName("BucketName");

                    b.Property<string>("LoginRegion")
                        .IsRequired()
                        .HasColumnName("LoginRegion");

                    b.Property<string>("SecretKey")
                        .IsRequired()
                        .HasColumnName("SecretKey");

                    b.Property<string>("ServiceURL")
                        .IsRequired()
                        .HasColumnName("ServiceURL");

                    b.Property<string>("SignatureVersion")
                        .IsRequired()
                        .HasColumnName("SignatureVersion");

                    b.ToTable("SnapshotSettings");
                });

            // No column name is set here, so the column takes the property name,
            // DownloadProgressState, unlike the Cloudian and Wasabi mappings below.
            modelBuilder.Entity("DataAccessLayer.Entities.ActiveScale.ActiveScaleDownloadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.DownloadJob");

                    b.Property<int>("DownloadProgressState");

                    b.ToTable("DownloadJob");

                    // Repeats, on the derived type, the discriminator value already given at the
                    // DownloadJob hierarchy above.
                    b.HasDiscriminator().HasValue("ActiveScaleDownloadJob");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.S3Compatible.S3CompatibleDownloadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.DownloadJob");

                    // As with ActiveScale, no column name is set, so this property also maps by
                    // its own name.
                    b.Property<int>("DownloadProgressState");

                    b.ToTable("DownloadJob");

                    b.HasDiscriminator().HasValue("S3CompatibleDownloadJob");
                });

            // The column name here matches the provider-prefixed name used for the Job column that
            // Up adds.
            modelBuilder.Entity("DataAccessLayer.Entities.Cloudian.CloudianDownloadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.DownloadJob");

                    b.Property<int>("DownloadProgressState")
                        .HasColumnName("CloudianDownloadProgressState");

                    b.ToTable("DownloadJob");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.Wasabi.WasabiDownloadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.DownloadJob");

                    // Mapped to WasabiDownloadProgressState, the same name as the Wasabi column
                    // and lookup table that Up creates.
                    b.Property<int>("DownloadProgressState")
                        .HasColumnName("WasabiDownloadProgressState");

                    b.ToTable("DownloadJob");
                });

            // Upload job subclasses add no properties; rows differ only in the Discriminator value
            // set at the UploadJob hierarchy.
            modelBuilder.Entity("DataAccessLayer.Entities.ActiveScale.ActiveScaleUploadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.UploadJob");

                    b.ToTable("UploadJob");
                });

            // Same mapping as ActiveScaleUploadJob: base type UploadJob and the shared UploadJob
            // table.
            modelBuilder.Entity("DataAccessLayer.Entities.S3Compatible.S3CompatibleUploadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.UploadJob");

                    b.ToTable("UploadJob");
                });

            modelBuilder.Entity("DataAccessLayer.Entities.Cloudian.CloudianUploadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.UploadJob");

                    b.ToTable("UploadJob");
                });

            // This is the last entity in the snapshot, and it is mapped the same way as the other
            // upload job subclasses.
            modelBuilder.Entity("DataAccessLayer.Entities.Wasabi.WasabiUploadJob", b =>
                {
                    b.HasBaseType("DataAccessLayer.Entities.UploadJob");

                    b.ToTable("UploadJob");
                });
        }
    }
}
