using System.Collections.Generic;

namespace CloudInteractionManager.BackBlaze
{
    /// <summary>
    /// Reply of b2_list_parts: the parts of an unfinished large file in part-number order.
    /// NextPartNumber is where the next page starts, or null after the last page.
    /// </summary>
    public class BackBlazeListParts
    {
        public List<BackBlazeB2UploadPartResponse> Parts { get; set; }

        public int? NextPartNumber { get; set; }
    }
}
