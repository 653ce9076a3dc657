/*
 * Declares validation and status services: database and application version strings, uptime, an
 * async credential check returning a result model, a check that receives a logger, and an endpoint
 * region listing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Common.Interfaces;
using Common.Models;

using DataAccessLayer.Entities;

namespace ReplicatorCommon.Interfaces
{
    public interface IValidationManager
    {
        string DatabaseVersion { get; }

        string Version { get; }

        TimeSpan Uptime { get; }

        Task<CredentialsModelValidationResult> ValidateSettingsAsync(AuthModelBase credentials);

        void ValidateCredentialsAndThrow(AuthModelBase credentials, ValidationParamsBase validationParams, ILog log);

        List<EndpointRegionModel> GetEndpointRegions();
    }
}
