/*
 * JobStatus lookup table of EnumBase rows whose ids are set by the caller, not generated by the
 * database.
 */
using DataAccessLayer.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities
{
    [Table("JobStatus")]
    public class JobStatus : EnumBase<JobStatusEnum>, IDbEntity
    {

    }
}
