/*
 * Lists the B2 application-key capability names and gives two checks that classify a key's
 * capability array by which permissions it lacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudInteractionManager.BackBlaze
{
    public static class BackBlazeCapabilitiesHelper
    {
        // https://www.backblaze.com/b2/docs/application_keys.html
        public static readonly List<string> BackBlazeCapabilities = new List<string>
        {
            "listKeys",
            "writeKeys",
            "deleteKeys",

            "listBuckets",
            "writeBuckets",
            "deleteBuckets",

            "listFiles",
            "readFiles",
            "shareFiles",
            "writeFiles",
            "deleteFiles",
        };

        /// <summary>
        /// True when readFiles or listFiles is absent; matching is exact and case-sensitive, and a
        /// null array throws.
        /// </summary>
        public static bool IsWriteOnlyCapabilities(string[] capabilities)
        {
            return !capabilities.Contains("readFiles") ||
                !capabilities.Contains("listFiles");
        }

        /// <summary>
        /// True when writeFiles or writeKeys is absent, so {"writeFiles","readFiles"} gives true;
        /// an empty array passes both checks.
        /// </summary>
        public static bool IsReadOnlyCapabilities(string[] capabilities)
        {
            return !capabilities.Contains("writeFiles") ||
                !capabilities.Contains("writeKeys");
        }
    }
}
