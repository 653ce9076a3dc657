/*
 * Maps the Common.Models AWS progress-state values to the AWSDownloadProgressState table through
 * EnumBase, as an IDbEntity with an integer Id.
 */
using DataAccessLayer.Enums;
using System.ComponentModel.DataAnnotations.Schema;
using Common.Models.AWS;
using DataAccessLayer.Entities;

namespace DataAccessLayer.Entities.AWS
{
    [Table("AWSDownloadProgressState")]
    public class AWSDownloadProgressState : EnumBase<Common.Models.AWS.AWSDownloadProgressState>, IDbEntity
    {
    }
}
