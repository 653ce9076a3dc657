/*
 * Static setup helpers that prepare the database at a given path and configure logging rooted at
 * the application's base directory.
 */
using System;
using DataAccessLayer;
using Common.Helpers;
using NLog;

namespace ReplicatorCommon
{
    public class Configurator
    {
        public static void ConfigureDatabase(string dbPath)
        {
            // The path is passed in first, before the creation and upgrade checks below run
            // against it.
            DALHelper.InitializeDatabase(dbPath);
            DALHelper.EnsureDbIsCreated();
            DALHelper.IsDbUpgradeNeeded();
        }

        public static void ConfigureLogger(LogLevel logLevel, int logRotationSize, int maxLogFilesCount)
        {
            LoggerHelper.ConfigureLogger(AppContext.BaseDirectory, logLevel, logRotationSize, maxLogFilesCount);
        }
    }
}
