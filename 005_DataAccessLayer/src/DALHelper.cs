using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Common.Interfaces;
using DataAccessLayer.Entities;
using DataAccessLayer.Entities.ActiveScale;
using DataAccessLayer.Entities.AWS;
using DataAccessLayer.Entities.Azure;
using DataAccessLayer.Entities.BackBlaze;
using DataAccessLayer.Entities.Cloudian;
using DataAccessLayer.Entities.S3Compatible;
using DataAccessLayer.Entities.SimpleFileTransfer;
using DataAccessLayer.Entities.Wasabi;
using DataAccessLayer.Enums;
using DataAccessLayer.Exceptions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace DataAccessLayer
{
    public class DALHelper
    {
        /// <summary>
        /// Key of the Settings row that holds the schema version string.
        /// </summary>
        public const string DatabaseVersion = "DatabaseVersion";

        /// <summary>
        /// Sent before and after each script by both script methods.
        /// </summary>
        private const string ForeignKeysOff = "PRAGMA foreign_keys=OFF;";
        private const string ForeignKeysOn = "PRAGMA foreign_keys=ON;";
        /// <summary>
        /// Schema version this code expects, and the value a fresh database is seeded with.
        /// Example: a stored 1.0.1 is less than 1.0.2, so IsDbUpgradeNeeded returns true.
        /// </summary>
        public static Version DalVersion
        {
            get { return new Version("1.0.2"); }
        }
        /// <summary>
        /// Logs the method name, the message and the inner message ("empty" when there is none). It
        /// returns a DALException carrying only the outer message, which the caller must throw
        /// itself.
        /// </summary>
        public static DALException ProcessException(ILog log, Exception e, string methodName)
        {
            log.LogError("DAL exception:: " + methodName + " :: " + e.Message + ". Inner exception: " + (e.InnerException?.Message ?? "empty"));
            return new DALException(e.Message);
        }

        /// <summary>
        /// A missing version row throws DALException. A stored value that Version cannot parse
        /// throws from the Version constructor.
        /// </summary>
        public static Version GetDatabaseVersion()
        {
            using (CloudReplicatorContext dc = new CloudReplicatorContext())
            {
                var version = dc.Settings.FirstOrDefault(s => s.SettingName == DatabaseVersion);

                if(version != null)
                {
                    return new Version(version.SettingValue);
                }
                throw new DALException("Failed to get version setting from db");
            }
        }

        /// <summary>
        /// Only overwrites an existing version row and never inserts one. On a database without the
        /// seeded row it throws before anything is saved.
        /// </summary>
        public static void SetDatabaseVersion(string databaseVersion)
        {
            using (CloudReplicatorContext dc = new CloudReplicatorContext())
            {
                var version = dc.Settings.FirstOrDefault(s => s.SettingName == DatabaseVersion);
                if (version != null)
                {
                    version.SettingValue = databaseVersion;
                }
                else
                    throw new DALException("Failed to set database version");
                dc.SaveChanges();
            }
        }

        /// <summary>
        /// Only stages the row in the change tracker; it is written when the caller calls
        /// SaveChanges.
        /// </summary>
        public static void SeedVersion(DbSet<Setting> settings)
        {
            settings.Add(new Setting()
            {
                SettingName = DatabaseVersion,
                SettingValue = DalVersion.ToString()
            });
        }

        /// <summary>
        /// Adds one lookup row per enum member. Id comes from the member's integer value, Name from
        /// its identifier, and Description from its DescriptionAttribute, or empty when it has
        /// none. Like SeedVersion, it only stages rows for the caller's SaveChanges.
        /// </summary>
        public static void SeedEnumData<TData, TEnum>(DbSet<TData> items) where TData : EnumBase<TEnum> where TEnum : struct
        {
            var enumType = typeof(TEnum);

            if (!enumType.GetTypeInfo().IsEnum)
            {
                throw new System.Exception(string.Format("Type '{0}' must be enum", enumType.AssemblyQualifiedName));
            }

            var underlyingType = Enum.GetUnderlyingType(enumType);

            // long, ulong and uint can hold values outside int's range, so such enums are refused
            // as a whole rather than checked member by member.
            if (underlyingType == typeof(long) || underlyingType == typeof(ulong) || underlyingType == typeof(uint))
            {
                throw new System.Exception();
            }

            foreach (var item in Enum.GetValues(enumType))
            {
                TData data = Activator.CreateInstance<TData>();

                // Example: a member with value 3 gets Id 3. A member with value -1 converts
                // without error but is refused by the next check.
                data.Id = (int)Convert.ChangeType(item, typeof(int));

                if (data.Id < 0)
                {
                    throw new System.Exception("Enum underlying value must be positive");
                }

                data.Name = Enum.GetName(enumType, item);
                data.Description = GetEnumDescription((TEnum) item);

                items.Add(data);
            }
        }

        /// <summary>
        /// Reads the DescriptionAttribute on the enum field whose name matches the value's
        /// ToString. Values passed from SeedEnumData come from Enum.GetValues, so they always name
        /// a declared member.
        /// </summary>
        public static string GetEnumDescription<TEnum>(TEnum item)
        {
            var desc = item.GetType()
                           .GetField(item.ToString())
                           .GetCustomAttributes(typeof(DescriptionAttribute), false)
                           .Cast<DescriptionAttribute>()
                           .FirstOrDefault();

            if (desc != null)
                return desc.Description;
            return String.Empty;
        }


        /// <summary>
        /// Only stores the path; no file is touched until a context is configured.
        /// </summary>
        public static void InitializeDatabase(string dbPath)
        {
            CloudReplicatorContext.DbPath = dbPath;
        }

        /// <summary>
        /// EnsureCreated returns true only when it builds the schema, so the seeding runs once. On
        /// an existing database nothing is staged, and SaveChanges has nothing to write.
        /// </summary>
        public static void EnsureDbIsCreated()
        {
            using (CloudReplicatorContext dbContext = new CloudReplicatorContext())
            {
                if (dbContext.Database.EnsureCreated())
                {
                    SeedEnumData<ReplicationItemLocation, ReplicationItemLocationEnum>(dbContext.ReplicationItemLocations);
                    SeedEnumData<SnapshotLocation, SnapshotLocationEnum>(dbContext.SnapshotLocations);
                    SeedEnumData<JobStatus, JobStatusEnum>(dbContext.JobStatuses);
                    SeedEnumData<SnapshotStatus, SnapshotStatusEnum>(dbContext.SnapshotStatuses);
                    SeedEnumData<AWSDownloadProgressState, Common.Models.AWS.AWSDownloadProgressState>(dbContext.AWSDownloadProgressState);
                    SeedEnumData<SimpleFileTransferDownloadProgressState, Common.Models.SimpleFileTransfer.SimpleFileTransferDownloadProgressState>(dbContext.SimpleFileTransferDownloadProgressState);
                    SeedEnumData<BackBlazeDownloadProgressState, Common.Models.BackBlaze.BackBlazeDownloadProgressState>(dbContext.BackBlazeDownloadProgressState);
                    SeedEnumData<AzureDownloadProgressState, Common.Models.Azure.AzureDownloadProgressState>(dbContext.AzureDownloadProgressState);
                    SeedEnumData<WasabiDownloadProgressState, Common.Models.Wasabi.WasabiDownloadProgressState>(dbContext.WasabiDownloadProgressState);
                    SeedEnumData<CloudianDownloadProgressState, Common.Models.Cloudian.CloudianDownloadProgressState>(dbContext.CloudianDownloadProgressState);
                    SeedEnumData<ActiveScaleDownloadProgressState, Common.Models.ActiveScale.ActiveScaleDownloadProgressState>(dbContext.ActiveScaleDownloadProgressState);
                    SeedEnumData<S3CompatibleDownloadProgressState, Common.Models.S3Compatible.S3CompatibleDownloadProgressState>(dbContext.S3CompatibleDownloadProgressState);
                    SeedEnumData<AzureAccessTierLocation, AzureAccessTierLocationEnum>(dbContext.AzureAccessTierLocation);
                    SeedVersion(dbContext.Settings);
                }
                dbContext.SaveChanges();
            }
        }


        /// <summary>
        /// Throws through GetDatabaseVersion when the version row is missing, rather than returning
        /// false.
        /// </summary>
        public static bool IsDbUpgradeNeeded()
        {
            return GetDatabaseVersion() < DalVersion;
        }

        public static void ConnectToDbAndExecuteScript(string dbPath, string script)
        {
            SqliteConnection connection = null;

            try
            {
                connection = new SqliteConnection($"Data Source={dbPath}" + string.Empty);
                connection.Open();

                SqliteTransaction transaction = connection.BeginTransaction();
                try
                {
                    var command = new SqliteCommand(ForeignKeysOff, connection, transaction);
                    command.ExecuteNonQuery();

                    command.CommandText = script;
                    command.ExecuteReader();

                    command.CommandText = ForeignKeysOn;
                    command.ExecuteNonQuery();

                    transaction.Commit();
                    connection.Close();
                }
                catch (Exception)
                {
                    transaction.Rollback();
                    throw;
                }
                finally
                {
                    transaction?.Dispose();
                }
            }
            finally
            {
                if (connection != null &&
                    connection.State == System.Data.ConnectionState.Open)
                    connection.Close();
            }


        }

        /// <summary>
        /// Runs the same three-step sequence on a connection and transaction owned by the caller.
        /// The caller must commit or roll back and close them; errors propagate unchanged.
        /// </summary>
        public static void ExecuteScriptUsingExistingConnection(SqliteConnection connection, SqliteTransaction transaction, string script)
        {
            try
            {
                var command = new SqliteCommand(ForeignKeysOff, connection, transaction);
                command.ExecuteNonQuery();

                command.CommandText = script;
                command.ExecuteReader();

                command.CommandText = ForeignKeysOn;
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Runs raw SQL through a new context configured from DbPath and returns the count
        /// ExecuteSqlRaw reports.
        /// </summary>
        public static int ExecuteSqlCommand(string command)
        {
            using (CloudReplicatorContext context = new CloudReplicatorContext())
            {
                return context.Database.ExecuteSqlRaw(command);
            }
        }
    }
}
