/*
 * Manages Entity Framework Core migrations for CloudReplicatorContext: it reads applied and
 * defined migrations through a short-lived context, and it drives EF Core's design-time
 * MigrationsOperations to move the database to a named migration, add a new migration or remove
 * the last one, with DatabaseUpdater loaded as the startup assembly and DataAccessLayer as the
 * migrations assembly. Every MigrationsOperations instance shares the logger, the args array and,
 * when adding or removing, the dalDirectory computed once in the constructor, so migration files
 * land in that project folder. It also copies the database file into a backup folder beside it.
 */
using Common.Helpers;
using Common.Interfaces;
using DataAccessLayer;
using DataAccessLayer.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Design.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DatabaseUpdater
{
    public class DatabaseUpdateManager : IMigrationManager
    {
        private ILog logger;

        private string dalDirectory = string.Empty;

        /// <summary>
        /// Passed unchanged to every MigrationsOperations instance as its design-time arguments.
        /// </summary>
        private string[] args = new[] { string.Empty };

        private const string BackupFolderName = "backup";

        public DatabaseUpdateManager(ILog logger)
        {
            this.logger = logger;

            var parentDir = FileHelper.GetDirectoryParentPath(FileHelper.GetCurrentDirectory());
            // The DataAccessLayer sources (005_DataAccessLayer/src) are taken from the working directory's parent, so adding
            // or removing a migration writes files into that project folder.
            dalDirectory = FileHelper.Combine(parentDir, "005_DataAccessLayer", "src");
        }

        public IEnumerable<string> GetAppliedMigrations()
        {
            using (var db = new CloudReplicatorContext())
            {
                var migrations = db.Database.GetAppliedMigrations();
                logger.LogInfo($"Applied migrations: {migrations.IEnumerableToString(", ")}");

                return migrations;
            }
        }

        public IEnumerable<string> GetAppliedMigrationsNames()
        {
            var migrationsNames = new List<string>();
            var migrations = GetAppliedMigrations();
            foreach (var migration in migrations)
            {
                // Migration IDs have the form timestamp_Name, so keeping the text after the first
                // underscore turns "<timestamp>_AddUsers" into "AddUsers"; an ID without an
                // underscore gives IndexOf -1, so Substring(0) keeps the whole ID.
                migrationsNames.Add(migration.Substring(migration.IndexOf('_') + 1));
            }

            return migrationsNames;
        }

        public IEnumerable<string> GetAllMigrations()
        {
            using (var db = new CloudReplicatorContext())
            {
                // GetMigrations lists every migration defined in the assembly, applied or not; the
                // log line is written only when that list is non-empty.
                var migrations = db.Database.GetMigrations();
                if (migrations.Any())
                {
                    logger.LogInfo($"Applied migrations: {migrations.IEnumerableToString(", ")}");
                }

                return migrations;
            }
        }

        public void UpdateDatabaseToVersion(string targetVersion)
        {
            var startupAssembly = Assembly.Load(new AssemblyName("DatabaseUpdater"));
            var projectAssembly = Assembly.Load(new AssemblyName("DataAccessLayer"));

            var baseDir = AppContext.BaseDirectory;
            var executeDir = FileHelper.GetCurrentDirectory();

            OperationReporter operReporter = new OperationReporter(new OperationReportHandler());
            // Unlike adding and removing, the project directory here is the working directory,
            // because an update writes no migration source files.
            MigrationsOperations ops = new MigrationsOperations(
                reporter: operReporter,
                assembly: projectAssembly,
                startupAssembly: startupAssembly,
                projectDir: executeDir,
                rootNamespace: "DataAccessLayer",
                language: null,
                nullable: false,
                args: args);

            ops.GetMigrations(null, null, true);
            // Moves the database to the migration named by targetVersion, applying or reverting
            // migrations as EF Core needs, with the context picked by its class name.
            ops.UpdateDatabase(targetVersion, null, typeof(CloudReplicatorContext).Name);
            Console.WriteLine($"Database updated to target version '{targetVersion}' successfully");
        }

        public void AddMigration(string migrationName)
        {
            var startupAssembly = Assembly.Load(new AssemblyName("DatabaseUpdater"));
            var projectAssembly = Assembly.Load(new AssemblyName("DataAccessLayer"));

            var baseDir = AppContext.BaseDirectory;

            OperationReporter operReporter = new OperationReporter(new OperationReportHandler());
            var ops = new MigrationsOperations(
                reporter: operReporter,
                assembly: projectAssembly,
                startupAssembly: startupAssembly,
                projectDir: dalDirectory,
                rootNamespace: "DataAccessLayer",
                language: null,
                nullable: false,
                args: args);

            // The remaining options are null so that EF Core's defaults apply; the new migration
            // files are written under dalDirectory.
            ops.AddMigration(migrationName, null, null, null);
            Console.WriteLine($"Migration '{migrationName}' added successfully");
        }

        public void RemoveLastMigration()
        {
            var lastMigration = string.Empty;
            var startupAssembly = Assembly.Load(new AssemblyName("DatabaseUpdater"));
            var projectAssembly = Assembly.Load(new AssemblyName("DataAccessLayer"));

            var baseDir = AppContext.BaseDirectory;

            OperationReporter operReporter = new OperationReporter(new OperationReportHandler());

            MigrationsOperations ops = new MigrationsOperations(
                reporter: operReporter,
                assembly: projectAssembly,
                startupAssembly: startupAssembly,
                projectDir: dalDirectory,
                rootNamespace: "DataAccessLayer",
                language: null,
                nullable: false,
                args: args);
            try
            {
                // Takes the name after the first underscore of the last defined migration, so
                // "<timestamp>_AddUsers" gives "AddUsers", and a name such as "Add_Users" gives
                // only "Add". If no migration exists, Last throws, the exception is printed,
                // lastMigration stays empty and removal is still attempted.
                lastMigration = GetAllMigrations().Last().Split('_')[1];
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            // With force, EF Core reverts the migration in the database first if it is already
            // applied, then deletes its files.
            ops.RemoveMigration(typeof(CloudReplicatorContext).Name, force: true);

            Console.WriteLine($"Migration '{lastMigration}' was deleted successfully");
        }

        public void UpdateAll()
        {
            using (var db = new CloudReplicatorContext())
            {
                // Applies every pending migration in one call, without the version bookkeeping
                // done in Program.
                db.Database.Migrate();
            }
        }

        public void CreateDatabaseBackup(string dbPath)
        {
            var dbDirectory = FileHelper.GetDirectoryParentPath(dbPath);
            var dbName = FileHelper.GetFileName(dbPath);
            // For C:\Database\CloudReplicator.db the copy goes to
            // C:\Database\backup\CloudReplicator.db.
            var backupFolder = FileHelper.Combine(dbDirectory, BackupFolderName);

            if (!FileHelper.DirectoryExists(backupFolder))
            {
                FileHelper.CreateDirectory(backupFolder);
            }

            var destinationFileName = FileHelper.Combine(backupFolder, dbName);
            // Overwrite is on, so each backup replaces the previous one and only the latest copy
            // is kept.
            FileHelper.CopyFile(dbPath, destinationFileName, true);
            var message = $"Database backup created: {backupFolder}";
            Console.WriteLine(message);
            logger.LogInfo(message);
        }
    }
}
