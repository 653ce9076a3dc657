/*
 * Maps the Common.Models Azure progress-state values to the AzureDownloadProgressState table
 * through EnumBase, as an IDbEntity.
 */
using Common.Models.Azure;
using DataAccessLayer.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities.Azure
{	
    [Table("AzureDownloadProgressState")]
    public class AzureDownloadProgressState : EnumBase<Common.Models.Azure.AzureDownloadProgressState>, IDbEntity
    {
    }
}
