/*
 * Tracks which Azure blocks have been uploaded by mapping each block id to its part number,
 * carried as extra upload parameters; the map exists from construction and only AddUploadedPart
 * adds to it.
 */
using System.Collections.Generic;
using Common.Models;

namespace CloudInteractionManager.AzureInteraction
{
    public class AzureUploadedPartsInfo : UploadAdditionalParameters
    {
        public AzureUploadedPartsInfo()
        {
            if (this.UploadedParts == null)
            {
                this.UploadedParts = new Dictionary<string, long>();
            }
        }
        public Dictionary<string, long> UploadedParts { get; private set; }
        
        public void AddUploadedPart(string blockId, long partNumber)
        {
            if (this.UploadedParts == null)
            {
                this.UploadedParts = new Dictionary<string, long>();
            }
            // Dictionary.Add throws ArgumentException if the same block id is recorded twice, and
            // ArgumentNullException for a null id.
            this.UploadedParts.Add(blockId, partNumber);
        }
    }
}
