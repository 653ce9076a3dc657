/*
 * Wasabi snapshot, a subtype of S3Snapshot with no extra fields.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.Wasabi
{
    public class WasabiSnapshot : S3Snapshot
    {
    }
}
