/*
 * Snapshot subtype for the BackBlaze provider; adds no fields to Snapshot.
 */
namespace DataAccessLayer.Entities.BackBaze
{
    public class BackBlazeSnapshot : Snapshot
    {
    }
}
