using System;
using System.Collections.Generic;

namespace Common.Models.BackBlaze
{
    /// <summary>
    /// Describes one BackBlaze bucket: account and bucket ids, name, type enum, an integer
    /// revision, and a lifecycle rule list that stays null until assigned.
    /// </summary>
    public class BackBlazeBucketModel
    {
        public String AccountId { get; set; }
        public String BucketId { get; set; }
        public String BucketName { get; set; }
        public BackBlazeBucketTypeEnum BucketType { get; set; }
        public List<BackBlazeLifeCycleRule> LifecycleRules { get; set; }
        public int Revision { get; set; }
    }
}
