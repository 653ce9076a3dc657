/*
 * Upload job subtype for BackBlaze; inherits every field from UploadJob unchanged.
 */
namespace DataAccessLayer.Entities.BackBaze
{
    public class BackBlazeUploadJob : UploadJob
    {
    }
}
