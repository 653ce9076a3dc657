using System;

namespace CloudInteractionManager.AWS.S3
{
    /// <summary>
    /// Event args having info about writing the part to temporary file.
    /// </summary>
    public class WrittenPartEventArgs : EventArgs
    {
        /// <summary>
        /// Creates an event arg object.
        /// </summary>
        /// <param name="position">File position of the written data in original/temporary file</param>
        /// <param name="length">file length of the written data in original/temporary file</param>
        public WrittenPartEventArgs(long position, long length)
        {
            this.Position = position;
            this.Length = length;
        }

        /// <summary>
        /// Offset in bytes where the data was written.
        /// </summary>
        public long Position { get; private set; }

        public long Length { get; private set; }

        public override string ToString()
        {
            return string.Format("Part was written at {0} with length {1}", this.Position, this.Length);
        }
    }
}
