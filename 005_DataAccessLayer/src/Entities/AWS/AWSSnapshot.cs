/*
 * Gives AWS its own snapshot entity type, adding nothing to the S3 base.
 */
using System.ComponentModel.DataAnnotations.Schema;
using DataAccessLayer.Entities.S3Compatible.Base;

namespace DataAccessLayer.Entities.AWS
{
    public class AWSSnapshot : S3Snapshot
    {
    }
}
