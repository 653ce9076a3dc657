using System.Collections.Generic;

namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// Reply of b2_list_unfinished_large_files: large files started and neither finished nor
    /// cancelled.
    /// </summary>
    public class BackBlazeUnfinishedlargeFilesResult
    {
        public List<BackBlazeStartLargeFileUploadResult> Files { get; set; }
    }
}
