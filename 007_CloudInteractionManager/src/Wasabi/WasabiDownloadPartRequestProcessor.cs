/*
 * Supplies the Wasabi-specific hooks of the generic S3 part downloader. The main job is sorting
 * failures into Retry, Rethrow or None. HandleExceptionAndThrowAsync turns that choice into an
 * action: a delayed re-enqueue of the request, a typed exception, or nothing. Each retry lengthens
 * currentTimeout through IncreaseTimeSpan. Credential and key checks are passed to a new
 * WasabiCloudInteractionValidationManager on every call. Glacier restore is disabled.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Common.Models.Wasabi;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.S3Compatible;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.Wasabi.Exceptions;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.Exceptions;

namespace CloudInteractionManager.Wasabi
{
	public class WasabiDownloadPartRequestProcessor : S3DownloadPartRequestProcessor<WasabiDownloadProgress, WasabiAuthModel>
	{
		public WasabiDownloadPartRequestProcessor(IConfiguration configuration, IS3ClientStrategy clientCreator, WasabiAuthModel authModel, ILog log, string filePath, long minPartSizeAllowed, int maxSimultaneousNetConnections, int throttlingRetryTimeoutSec, string jobMetaInfo) :
			base(configuration, clientCreator, authModel, log, filePath, minPartSizeAllowed, maxSimultaneousNetConnections, throttlingRetryTimeoutSec, jobMetaInfo)
		{
		}

		public WasabiDownloadPartRequestProcessor(IConfiguration configuration, IS3ClientStrategy clientCreator, WasabiAuthModel authModel, ILog log, string filePath, long minPartSizeAllowed, int maxSimultaneousNetConnections, int throttlingRetryTimeoutSec, System.Collections.Generic.List<int> downloadedParts, string jobMetaInfo) :
			base(configuration, clientCreator, authModel, log, filePath, minPartSizeAllowed, maxSimultaneousNetConnections, throttlingRetryTimeoutSec, downloadedParts, jobMetaInfo)
		{
			// Only this constructor, which takes already downloaded parts, sets the progress state
			// to Unknown. The other constructor leaves it as the base set it.
			downloadProgressState = WasabiDownloadProgressState.Unknown;
		}

		protected override string GetDownloadPertRequestProcessorName()
		{
			return nameof(WasabiDownloadPartRequestProcessor);
		}
		/// <summary>
		/// Glacier is not supported, so ReturnRequestedFromGlacierDownloadProgressState below
		/// returns null.
		/// </summary>
		protected override bool IsGlacierSupported()
		{
			return false;
		}

		/// <summary>
		/// Runs the full credential validation again, network calls and multipart probe included.
		/// Ok, BucketContainsRules and NoInternetConnection lengthen the timeout and give Retry.
		/// Any other result, or an auth model that is not a WasabiAuthModel, gives Rethrow.
		/// </summary>
		protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
		{
			var authModel = this.authModel as WasabiAuthModel;

			if (authModel != null)
			{
				var validationManager = new WasabiCloudInteractionValidationManager(this.log, configuration);

				S3CredentialsModelValidationResult result = await validationManager.ValidateCredentialsAsync(authModel.AccessKey, authModel.SecretKey, authModel.LoginRegion, authModel.Bucket, authModel.ServiceUrl);

				this.log.LogWarning(nameof(WasabiDownloadPartRequestProcessor) + $"::{nameof(TaskCanceledException)}. Checking credentials - {result.S3CredentialsModelValidationEnum}");

				if (result.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.Ok ||
					result.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.BucketContainsRules ||
					result.S3CredentialsModelValidationEnum == Common.CloudReplicatorValidationAndErrorCodes.NoInternetConnection
				)
				{
					this.currentTimeout = IncreaseTimeSpan(this.currentTimeout);

					return ExceptionHandlerAction.Retry;
				}
			}

			return ExceptionHandlerAction.Rethrow;
		}

		/// <summary>
		/// Rules are checked in order and the first match wins. Missing bucket or key exceptions
		/// always rethrow. Lost connections, HTTP failures, most S3 errors and stream copy failures
		/// retry. Missing bucket, missing key and bad access key S3 codes rethrow. A cancelled
		/// token gives None.
		/// </summary>
		protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, GetObjectRequest request, CancellationToken token)
		{
			this.log.LogInfo(nameof(WasabiDownloadPartRequestProcessor) + $"::{nameof(HandleExceptionAsync)}. Error: {e.Message}. Type: {e.GetType().Name}");

			Exception innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

			if (e is WasabiBucketNotFoundException ||
				e is WasabiBucketKeyNotFoundException ||
				e is S3BucketNotFoundException ||
				e is S3BucketKeyNotFoundException)
			{
				log.LogWarning(nameof(WasabiDownloadPartRequestProcessor) + $"::Bucket or bucket key was not found.");

				return ExceptionHandlerAction.Rethrow;
			}

			// A TaskCanceledException is either a real cancellation or a timeout. The token tells
			// the two apart.
			if (innerMostException is TaskCanceledException)
			{
				this.log.LogInfo(nameof(WasabiDownloadPartRequestProcessor) + $"::TaskCanceledException occured. Cancellation token:" +
					$" {token.IsCancellationRequested}. {request.Key}: part {request.ByteRange.FormattedByteRange} - cancelled");

				if (token.IsCancellationRequested)
				{
					// On a real cancellation a final progress report at 100% with IsCancelled set
					// is sent. CancellationToken.None is passed so this report is not tied to the
					// token that was already cancelled.
					progress.ProgressPercent = 100;

					progress.PartSize = this.partSize;
					progress.PartNumber = FileHelper.GetPartNumber(this.fileSize, this.partSize);
					progress.Bucket = this.bucketName;
					progress.Path = this.filePath;
					progress.DownloadProgressState = (WasabiDownloadProgressState)this.downloadProgressState;
					progress.IsCancelled = true;
					progress.JobMetaInfo = this.jobMetaInfo;

					await OnProgressAsync(progress, CancellationToken.None);

					return ExceptionHandlerAction.None;
				}

				// The returned action is discarded here. Only its timeout increase takes effect,
				// and sorting continues with the checks below.
				await ValidateCredentialsForExceptionHandling();
			}

			// Tested on the outer exception before the AggregateException checks, so a detected
			// lost connection always retries.
			if (ErrorsHelper.DetectConnectionLostException(e))
			{
				log.LogWarning(nameof(WasabiDownloadPartRequestProcessor) + $"::HttpRequestException occured. " +
					$"{request.Key}. part: {request.ByteRange.FormattedByteRange}");

				this.currentTimeout = IncreaseTimeSpan(this.currentTimeout);

				return ExceptionHandlerAction.Retry;
			}

			if (e is AggregateException && innerMostException is HttpRequestException)
			{
				log.LogDebug(nameof(WasabiDownloadPartRequestProcessor) + $"::HttpRequestException occured. " +
					$"{request.Key}.");
				this.currentTimeout = IncreaseTimeSpan(this.currentTimeout);

				return ExceptionHandlerAction.Retry;
			}

			// Only these three codes are treated as final; any other S3 error inside an
			// AggregateException is retried with a longer timeout.
			if (e is AggregateException && innerMostException is AmazonS3Exception)
			{
				log.LogWarning(nameof(WasabiDownloadPartRequestProcessor) + $"::AmazonS3Exception occured. " +
					$"{request.Key}. part: {request.ByteRange.FormattedByteRange}");

				AmazonS3Exception s3ex = (AmazonS3Exception)innerMostException;

				if (s3ex?.ErrorCode == "NoSuchBucket" ||
					 s3ex?.ErrorCode == "NoSuchKey" ||
					 s3ex?.ErrorCode == "InvalidAccessKeyId")
				{
					return ExceptionHandlerAction.Rethrow;
				}
				else
				{
					this.currentTimeout = IncreaseTimeSpan(this.currentTimeout);

					return ExceptionHandlerAction.Retry;
				}
			}

			// Looks only at the direct inner exception, so this covers exceptions that are not
			// AggregateException and whose immediate cause is an S3 error.
			var acs3ex = e.InnerException as AmazonS3Exception;
			if (acs3ex != null)
			{
				if (acs3ex.ErrorCode == "NoSuchBucket" || acs3ex.ErrorCode == "NoSuchKey")
				{
					this.log.LogDebug(nameof(WasabiUploadPartRequestProcessor) + $"::{nameof(AmazonS3Exception)} occured. Rethrowing.");

					return ExceptionHandlerAction.Rethrow;
				}
			}

			// Failures while copying the response stream are treated as transient and retried.
			if (e is CopyDataFromWasabiStreamException || e is CopyDataFromS3StreamException)
			{
				this.log.LogWarning(nameof(WasabiDownloadPartRequestProcessor) + $"::CopyDataFromCloudianStreamException occured. " +
					$"{request.Key}. part: {request.ByteRange.FormattedByteRange}");
				this.currentTimeout = IncreaseTimeSpan(this.currentTimeout);

				return ExceptionHandlerAction.Retry;
			}

			return ExceptionHandlerAction.Rethrow;
		}

		/// <summary>
		/// Turns the chosen action into behaviour. Rethrow throws a typed exception where possible.
		/// Retry waits throttlingRetryTimeoutSec, for example 30 seconds, and then puts the same
		/// request back in the queue. None does nothing.
		/// </summary>
		protected override async Task HandleExceptionAndThrowAsync(Exception e, GetObjectRequest request, CancellationToken token)
		{
			var handleExceptionAsync = await HandleExceptionAsync(e, request, token);

			var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);

			// After a cancellation the pending requests are cleared before the action is carried
			// out.
			if (token.IsCancellationRequested)
			{
				ClearRequestQueue();
			}

			switch (handleExceptionAsync)
			{
				case ExceptionHandlerAction.Rethrow:
					{
						// An IO failure at the innermost level is reported as a missing bucket.
						if (innerMostException is IOException)
						{
							throw new WasabiBucketNotFoundException(innerMostException.Message);
						}

						if (e.InnerException != null)
						{
							var acs3ex = e.InnerException as AmazonS3Exception;

							if (acs3ex != null)
							{
								if (acs3ex?.ErrorCode == "NoSuchBucket")
								{
									throw new WasabiBucketNotFoundException(e.InnerException.Message);
								}
								else if (acs3ex?.ErrorCode == "NoSuchKey")
								{
									throw new WasabiBucketKeyNotFoundException(e.InnerException.Message);
								}
							}
						}

						throw e;
					}
				case ExceptionHandlerAction.Retry:
					// A null request or a cancelled token means no re-enqueue, so nothing is put
					// back after the queue has been cleared above.
					if (request != null && !token.IsCancellationRequested)
					{
						log.LogWarning($"Retrying::throttling for {throttlingRetryTimeoutSec} seconds...  ");
						await Task.Delay(TimeSpan.FromSeconds(throttlingRetryTimeoutSec));

						requestsQueue.Enqueue(request);
					}
					break;
			}
		}

		/// <summary>
		/// Only missing bucket or missing key exceptions are rethrown from here; any other
		/// exception returns normally.
		/// </summary>
		protected override void HandleCreateRequestExceptions(Exception e)
		{
			if (e is WasabiBucketNotFoundException ||
				e is WasabiBucketKeyNotFoundException ||
				e is S3BucketNotFoundException ||
				e is S3BucketKeyNotFoundException)
			{
				throw e;
			}
		}

		/// <summary>
		/// Delegates to the validation manager's own key and bucket check, creating a new manager
		/// on every call.
		/// </summary>
		protected override async Task ValidateKeyNameAndBucketAsync(IAmazonS3 s3Client, string bucketName, string keyName, CancellationToken cancellationToken)
		{
			var validationManager = new WasabiCloudInteractionValidationManager(this.log, configuration);

			await validationManager.ValidateKeyNameAndBucketAsync(s3Client, bucketName, keyName, cancellationToken);
		}

		protected override object ReturnRequestedFromGlacierDownloadProgressState()
		{
			return null;
		}

		/// <summary>
		/// Same filter as HandleCreateRequestExceptions, with FileCreationException added.
		/// </summary>
		protected override void HandleInitializeRequestsExceptions(Exception e)
		{
			if (e is WasabiBucketNotFoundException ||
				e is S3BucketNotFoundException ||
				e is S3BucketKeyNotFoundException ||
				e is WasabiBucketKeyNotFoundException ||
				e is CloudInteractionManager.Exceptions.FileCreationException)
			{
				throw e;
			}
		}
	}
}
