/*
 * Holds a bucket id and name plus an array of capability name strings.
 */
using System;

namespace Common.Models.BackBlaze
{
    public class BackBlazeAllowedCapabilities
    {
        public String BucketId { get; set; }
        public String BucketName { get; set; }
        public string[] Capabilities { get; set; }
    }
}
