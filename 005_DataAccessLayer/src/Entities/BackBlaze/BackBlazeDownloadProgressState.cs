/*
 * Maps the Common.Models BackBlaze progress-state values to the BackBlazeDownloadProgressState
 * table through EnumBase, as an IDbEntity with an Id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Common.Models.BackBlaze;
using DataAccessLayer.Enums;

namespace DataAccessLayer.Entities.BackBlaze
{
    [Table("BackBlazeDownloadProgressState")]
    public class BackBlazeDownloadProgressState : EnumBase<Common.Models.BackBlaze.BackBlazeDownloadProgressState>, IDbEntity
    {
    }
}
