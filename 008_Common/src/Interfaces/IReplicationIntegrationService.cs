/*
 * Begins replicating the given file paths for a session token, returning a long.
 */
using Common.Data;
using System.Collections.Generic;

namespace Common.Interfaces
{
    public interface IReplicationIntegrationService
    {
        long BeginReplicateData(string sessionToken, List<FilePathDto> pathInfos);
    }
}
