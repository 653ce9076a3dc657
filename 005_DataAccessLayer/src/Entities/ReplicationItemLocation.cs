/*
 * ReplicationItemLocation lookup table; ids come from the caller because EnumBase turns off
 * database generation.
 */
using DataAccessLayer.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities
{
    [Table("ReplicationItemLocation")]
    public class ReplicationItemLocation : EnumBase<ReplicationItemLocationEnum>, IDbEntity
    {

    }
}
