/*
 * Static S3 helpers: the region names exposed by the SDK's S3Region type, and a shared
 * three-minute default timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Amazon.S3;
using Amazon.S3.Util;

namespace CloudInteractionManager.S3CompatibleBase.S3
{
    public static class S3Helper
    {
        public static List<string> GetAllS3Regions()
        {
            var s3Regions = new S3Region(string.Empty);
            // Reflects over public S3Region fields declared on that type, skips any marked
            // Obsolete, and turns each field's value into a string.
            return typeof(S3Region).GetFields().Where(t => t.DeclaringType == typeof(S3Region) &&
            t.CustomAttributes.All(ca => ca.AttributeType != typeof(ObsoleteAttribute))).ToList()
            .Select(r => r.GetValue(s3Regions).ToString()).ToList();
        }

        public static TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);
    }
}
