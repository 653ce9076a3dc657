/*
 * Gives ActiveScale its own snapshot entity type, adding nothing to the S3 base.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.ActiveScale
{
    public class ActiveScaleSnapshot : S3Snapshot
    {
    }
}
