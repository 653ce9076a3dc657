/*
 * Heartbeat data: replicator id, string and friendly name, uptime as a TimeSpan, and version
 * strings for the application and database.
 */
using System;

namespace Common.Models
{
    public class HeartbeatModel
    {
        public Int32 ReplicatorId { get; set; }
        public String ReplicatorString { get; set; }
        public String ReplicatorFriendlyName { get; set; }
        public TimeSpan Uptime { get; set; }
        public String Version { get; set; }
        public String DatabaseVersion { get; set; }
    }
}
