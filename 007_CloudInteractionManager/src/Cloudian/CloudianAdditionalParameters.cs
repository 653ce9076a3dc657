/*
 * Cloudian-specific upload parameters type that adds nothing to S3UploadAdditionalParameters, so
 * it carries only the base type's settings.
 */
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3CompatibleBase.S3;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;

namespace CloudInteractionManager.Cloudian
{
    public class CloudianAdditionalParameters : S3UploadAdditionalParameters
    {
        public CloudianAdditionalParameters()
        {
        }
    }
}
