using System;

namespace ReplicatorCommon
{
    /// <summary>
    /// Class that represents object that should be transferred into subrequest metainfo field
    /// Object contains some additional info about request information
    /// </summary>
    public class JobMetainfo
    {
        /// <summary>
        /// Nothing is checked here; callers pass 0 for a fresh request or the progress reached
        /// before a pause or error.
        /// </summary>
        public JobMetainfo(DateTime startTime, double progress)
        {
            // Both values are stored as given, so a resumed job keeps its original start time
            // rather than the time of resumption.
            StartTime = startTime;
            InitialProgress = progress;
        }

        /// <summary>
        /// Start time of downloading/uploading request
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Initial upload/download progress.
        /// Is 0 default, but if request was paused or error has occured this property should contain progress 
        /// that request has at the moment when it was aborted
        /// </summary>
        public double InitialProgress { get; set; }
    }
}
