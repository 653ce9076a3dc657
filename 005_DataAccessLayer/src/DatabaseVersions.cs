/*
 * Pairs schema versions with script names in list order; version 1.0.1 appears three times, so a
 * version does not identify a single entry.
 */
using System;
using System.Collections.Generic;

namespace DataAccessLayer
{
    public static class DatabaseVersions
    {
        public static readonly List<KeyValuePair<Version, string>> Versions = new List<KeyValuePair<Version, string>>()
        {
            new KeyValuePair<Version, string>(new Version("1.0.1"), "version101"),
            new KeyValuePair<Version, string>(new Version("1.0.1"), "version101_InsertData"),
            new KeyValuePair<Version, string>(new Version("1.0.1"), "version101_DeleteOldTables"),
            new KeyValuePair<Version, string>(new Version("1.0.2"), "version102")
        };
    }
}
