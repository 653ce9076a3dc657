/*
 * Gives AWS its own upload job type, adding nothing to the S3 base.
 */
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.AWS
{
    public class AWSUploadJob : S3UploadJob
    {
    }
}
