/*
 * An upload part response extended with the Azure block id and blob name.
 */
using System;

namespace Common.Models.Azure
{
    public class AzureUploadResponse : ReplicationItemUploadResponse
    {
        public String BlockId { get; set; }

        public String BlobName { get; set; }
    }
}
