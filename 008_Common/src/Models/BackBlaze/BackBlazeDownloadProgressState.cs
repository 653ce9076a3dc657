/*
 * BackBlaze download states: Unknown as zero default, or restoring from B2.
 */
namespace Common.Models.BackBlaze
{
    public enum BackBlazeDownloadProgressState
    {
        Unknown = 0,
        RestoreFromB2 = 1,
    }
}
