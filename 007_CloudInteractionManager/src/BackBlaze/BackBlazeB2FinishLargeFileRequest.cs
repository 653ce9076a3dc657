/*
 * Data-contract body for finishing a large B2 upload: the file id plus the SHA-1 of each uploaded
 * part.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CloudInteractionManager.BackBlaze
{
    [DataContract]
    public class BackBlazeB2FinishLargeFileRequest
    {
        [DataMember]
        public string? fileId;

        [DataMember]
        public List<string>? partSha1Array;
    }
}
