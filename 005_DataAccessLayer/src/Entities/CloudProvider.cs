/*
 * Maps the CloudProvider lookup table of Id, Name and Description rows from EnumBase.
 */
using DataAccessLayer.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities
{
    [Table("CloudProvider")]
    public class CloudProvider : EnumBase<JobStatusEnum>, IDbEntity
    {
    }
}
