/*
 * Shared limits for S3-compatible transfers: a 5 MiB (5 × 1024 × 1024 bytes) minimum part, at most
 * 1000 parts, and signature versions "2" and "4".
 */
using System.Collections.Generic;

namespace CloudInteractionManager.S3Compatible
{
    public static class S3CompatibleConstants
    {
        public const long MinimalPartSizeForMultipartUpload = 5242880;
        public const int MaxPartsCount = 1000;

        public static readonly List<string> S3CompatableSignatureVersions = new List<string>() { "2", "4" };
    }
}
