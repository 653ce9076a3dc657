/*
 * Runs the updater's Program.Main in-process against SQLite files in a temporary root made for
 * each test, and checks its exit codes: 0 on success, 1 when nothing needs updating and 2 on bad
 * input, as the asserts below expect. The constructor builds the folder layout and moves the
 * working directory into it, and Dispose moves it back. CreateDatabase points DALHelper at a new
 * current database. CreateDatabaseOfVersion101 builds on it and migrates backwards, so that an
 * update has work to do.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DataAccessLayer;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Xunit;

namespace DatabaseUpdater.Tests
{
    // Program.Main works on the static database path and the working directory: one at a time.
    [Collection("DatabaseUpdater")]
    public class DatabaseUpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root folder and
        /// database file.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "dbupdater-" + Guid.NewGuid());
        /// <summary>
        /// Captured in the field initializer, before the constructor changes the working directory,
        /// so that Dispose can return to it.
        /// </summary>
        private readonly string oldDirectory = Directory.GetCurrentDirectory();

        public DatabaseUpdaterTests()
        {
            // DatabaseUpdateManager finds the DataAccessLayer sources beside the working directory.
            Directory.CreateDirectory(Path.Combine(root, "005_DataAccessLayer", "src"));
            Directory.CreateDirectory(Path.Combine(root, "006_DatabaseUpdater"));
            // The working directory is process-wide, which is a further reason these tests run one
            // at a time.
            Directory.SetCurrentDirectory(Path.Combine(root, "006_DatabaseUpdater"));
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldDirectory);
        }

        /// <summary>A database as the service creates it: current schema and version.</summary>
        private string CreateDatabase()
        {
            var dbPath = Path.Combine(root, "CloudReplicator.db");
            // Every later DALHelper call and parameterless CloudReplicatorContext in these tests
            // relies on the file set here.
            DALHelper.InitializeDatabase(dbPath);
            DALHelper.EnsureDbIsCreated();
            return dbPath;
        }

        /// <summary>Takes a current database back to version 1.0.1 through the migrations' own Down.</summary>
        private string CreateDatabaseOfVersion101()
        {
            var dbPath = CreateDatabase();
            using (var context = new CloudReplicatorContext())
            {
                var migrations = context.Database.GetMigrations().ToList();
                var history = context.GetService<IHistoryRepository>();
                // The history table is created and every known migration is recorded as applied,
                // so the migrator treats the database as fully migrated. Migrating to
                // version101_DeleteOldTables then runs Down for each migration after it.
                context.Database.ExecuteSqlRaw(history.GetCreateScript());
                foreach (var id in migrations)
                {
                    context.Database.ExecuteSqlRaw(history.GetInsertScript(new HistoryRow(id, "8.0.0")));
                }

                // Single throws unless exactly one migration id ends with that name.
                context.GetService<IMigrator>().Migrate(migrations.Single(m => m.EndsWith("_version101_DeleteOldTables")));
            }

            // The stored version is kept apart from the migration history, so it is set by hand to
            // match the rolled-back schema.
            DALHelper.SetDatabaseVersion("1.0.1");
            return dbPath;
        }

        [Fact]
        public void UpdateAppliesPendingMigrationsAfterBackup()
        {
            var dbPath = CreateDatabaseOfVersion101();

            Assert.Equal(0, Program.Main(new[] { dbPath, "-update" }));

            Assert.Equal(DALHelper.DalVersion, DALHelper.GetDatabaseVersion());
            // The update writes its backup into a backup folder beside the database; because the
            // root is fresh, exactly one file is expected there.
            Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(dbPath), "backup")));
            using (var context = new CloudReplicatorContext())
            {
                Assert.Contains(context.Database.GetAppliedMigrations(), m => m.EndsWith("_version102"));
                // Two rows are expected in this table once the pending migrations, version102
                // among them, have run.
                Assert.Equal(2, context.WasabiDownloadProgressState.Count());
            }
        }

        [Fact]
        public void UpdateOfCurrentDatabaseSaysItIsUpToDate()
        {
            // A database created at the current version has nothing pending, and Main reports that
            // with 1.
            Assert.Equal(1, Program.Main(new[] { CreateDatabase(), "-update" }));
        }

        [Fact]
        public void AddMigrationWritesItAndRefusesAUsedNameAndRemoveMigrationTakesItBack()
        {
            var dbPath = CreateDatabase();
            var migrationsDir = Path.Combine(root, "005_DataAccessLayer", "src", "Migrations");

            // The migration source lands in 005_DataAccessLayer/src/Migrations under this test's
            // root, which is found from the working directory.
            Assert.Equal(0, Program.Main(new[] { dbPath, "-addmigration", "version103" }));
            Assert.Contains(Directory.GetFiles(migrationsDir), f => f.EndsWith("_version103.cs"));

            // version102 is already a migration name, so it is refused with 2.
            Assert.Equal(2, Program.Main(new[] { dbPath, "-addmigration", "version102" }));

            Assert.Equal(0, Program.Main(new[] { dbPath, "-removemigration" }));
        }

        [Fact]
        public void BadArgumentsFail()
        {
            var dbPath = CreateDatabase();
            // In order: no arguments, a path with no command, a file that does not exist, an
            // unknown command, and -addmigration without a name.
            Assert.Equal(2, Program.Main(new string[0]));
            Assert.Equal(2, Program.Main(new[] { dbPath }));
            Assert.Equal(2, Program.Main(new[] { Path.Combine(root, "missing.db"), "-update" }));
            Assert.Equal(2, Program.Main(new[] { dbPath, "-unknown" }));
            Assert.Equal(2, Program.Main(new[] { dbPath, "-addmigration" }));
        }

        [Fact]
        public void StoringAVersionWaitsForAReaderInsteadOfFailingAsLocked()
        {
            // The service's job threads read while others write: a write waits for the read to end.
            var dbPath = CreateDatabase();
            using (var connection = new SqliteConnection("Data Source=" + dbPath))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "SELECT * FROM Setting";
                // The open reader holds a read on the database until another thread disposes it
                // 500 ms later.
                var reader = command.ExecuteReader();
                reader.Read();
                var release = Task.Delay(500).ContinueWith(_ => reader.Dispose());
                // The test expects this write to wait for that reader rather than throw a
                // locked-database error.
                DALHelper.SetDatabaseVersion("1.0.1");
                // Ensures the reader is disposed before the connection is.
                release.Wait();
            }

            Assert.Equal(new Version(1, 0, 1), DALHelper.GetDatabaseVersion());
        }
    }
}
