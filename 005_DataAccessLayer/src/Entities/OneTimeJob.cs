using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents Job that is executed only once
    /// </summary>
    [Table("Job")]
    public class OneTimeJob : Job
    {
    }
}
