/*
 * Bundles Azure auth data, a file path and a cancellation token into one settable object.
 */
using Common.Models.Azure;
using System.Threading;

namespace CloudInteractionManager.AzureInteraction
{
    public class ItemMovedFromArchiceModel
    {
        public AzureAuthModel AzureAuthModel { get; set; }
        public string FilePath { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
