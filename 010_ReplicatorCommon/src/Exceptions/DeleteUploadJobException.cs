/*
 * Exception for a failed upload job deletion, holding the job id and, from the three-argument
 * constructor, the ids of interfering jobs.
 */
using System;
using System.Collections.Generic;

namespace ReplicatorCommon.Exceptions
{
    public class DeleteUploadJobException : Exception
    {
        public DeleteUploadJobException(string message, int jobId) : base(message)
        {
            this.JobId = jobId;
        }
        public DeleteUploadJobException(string message, int jobId, List<int> interferringJobs) : base(message)
        {
            this.JobId = jobId;
            this.InterferingJobs = interferringJobs;
        }
        public int JobId { get; set; }
        /// <summary>
        /// Null unless the three-argument constructor supplied a list.
        /// </summary>
        public List<int> InterferingJobs { get; set; }
    }
}
