using System.Collections.Generic;

namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// Reply of b2_list_file_names: one page of files in name order. NextFileName is the name the
    /// next page starts from, or null after the last page.
    /// </summary>
    public class BackBlazeGetListFilesResponse
    {
        public List<BackBlazeFile> Files { get; set; }

        public string NextFileName { get; set; }
    }
}
