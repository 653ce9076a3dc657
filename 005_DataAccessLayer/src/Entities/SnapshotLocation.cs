/*
 * SnapshotLocation lookup table of EnumBase rows whose ids are set by the caller.
 */
using DataAccessLayer.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities
{
    [Table("SnapshotLocation")]
    public class SnapshotLocation : EnumBase<SnapshotLocationEnum>, IDbEntity
    {

    }
}
