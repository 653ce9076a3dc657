/*
 * Downloads an object from ActiveScale in parts through the shared S3 part downloader, adding
 * ActiveScale-specific exception handling and validation. When a part request fails,
 * HandleExceptionAndThrowAsync asks HandleExceptionAsync for an action. It then rethrows (turning
 * missing bucket, missing key and IO errors into ActiveScale exceptions), or waits the throttling
 * delay and re-enqueues the request, or does nothing. Retries grow currentTimeout through
 * IncreaseTimeSpan, and on a cancelled token the pending queue is cleared and a final cancelled
 * progress is reported. Credential and key checks go to a new
 * ActiveScaleCloudInteractionValidationManager each time.
 */
using System;
using System.Net.Http;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.ActiveScale.Exceptions;
using CloudInteractionManager.AWS.S3;
using CloudInteractionManager.Exceptions;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.ActiveScale;
using Common.Models.S3Compatible;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CloudInteractionManager.ActiveScale
{
	public class ActiveScaleDownloadPartRequestProcessor : S3DownloadPartRequestProcessor
		<ActiveScaleDownloadProgress, ActiveScaleAuthModel>
  {
    public ActiveScaleDownloadPartRequestProcessor(
			IConfiguration configuration,
			IS3ClientStrategy clientCreator,
      ActiveScaleAuthModel authModel,
      ILog log,
      string filePath,
      long minPartSizeAllowed,
			int maxSimultaneousNetConnections,
			int throttlingRetryTimeoutSec,
			string jobMetaInfo) :
			base(configuration,
				clientCreator,
				authModel,
				log,
				filePath,
				minPartSizeAllowed,
				maxSimultaneousNetConnections,
				throttlingRetryTimeoutSec,
				jobMetaInfo)
		{
    }

		/// <summary>
		/// Used when some parts are already downloaded; passes that list to the base and starts the
		/// progress state at Unknown.
		/// </summary>
		public ActiveScaleDownloadPartRequestProcessor(
			IConfiguration configuration,
			IS3ClientStrategy clientCreator,
			ActiveScaleAuthModel authModel,
			ILog log,
			string filePath,
			long minPartSizeAllowed,
			int maxSimultaneousNetConnections,
			int throttlingRetryTimeoutSec,
			List<int> downloadedParts,
			string jobMetaInfo) :
			base(configuration,
				clientCreator,
				authModel,
				log,
				filePath,
				minPartSizeAllowed,
				maxSimultaneousNetConnections,
				throttlingRetryTimeoutSec,
				downloadedParts,
				jobMetaInfo)
		{
			this.downloadProgressState = ActiveScaleDownloadProgressState.Unknown;
		}

		/// <summary>
		/// Runs a full credential validation to decide whether a failed part is worth retrying.
		/// </summary>
		protected override async Task<ExceptionHandlerAction> ValidateCredentialsForExceptionHandling()
		{
			if (this.authModel is ActiveScaleAuthModel activeScaleAuthModel)
			{
				S3CredentialsModelValidationResult credentialsValidationResult = await new ActiveScaleCloudInteractionValidationManager(this.log, this.configuration)
								.ValidateCredentialsAsync(activeScaleAuthModel.AccessKey, activeScaleAuthModel.SecretKey,
																											activeScaleAuthModel.LoginRegion, activeScaleAuthModel.Bucket,
																											activeScaleAuthModel.ServiceUrl);

				log.LogWarning(nameof(ActiveScaleDownloadPartRequestProcessor) + $"::TaskCanceledException. Checking credentials - {credentialsValidationResult.S3CredentialsModelValidationEnum}");
				// Ok, BucketContainsRules and NoInternetConnection all mean the credentials still
				// work, so the failure is taken as transient: the timeout grows and the caller
				// retries.
				if (credentialsValidationResult.S3CredentialsModelValidationEnum
					== CloudReplicatorValidationAndErrorCodes.Ok
					|| credentialsValidationResult.S3CredentialsModelValidationEnum
					== CloudReplicatorValidationAndErrorCodes.BucketContainsRules
					|| credentialsValidationResult.S3CredentialsModelValidationEnum
					== CloudReplicatorValidationAndErrorCodes.NoInternetConnection)
				{
					currentTimeout = IncreaseTimeSpan(currentTimeout);
					return ExceptionHandlerAction.Retry;
				}
			}
			// Reached for any other validation code, and also when authModel is not an
			// ActiveScaleAuthModel.
			return ExceptionHandlerAction.Rethrow;
		}

		/// <summary>
		/// The order of checks matters: these typed bucket and key exceptions are rethrown first,
		/// so they are never retried.
		/// </summary>
		protected override async Task<ExceptionHandlerAction> HandleExceptionAsync(Exception e, GetObjectRequest request, CancellationToken token)
		{
			this.log.LogInfo( nameof( ActiveScaleDownloadPartRequestProcessor ) + $"::{nameof( HandleExceptionAsync )}. Error: " + e.Message + ". Type: " + e.GetType().Name );

			Exception innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf( e );

			if( e is ActiveScaleBucketNotFoundException || e is ActiveScaleBucketKeyNotFoundException ||
				e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException )
			{
				log.LogWarning( nameof( ActiveScaleDownloadPartRequestProcessor ) + $"::Bucket or bucket key was not found." );
				return ExceptionHandlerAction.Rethrow;
			}


			if( innerMostException is TaskCanceledException )
			{
				this.log.LogInfo( nameof( ActiveScaleDownloadPartRequestProcessor ) + "::" + "TaskCanceledException occured. Cancellation token:" +
					$" {token.IsCancellationRequested}. {request.Key}: part {request.ByteRange.FormattedByteRange} - cancelled" );
				// The caller asked to stop, so one last progress is reported with IsCancelled set
				// and 100 percent; None tells the caller neither to retry nor to rethrow.
				if( token.IsCancellationRequested )
				{
					progress.ProgressPercent = 100;
					progress.PartSize = partSize;
					progress.PartNumber = FileHelper.GetPartNumber(fileSize, partSize);
					progress.Bucket = bucketName;
					progress.Path = filePath;
					progress.DownloadProgressState = (ActiveScaleDownloadProgressState)downloadProgressState;
					progress.IsCancelled = true;
					progress.JobMetaInfo = jobMetaInfo;
					// The job token is already cancelled, so the final report uses a token that
					// cannot be cancelled.
					await OnProgressAsync(progress, CancellationToken.None);
					return ExceptionHandlerAction.None;
				}

				// A timeout without cancellation: the returned action is not used, so this only
				// grows currentTimeout when the credentials check out, and the checks below still
				// decide the result.
				await ValidateCredentialsForExceptionHandling();
			}

			if( ErrorsHelper.DetectConnectionLostException( e ) )
			{
				this.log.LogWarning( nameof( ActiveScaleDownloadPartRequestProcessor ) + "::" + "HttpRequestException occured. " + $"{request.Key}. part: {request.ByteRange.FormattedByteRange}" );
				this.currentTimeout = IncreaseTimeSpan( this.currentTimeout );
				return ExceptionHandlerAction.Retry;
			}

			// An AggregateException whose innermost exception is an HTTP failure is retried with a
			// longer timeout.
			if( e is AggregateException &&
				innerMostException is HttpRequestException )
			{
				this.log.LogDebug( nameof( ActiveScaleDownloadPartRequestProcessor ) + "::" + "HttpRequestException occured. " + $"{request.Key}." );
				this.currentTimeout = IncreaseTimeSpan( this.currentTimeout );
				return ExceptionHandlerAction.Retry;
			}

			if( e is AggregateException &&
				innerMostException is AmazonS3Exception )
			{
				this.log.LogWarning( nameof( ActiveScaleDownloadPartRequestProcessor ) + "::" + $"AmazonS3Exception occured. {request.Key}. part: {request.ByteRange.FormattedByteRange}" );
				AmazonS3Exception amazonS3Exception = ( AmazonS3Exception )innerMostException;

				// Retrying cannot cure these three codes; any other S3 error code inside an
				// AggregateException is retried.
				if( amazonS3Exception?.ErrorCode == "NoSuchBucket" ||
					amazonS3Exception?.ErrorCode == "NoSuchKey" ||
					amazonS3Exception?.ErrorCode == "InvalidAccessKeyId" )
				{
					return ExceptionHandlerAction.Rethrow;
				}

				this.currentTimeout = IncreaseTimeSpan( this.currentTimeout );
				return ExceptionHandlerAction.Retry;
			}

			// Covers an S3 error that is the direct inner exception of e rather than one wrapped
			// in an AggregateException; other codes fall through to the stream check.
			AmazonS3Exception amazonS3ExceptionSecond = e.InnerException as AmazonS3Exception;
			if( amazonS3ExceptionSecond != null )
			{
				if( amazonS3ExceptionSecond.ErrorCode == "NoSuchBucket" ||
					amazonS3ExceptionSecond.ErrorCode == "NoSuchKey" )
				{
					this.log.LogDebug( nameof( ActiveScaleDownloadPartRequestProcessor ) + "::" + "AmazonS3Exception occured. Rethrowing." );
					//DO not retry.
					return ExceptionHandlerAction.Rethrow;
				}
			}

			// A failure while copying the response stream is retried like a network error.
			if( e is CopyDataFromActiveScaleStreamException ||
				e is CopyDataFromS3StreamException )
			{
				this.log.LogWarning( nameof( ActiveScaleDownloadPartRequestProcessor ) + "::" + $"CopyDataFromActiveScaleStreamException occured. {request.Key}. part: {request.ByteRange.FormattedByteRange}" );

				this.currentTimeout = IncreaseTimeSpan( this.currentTimeout );
				return ExceptionHandlerAction.Retry;
			}

			// Anything not matched above is rethrown.
			return ExceptionHandlerAction.Rethrow;
		}

		protected override async Task HandleExceptionAndThrowAsync(Exception e, GetObjectRequest request, CancellationToken token)
		{
			ExceptionHandlerAction exceptionHandlingAction = await HandleExceptionAsync(e, request, token);

			Exception innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf( e );

			// Pending requests are cleared on cancellation before the action is carried out, and
			// the Retry branch also skips re-queueing when the token is cancelled.
			if( token.IsCancellationRequested )
			{
				this.ClearRequestQueue();
			}

			switch( exceptionHandlingAction )
			{
				case ExceptionHandlerAction.Rethrow:
				// An innermost IOException, for example, surfaces as
				// ActiveScaleBucketNotFoundException carrying only its message.
				if( innerMostException is IOException )
				{
					//Hiding original exception:
					throw new ActiveScaleBucketNotFoundException( innerMostException.Message );
				}

				// Only the direct inner exception is checked for S3 codes, so an S3 error nested
				// deeper is rethrown as it is.
				if( e.InnerException != null )
				{
					AmazonS3Exception invalidKeyException = e.InnerException as AmazonS3Exception;
					if( invalidKeyException != null )
					{
						if( invalidKeyException?.ErrorCode == "NoSuchBucket" )
						{
							throw new ActiveScaleBucketNotFoundException( e.InnerException.Message );
						}
						else if( invalidKeyException?.ErrorCode == "NoSuchKey" )
						{
							throw new ActiveScaleBucketKeyNotFoundException( e.InnerException.Message );
						}
					}
				}

				throw e;
				// Retry waits throttlingRetryTimeoutSec seconds (a value of 30 means a 30-second
				// pause) and then enqueues the same request again; a null request or a cancelled
				// token re-queues nothing. None has no case and does nothing.
				case ExceptionHandlerAction.Retry:
				if (request != null &&
					!token.IsCancellationRequested)
				{
					log.LogWarning($"Retrying::throttling for {this.throttlingRetryTimeoutSec} seconds...  ");
          await Task.Delay(TimeSpan.FromSeconds(this.throttlingRetryTimeoutSec));
					this.requestsQueue.Enqueue( request );
				}
				break;
			}
		}

		protected override string GetDownloadPertRequestProcessorName()
		{
			return nameof(ActiveScaleDownloadPartRequestProcessor);
		}

		/// <summary>
		/// Only bucket-not-found or key-not-found propagates; any other exception passed here
		/// returns normally.
		/// </summary>
		protected override void HandleCreateRequestExceptions(Exception e)
		{
			if (e is ActiveScaleBucketNotFoundException || e is ActiveScaleBucketKeyNotFoundException ||
				e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException)
			{
				throw e;
			}
		}

		/// <summary>
		/// Key and bucket checks are delegated to a new validation manager built from this
		/// processor's log and configuration.
		/// </summary>
		protected override async Task ValidateKeyNameAndBucketAsync(IAmazonS3 s3Client, string bucketName, string keyName, System.Threading.CancellationToken cancellationToken)
		{
			await new ActiveScaleCloudInteractionValidationManager(
				this.log, this.configuration).ValidateKeyNameAndBucketAsync(s3Client, bucketName, keyName, cancellationToken);
		}

		/// <summary>
		/// Glacier restore is reported as unsupported, and the matching progress state below is
		/// null.
		/// </summary>
		protected override bool IsGlacierSupported()
		{
			return false;
		}

		protected override object ReturnRequestedFromGlacierDownloadProgressState()
		{
			return null;
		}

		/// <summary>
		/// Works like HandleCreateRequestExceptions but also lets FileCreationException through;
		/// all other exceptions return normally.
		/// </summary>
		protected override void HandleInitializeRequestsExceptions(Exception e)
    {
      if (e is ActiveScaleBucketNotFoundException || e is S3BucketNotFoundException || e is S3BucketKeyNotFoundException
				|| e is ActiveScaleBucketKeyNotFoundException
				|| e is FileCreationException)
      {
	      throw e;
      }
    }
  }
}
