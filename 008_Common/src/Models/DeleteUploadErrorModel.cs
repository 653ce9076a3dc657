/*
 * A request error extended with the job id and interferring job ids.
 */
using System.Collections.Generic;

namespace Common.Models
{
    public class DeleteUploadErrorModel : RequestErrorModel
    {
        public int JobId { get; set; }
        public List<int> InterferringJobs { get; set; }
    }
}
