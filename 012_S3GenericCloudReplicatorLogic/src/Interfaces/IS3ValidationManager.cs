/*
 * Extends the generic validation manager contract with lookups for endpoint regions and for the
 * list of S3 region names.
 */
using System.Collections.Generic;
using Common.Models;
using Common.Models.S3Compatible;
using ReplicatorCommon.Interfaces;

namespace S3GenericCloudReplicatorLogic.Interfaces
{
    public interface IS3ValidationManager : IValidationManager
    {
        List<EndpointRegionModel> GetEndpointRegions();
        List<string> GetS3Regions();
    }
}
