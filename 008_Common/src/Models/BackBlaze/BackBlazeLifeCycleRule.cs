/*
 * A lifecycle rule with a file name prefix and two nullable day counts, so either stage can be
 * left unset.
 */
using System;

namespace Common.Models.BackBlaze
{
    public class BackBlazeLifeCycleRule
    {
        public Int32? DaysFromHidingToDeleting { get; set; }
        public Int32? DaysFromUploadingToHiding { get; set; }
        public String FileNamePrefix { get; set; }
    }
}
