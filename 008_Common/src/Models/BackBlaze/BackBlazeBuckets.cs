/*
 * Wraps a list of BackBlaze bucket models under Buckets.
 */
using System.Collections.Generic;

namespace Common.Models.BackBlaze
{
    public class BackBlazeBuckets
    {
        public List<BackBlazeBucketModel> Buckets { get; set; }
    }
}
