/*
 * Maps the Common.Models ActiveScale progress-state values to the ActiveScaleDownloadProgressState
 * table through the shared EnumBase wrapper. It is an IDbEntity, so each row has an integer Id.
 */
using Common.Models.ActiveScale;
using DataAccessLayer.Entities;
using DataAccessLayer.Enums;
using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities.ActiveScale
{
    [Table("ActiveScaleDownloadProgressState")]
    public class ActiveScaleDownloadProgressState : EnumBase<Common.Models.ActiveScale.ActiveScaleDownloadProgressState>, IDbEntity
    {
    }
}
