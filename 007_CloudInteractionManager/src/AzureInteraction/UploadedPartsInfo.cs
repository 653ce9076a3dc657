/*
 * Extends the upload parameters with a map from block id to part number for parts already
 * uploaded.
 */
using Common.Models;
using System.Collections.Generic;

namespace CloudInteractionManager.AzureInteraction
{
    public class UploadedPartsInfo : UploadAdditionalParameters
    {
        public UploadedPartsInfo()
        {
            if (UploadedParts == null)
            {
                UploadedParts = new Dictionary<string, long>();
            }
        }

        public Dictionary<string, long> UploadedParts { get; private set; }

        public void AddUploadedPart(string blockId, long partNumber)
        {
            if (UploadedParts == null)
            {
                UploadedParts = new Dictionary<string, long>();
            }

            // Dictionary.Add throws ArgumentException on a repeated block id, so each block can be
            // recorded only once.
            UploadedParts.Add(blockId, partNumber);
        }
    }
}
