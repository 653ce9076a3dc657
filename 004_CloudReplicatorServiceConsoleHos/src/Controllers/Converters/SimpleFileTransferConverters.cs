/*
 * Adds no members; it inherits every conversion from ModelConverters.
 */
using DataAccessLayer.Entities.SimpleFileTransfer;
using Microsoft.AspNetCore.Mvc;

namespace CloudReplicatorServiceConsoleHost.Controllers.Converters
{
    public class SimpleFileTransferConverters : ModelConverters
    {
    }
}
