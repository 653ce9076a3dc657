/*
 * Storage-neutral result of one uploaded part: its number, byte length and start position.
 */
namespace CloudInteractionManager.Base
{
    public class BaseUploadPartResponse
    {
        public int PartNumber { get; set; }

        public long ContentLength { get; set; }

        public long StartPosition { get; set; }
    }
}
