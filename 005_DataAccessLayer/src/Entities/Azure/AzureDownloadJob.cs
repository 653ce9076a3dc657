/*
 * Azure download job built on the general DownloadJob, not the S3 base, plus a Common.Models
 * progress state.
 */
using Common.Models.Azure;
using DataAccessLayer.Entities.S3Compatible.Base;
using System.Diagnostics.CodeAnalysis;

namespace DataAccessLayer.Entities.Azure
{
    public class AzureDownloadJob : DownloadJob
    {
        public Common.Models.Azure.AzureDownloadProgressState AzureDownloadProgressState { get; set; }
    }
}
