namespace Common.Data.ReplicationItem
{
    /// <summary>
    /// Status of ReplicationItem
    /// </summary>
    public enum ReplicationItemStatusDto
    {
        /// <summary>
        /// Row was just inserted to database
        /// </summary>
        Created = 0,

        /// <summary>
        /// Replication item processing started
        /// </summary>
        Started = 1,

        /// <summary>
        /// Replication item finished uploading
        /// </summary>
        Finished = 2,

        /// <summary>
        /// Replication item is started restoring
        /// </summary>
        Restoring = 3,

        /// <summary>
        /// Replication item is deleted
        /// </summary>
        Deleted = 4
    }
}
