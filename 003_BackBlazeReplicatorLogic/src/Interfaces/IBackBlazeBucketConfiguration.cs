/*
 * Declares the asynchronous operation that configures a bucket's lifecycle from credentials,
 * optional day counts, a prefix and a cancellation token.
 */
using Common.Models.BackBlaze;
using System.Threading;
using System.Threading.Tasks;

namespace BackBlazeReplicatorLogic.Interfaces
{
	public interface IBackBlazeBucketConfiguration
	{
		Task ConfigureBucket(BackBlazeAuthModel authModel, int? daysFromHidingToDeleting, int? daysFromUploadingToHiding, string prefix, CancellationToken cancellationToken);
	}
}
