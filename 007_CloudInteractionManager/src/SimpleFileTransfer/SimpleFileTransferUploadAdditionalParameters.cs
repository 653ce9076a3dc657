/*
 * Upload parameters for the simple file transfer, adding a list of part numbers already uploaded,
 * which is passed to the upload processor.
 */
using Common.Models;
using System.Collections.Generic;

namespace CloudInteractionManager.SimpleFileTransfer
{
    public class SimpleFileTransferUploadAdditionalParameters : UploadAdditionalParameters
    {
        public List<int> UploadedPartsNumbers { get; set; }

        public SimpleFileTransferUploadAdditionalParameters(): base()
        {
        }
    }
}
