/*
 * Holds BackBlaze account id and application key together with authorization output: API and
 * download URLs, a token with its creation time, and three 64-bit part sizes (absolute minimum,
 * minimum, recommended). Allowed carries the bucket and capability scope.
 */
using System;

namespace Common.Models.BackBlaze
{
    public class BackBlazeAuthorizationModel
    {
        public String AccountId { get; set; }
        public String ApplicationKey { get; set; }
        public String ApiUrl { get; set; }
        public Int64 AbsoluteMinimumPartSize { get; set; }
        public String AuthorizationToken { get; set; }
        public String DownloadUrl { get; set; }
        public Int64 MinimumPartSize { get; set; }
        public Int64 RecommendedPartSize { get; set; }
        public DateTime TokenCreationTime { get; set; }
        public BackBlazeAllowedCapabilities Allowed {get; set;}
    }
}
