/*
 * Command-line entry point that takes a database path and a command, initialises the data layer
 * with that path and then dispatches to DatabaseUpdateManager to update the database, add a
 * migration or remove the last one. The update path backs up the file, then applies in version
 * order each migration listed in DatabaseVersions above the stored version that is not yet
 * applied, and records the new version. Any exception is caught, logged and turned into the Failed
 * exit code.
 */
using Common.Helpers;
using Common.Interfaces;
using Common.Loggers;
using DataAccessLayer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DatabaseUpdater
{
    /// <summary>
    /// Cast to int as the process exit code, so Success is 0, DatabaseIsUpToDate is 1 and Failed is
    /// 2.
    /// </summary>
    public enum UpdateOperationResultEnum
    {
        Success,

        DatabaseIsUpToDate,

        Failed
    }

    public static class Program
    {
        /// <summary>
        /// args[0] - a path to database which should be updated or created. For example, C:\Database\CloudReplicator.db
        /// args[1] - a command name (-update; -addmigration; -removemigration)
        /// args[2] - a migration name (when a command name is -addmigration)
        /// </summary>
        private static ILog logger = new FileLogger();

        public static int Main(string[] args)
        {
            try
            {
                var applier = new DatabaseUpdateManager(logger);
                if (args.Any())
                {
                    var dbPath = args[0];
                    Console.WriteLine(dbPath);

                    // A path with no command falls to the "Incorrect arguments" exception.
                    if (args.Length >= 2)
                    {
                        // The file must already exist for every command, including addmigration
                        // and removemigration.
                        if (FileHelper.FileExists(dbPath))
                        {
                            DALHelper.InitializeDatabase(dbPath);
                            Console.WriteLine("Initialization complete");

                            // Trim('-') strips leading and trailing dashes, so "-update",
                            // "--update" and "update" all match; the match is case-sensitive.
                            if (args[1].Trim('-') == "update")
                            {
                                // Sorted by Version, which compares component by component, so
                                // 1.10 sorts after 1.9 and Last gives the newest entry.
                                var dbVersions = DatabaseVersions.Versions
                                    .OrderBy(s => s.Key)
                                    .ToList();

                                if (DALHelper.IsDbUpgradeNeeded())
                                {
                                    // The backup is taken before any migration runs, so a failed
                                    // update leaves a copy of the previous file.
                                    applier.CreateDatabaseBackup(dbPath);
                                    Version currentVersion = DALHelper.GetDatabaseVersion();
                                    Console.WriteLine("Database updating is required...");

                                    Console.WriteLine($"Current version: {currentVersion}." +
                                        $" Last version: {dbVersions.Last().Key}");

                                    // Keeps only entries newer than the stored version: with a
                                    // stored version of 1.1 and entries 1.0, 1.1, 1.2 and 2.0,
                                    // only 1.2 and 2.0 remain.
                                    List<KeyValuePair<Version, string>> upgradeDict = dbVersions
                                        .Where(s => s.Key > currentVersion)
                                        .OrderBy(s => s.Key).ToList();

                                    // Names have their timestamp prefix stripped so that they
                                    // compare directly with the migration names in the version
                                    // entries.
                                    var alreadyAppliedMigrations = applier.GetAppliedMigrationsNames();
                                    // Grouping by version lets several migrations share one
                                    // version number while the groups keep ascending order.
                                    var upgradeDictGroup = upgradeDict.GroupBy(s => s.Key).ToList();

                                    foreach (var dbVersion in upgradeDictGroup)
                                    {
                                        foreach (var migration in dbVersion)
                                        {
                                            if (!alreadyAppliedMigrations.Contains(migration.Value))
                                            {
                                                applier.UpdateDatabaseToVersion(migration.Value);
                                                // The stored version is written only when the
                                                // migration just applied is its group's last entry;
                                                // a group whose last entry was already applied
                                                // writes no version here.
                                                if (dbVersion.Last().Value == migration.Value)
                                                {
                                                    DALHelper.SetDatabaseVersion(migration.Key.ToString());
                                                }
                                            }
                                        }
                                    }

                                    Console.WriteLine("Done!");
                                }
                                else
                                {
                                    Version dbVersion = DALHelper.GetDatabaseVersion();
                                    Console.WriteLine($"Database is up to date. Current version: {dbVersion}");
                                    // Returns exit code 1 without touching the database beyond the
                                    // version check.
                                    return (int)UpdateOperationResultEnum.DatabaseIsUpToDate;
                                }
                            }
                            else if (args[1].Trim('-') == "addmigration")
                            {
                                if (args.Length < 3 || string.IsNullOrEmpty(args[2]))
                                {
                                    throw new ArgumentException("Migration name is not specified");
                                }

                                var migrationName = args[2];
                                // Uses the same text after the first underscore as removal and
                                // checks it against every defined migration, applied or not; the
                                // check is case-sensitive.
                                var migrationsNames = applier.GetAllMigrations().Select(s => s.Split('_')[1]).ToList();
                                if (migrationsNames.Contains(migrationName))
                                {
                                    throw new Exception($"Migration with name '{migrationName}' already exist");
                                }

                                applier.AddMigration(migrationName);
                            }
                            else if (args[1].Trim('-') == "removemigration")
                            {
                                applier.RemoveLastMigration();
                            }
                            else
                            {
                                // The usage text is printed here and then thrown, so the catch
                                // block prints it a second time and also logs it.
                                var message = "Incorrect command name. Available commands:" +
                                    "\nCloudReplicator.db -update\nCloudReplicator.db -addmigration migrationName\nCloudReplicator.db -removemigration\n";
                                Console.WriteLine(message);
                                throw new Exception(message);
                            }
                        }
                        else
                        {
                            throw new FileNotFoundException($"Database by path '{dbPath}' was not found");
                        }
                    }
                    else
                    {
                        throw new ArgumentException("Incorrect arguments.");
                    }
                }
                else
                {
                    throw new ArgumentException("Database path is not specified");
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged and printed; the stack trace and inner
                // exceptions are dropped.
                var message = $"Database migration error.\nMessage: {e.Message}";
                logger.LogError(message);
                Console.WriteLine(message);

                return (int)UpdateOperationResultEnum.Failed;
            }

            // Reached after any command completes, including an update whose migrations were all
            // already applied.
            return (int)UpdateOperationResultEnum.Success;
        }
    }
}
