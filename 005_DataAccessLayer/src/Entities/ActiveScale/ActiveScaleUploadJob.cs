/*
 * Gives ActiveScale its own upload job type, adding nothing to the S3 base.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.ActiveScale
{
    public class ActiveScaleUploadJob : S3UploadJob
    {
    }
}
