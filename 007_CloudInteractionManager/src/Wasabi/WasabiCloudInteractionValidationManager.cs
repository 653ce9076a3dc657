/*
 * Checks a set of Wasabi access details step by step and turns each outcome into a
 * CloudReplicatorValidationAndErrorCodes result. The steps run in this order: required fields,
 * then the service URL, then bucket listing, then a multipart upload probe, then bucket location,
 * then lifecycle rules. When the probe fails, the code works out which region the bucket lives in,
 * retries against it and returns that region as a recommendation. Most exceptions are caught and
 * mapped to results. CredentialsValidationException is logged and rethrown. Every S3 client
 * created along the way is disposed, either before it is replaced or in the final block.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using CloudInteractionManager.Interfaces;
using CloudInteractionManager.Managers;
using CloudInteractionManager.S3Compatible;
using CloudInteractionManager.S3Compatible.Base;
using CloudInteractionManager.S3Compatible.Exceptions;
using CloudInteractionManager.S3Compatible.Interfaces;
using CloudInteractionManager.Wasabi.Exceptions;
using Common;
using Common.Helpers;
using Common.Interfaces;
using Common.Models.S3Compatible;
using Common.Models.Wasabi;
using Microsoft.Extensions.Configuration;
using ReplicatorCommon.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace CloudInteractionManager.Wasabi
{
	/// <summary>
	/// Validates access details against Wasabi, accepting only service URLs built from the known
	/// host and the configured regions, or a loopback URL.
	/// </summary>
	public class WasabiCloudInteractionValidationManager : S3CloudInteractionValidationManager
	{
		List<string> wasabiValidURLsList;

		public WasabiCloudInteractionValidationManager(ILog logger, IConfiguration configuration) : base(logger, configuration)
		{
			wasabiValidURLsList = new List<string>()
			{
				"https://s3.wasabisys.com",
				"http://s3.wasabisys.com"
			};

			// RegionEndpointManager is read once the base constructor has returned. If it is null
			// or lists no regions, only the two bare host URLs above are accepted.
			if (RegionEndpointManager != null && RegionEndpointManager.RegionEndpoints.Any())
			{
				foreach (var region in RegionEndpointManager.RegionEndpoints)
				{
					wasabiValidURLsList.Add("https://s3." + region.SystemName + ".wasabisys.com");
					wasabiValidURLsList.Add("http://s3." + region.SystemName + ".wasabisys.com");
				}
			}
		}

		protected override IS3ClientManager S3ClientManager { get; set; }

		protected sealed override IRegionEndpointManager RegionEndpointManager { get; set; }

		protected override void InitializeRegionEndpointManager()
		{
			RegionEndpointManager = new WasabiRegionEndpointManager(this.configuration, this.logger);
		}

		protected override void InitializeS3Client()
		{
			S3ClientManager = new Managers.S3ClientManager(RegionEndpointManager, logger);
		}

		/// <summary>
		/// Both Throw methods throw themselves and never return. The Exception return type only
		/// lets callers write "throw ThrowBucketNotFoundException(...)" so that the branch visibly
		/// ends there.
		/// </summary>
		protected override Exception ThrowBucketNotFoundException(string errorMessage)
		{
			throw new WasabiBucketNotFoundException(errorMessage);
		}

		protected override Exception ThrowBucketKeyNotFoundException(string errorMessage)
		{
			throw new WasabiBucketKeyNotFoundException(errorMessage);
		}

		/// <summary>
		/// Logs the error, then turns the known error codes into typed exceptions. An unrecognised
		/// code falls through without throwing, so the caller carries on after this call.
		/// </summary>
		protected override void HandleAmazonS3Exception(AmazonS3Exception s3Exception)
		{
			LogValidationException(s3Exception);

			if (s3Exception.ErrorCode == "NoSuchBucket")
			{
				throw ThrowBucketNotFoundException(s3Exception.Message);
			}

			if (s3Exception.ErrorCode == "BadGateway")
			{
				string exceptionMessage = s3Exception.Message;
				throw new BadGatewayException(exceptionMessage);
			}

			if (s3Exception.ErrorCode == "InvalidAccessKeyId")
			{
				throw new InvalidCredentialsException(s3Exception.Message);
			}

			// A redirect to another endpoint is reported the same way as a missing bucket.
			if (s3Exception.ErrorCode == "PermanentRedirect")
			{
				throw ThrowBucketNotFoundException(s3Exception.Message);
			}
		}

		/// <summary>
		/// Returns on the first failing check. The result is Ok only when the bucket is listed, the
		/// multipart probe succeeds, its location is read and it has no lifecycle rules.
		/// </summary>
		public async override Task<S3CredentialsModelValidationResult> ValidateCredentialsAsync(string accessKey, string secretKey, string region, string bucket, string serviceURL, string signatureVersion = null)
		{
			// Starts as null so the final block can dispose it safely when a check returns before
			// any client is built.
			IAmazonS3 s3Client = null;

			IS3ClientStrategy clientCreator = new WasabiClientStrategy(RegionEndpointManager);

			S3Region bucketLocation = null;

			try
			{
				// The ArgumentNullException thrown here reaches the general handler at the end.
				// That handler returns ValidationFailed unless ErrorsHelper sees a lost
				// connection.
				CheckCredentilasForEmptiness(accessKey, secretKey, bucket, region);

				if (string.IsNullOrEmpty(serviceURL))
				{
					return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.ServiceURLNotSpecified);
				}

				// Checked before any client is built, so an unknown URL never causes a network
				// call. A loopback URL (a local stand-in of the service) is accepted too.
				if (!wasabiValidURLsList.Contains(serviceURL) && !(Uri.TryCreate(serviceURL, UriKind.Absolute, out var url) && url.IsLoopback))
				{
					return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.NoInternerConnectionOrIncorrectServiceURL);
				}

				var authModel = new WasabiAuthModel
				{
					AccessKey = accessKey,
					Bucket = bucket,
					LoginRegion = region,
					SecretKey = secretKey,
					ServiceUrl = serviceURL
				};

				s3Client = clientCreator.CreateS3Client(authModel);

				// Listing all buckets needs the account to allow that call. An InvalidAccessKeyId
				// or SignatureDoesNotMatch error here ends in the InvalidCredentials result below.
				var bucektListResponce = await s3Client.ListBucketsAsync();

				// Bucket names are compared with ordinal, case-sensitive string equality.
				var searchedBucket = bucektListResponce.Buckets.SingleOrDefault(b => b.BucketName == bucket);

				if (searchedBucket == null)
				{
					return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.BucketDoesNotExist);
				}

				// When the probe fails, the code next tells a lost connection apart from a wrong
				// region before giving up.
				bool isMultipartUploadSucceded = await TryMultipartUpload(s3Client, bucket);

				if (!isMultipartUploadSucceded)
				{
					// A second listing tests connectivity. Only a connection-lost error ends
					// validation here; any other exception is ignored and the region check goes
					// ahead.
					try
					{
						await s3Client.ListBucketsAsync();
					}
					catch (Exception ex)
					{
						if (ErrorsHelper.DetectConnectionLostException(ex))
						{
							return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
						}
					}

					s3Client.Dispose();

					s3Client = clientCreator.CreateS3Client(authModel);

					// The bucket location is read with a fresh client, because the previous client
					// is disposed above.
					if (!GetBucketLocation(s3Client, authModel.Bucket, out bucketLocation))
					{
						return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.ValidationFailed);
					}

					var recommendEndpoint = RegionEndpointManager.RegionEndpoints.FirstOrDefault(er => er.SystemName == bucketLocation);

					string recommendRegionSystemname = string.Empty;

					string recommendedRegionDisplayName = string.Empty;

					// If bucketLocation is not among the known regions, fall back to the default region
					if (recommendEndpoint == null || bucketLocation.Equals(S3Region.US))
					{
						var defaultRegion = RegionEndpointManager.GetDefaultRegion();

						// LoginRegion is changed on the shared auth model so that the next client
						// is created for the recommended region.
						authModel.LoginRegion = defaultRegion.SystemName;

						recommendRegionSystemname = defaultRegion.SystemName;

						recommendedRegionDisplayName = defaultRegion.DisplayName;
					}
					else
					{
						authModel.LoginRegion = recommendEndpoint.SystemName;

						recommendRegionSystemname = recommendEndpoint.SystemName;

						recommendedRegionDisplayName = recommendEndpoint.DisplayName;
					}

					s3Client.Dispose();

					s3Client = clientCreator.CreateS3Client(authModel);

					// If the probe now succeeds, the region was the cause. A throwing probe then
					// checks for PoorAccountStanding. Any other S3 error code still returns
					// ValidationFailed, carrying the recommended region, and non-S3 exceptions go
					// to the outer handlers.
					var isWrongLocationInBucket = await TryMultipartUpload(s3Client, bucket);

					if (isWrongLocationInBucket)
					{
						try
						{
							await TryMultipartUploadAndThrow(s3Client, bucket);
						}
						catch (AmazonS3Exception acs3ex)
						{
							if (acs3ex.ErrorCode == "PoorAccountStanding")
							{
								return new WasabiCredentialsModelValidationResult((Common.CloudReplicatorValidationAndErrorCodes.WasabiPoorAccountStanding));
							}
						}
						catch (Exception ex)
						{
							throw ex;
						}

						// ValidationFailed carries the region system name and display name so the
						// caller can suggest them.
						return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.ValidationFailed,
							recommendRegionSystemname, recommendedRegionDisplayName);
					}
					else
					{
						// The probe fails in the bucket's own region too, so no region is
						// recommended.
						return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.ValidationFailed);
					}
				}

				// Reached only when the first probe succeeded, with the original client and
				// region.
				if (!GetBucketLocation(s3Client, authModel.Bucket, out bucketLocation))
				{
					return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.ValidationFailed);
				}

				var response = await s3Client.GetLifecycleConfigurationAsync(bucket);

				// Any lifecycle rule gives BucketContainsRules. The download processor treats that
				// result as usable, just like Ok.
				if (response.Configuration.Rules.Any())
				{
					return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.BucketContainsRules);
				}

				return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.Ok);

			}
			catch (AmazonS3Exception s3Ex) when (s3Ex.ErrorCode == "InvalidAccessKeyId" || s3Ex.ErrorCode == "SignatureDoesNotMatch")
			{
				LogValidationException(s3Ex);

				return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.InvalidCredentials);
			}
			catch (AmazonS3Exception s3Ex) when (s3Ex.ErrorCode == "BadGateway")
			{
				LogValidationException(s3Ex);

				return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
			}
			catch (HttpRequestException httpEx)
			{
				LogValidationException(httpEx);

				return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
			}
			catch (CredentialsValidationException credsValEx)
			{
				LogValidationException(credsValEx);

				throw;
			}
			catch (Exception ex)
			{
				LogValidationException(ex);

				if (ErrorsHelper.DetectConnectionLostException(ex))
				{
					return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.NoInternetConnection);
				}

				return new WasabiCredentialsModelValidationResult(Common.CloudReplicatorValidationAndErrorCodes.ValidationFailed);
			}
			finally
			{
				s3Client?.Dispose();
			}
		}

		/// <summary>
		/// Only the access key, secret key and bucket are tested; each null or empty value throws
		/// at the first one missing.
		/// </summary>
		public override void CheckCredentilasForEmptiness(string accessKey, string secretKey, string bucket, string loginRegion)
		{
			if (string.IsNullOrEmpty(accessKey))
			{
				throw new ArgumentNullException("Access key is not supplied");
			}

			if (string.IsNullOrEmpty(secretKey))
			{
				throw new ArgumentNullException("Secret key is not supplied");
			}

			if (string.IsNullOrEmpty(bucket))
			{
				throw new ArgumentNullException("Bucket name is not supplied");
			}
		}
	}
}
