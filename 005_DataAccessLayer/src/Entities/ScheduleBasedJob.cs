using System.ComponentModel.DataAnnotations.Schema;

namespace DataAccessLayer.Entities
{
    /// <summary>
    /// Represents Job that is executed on schedule
    /// </summary>
    [Table("Job")]
    public class ScheduleBasedJob : Job
    {
        /// <summary>
        /// Gets or sets the cron schedule.
        /// </summary>
        /// <value>
        /// The cron schedule.
        /// </value>
        public string CronSchedule { get; set; }
    }
}
