/*
 * SnapshotStatus lookup table; EnumBase rows whose ids are assigned, not generated.
 */
using DataAccessLayer.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities
{
    [Table("SnapshotStatus")]
    public class SnapshotStatus : EnumBase<SnapshotStatusEnum>, IDbEntity
    {

    }
}
