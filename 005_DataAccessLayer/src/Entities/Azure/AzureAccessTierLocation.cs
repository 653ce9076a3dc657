/*
 * Maps AzureAccessTierLocationEnum values to the AzureAccessTierLocation table through EnumBase,
 * as an IDbEntity.
 */
using System.ComponentModel.DataAnnotations.Schema;
using DataAccessLayer.Enums;

namespace DataAccessLayer.Entities.Azure
{
    [Table("AzureAccessTierLocation")]
    public class AzureAccessTierLocation : EnumBase<AzureAccessTierLocationEnum>, IDbEntity
    {
    }
}
