/*
 * Azure login data: container, account name and key, login region, and two integer day counts,
 * hot-to-cool and cool-to-archive.
 */
using System;

namespace Common.Models.Azure
{
    public class AzureAuthModel : AuthModelBase
    {
        public String ContainerName { get; set; }
        public String AccountKey { get; set; }
        public String AccountName { get; set; }
        public int DaysFromHotToCool { get; set; }
        public int DaysFromCoolToArchive { get; set; }
        public string LoginRegion { get; set; }
    }
}
