/*
 * Contract for listing applied and known migrations, and for updating the database to one target
 * version or applying all migrations.
 */
using System;
using System.Collections.Generic;

namespace DataAccessLayer.Interfaces
{
    public interface IMigrationManager
    {
        IEnumerable<String> GetAppliedMigrations();

        IEnumerable<String> GetAllMigrations();

        void UpdateDatabaseToVersion(String targetVersion);
        
        void UpdateAll();
    }
}
