/*
 * Names the possible outcomes when an upload request is checked.
 */
using Common;
using Common.Models;
using Common.Models.BackBlaze;

namespace BackBlazeReplicatorLogic
{
	public enum BackBlazeUploadRequestCheckResult
	{
		Ok,
		FileIdNotFound,
		Error,
		NoInternetConnection,
		Cancelled
	}
}
