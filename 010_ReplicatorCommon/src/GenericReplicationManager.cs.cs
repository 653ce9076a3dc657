/*
 * Runs the cloud replication jobs for one replicator. Public methods check, store and queue
 * upload, download and recovery requests. Two endless loops started by the constructor take one
 * job at a time, hand its items to the resolved uploader or downloader, and poll progress into the
 * database until the job completes, is cancelled or fails. Subclasses supply the name used to
 * resolve every collaborator, build the per-item requests and react to job outcomes through the
 * abstract hooks. The queues, the executing-job map and the deleting and validating lists are
 * shared between caller threads and the loops, so every access to them is made under the static
 * lock objects.
 */
using ReplicatorCommon.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using Common.Interfaces;
using Common.Helpers;
using ReplicatorCommon.Request;
using Common.Models;
using DataAccessLayer.Interfaces;
using ReplicatorCommon.Exceptions;
using DataAccessLayer.Entities;
using Common.Exceptions;
using Common;
using DataAccessLayer.Exceptions;

namespace ReplicatorCommon
{
    /// <summary>
    /// The type parameters fix the concrete entity and model types a subclass uses. Incoming
    /// credentials are checked against TCredentials for uploads, recovery and offline snapshots,
    /// and against TCredentialsShort for snapshot downloads. Jobs read from the database are cast
    /// to TUploadJob or TDownloadJob.
    /// </summary>
    public abstract class GenericReplicationManager<TUploadJob, TDownloadJob, TCredentials, TCredentialsShort, TSnapshot, TSnapshotSettings, TBrowseParameters> : IReplicationManager
       where TUploadJob : UploadJob, new()
       where TDownloadJob : DownloadJob, new()
       where TCredentials : AuthModelBase
       where TCredentialsShort : AuthModelBase
       where TSnapshot : Snapshot, new()
       where TSnapshotSettings : SnapshotSettings
       where TBrowseParameters : BrowsingParametersModel, new()
    {
        #region Fields
        /// <summary>
        /// These lock objects are static, so every instance of the same closed generic type shares
        /// them. WaitForUploadJob nests them in one fixed order: the upload queue lock first, then
        /// the deleting-jobs lock.
        /// </summary>
        protected static object uploadQueueLocker = new object();
        protected static object downloadQueueLocker = new object();
        protected static object currentlyExecutingJobsLock = new object();
        protected static object currentlyDeletingJobsLocker = new object();
        protected static object currentlyValidatingDownloadRepItemsLocker = new object();
        protected static object databaseLocker = new object();
        protected static object downloadDatabaseLocker = new object();
        /// <summary>
        /// Batch size used when ten or more items must be written at once. For example, 2,300 items
        /// are written as 1,000, then 1,000, then 300.
        /// </summary>
        protected static int maxItemsRangeForDatabaseModifying = 1000;
        /// <summary>
        /// Holds the upload jobs that DeleteUpload is working on. WaitForUploadJob will not dequeue
        /// a queue head listed here, and DeleteUpload refuses a second deletion of an id already
        /// listed.
        /// </summary>
        protected List<JobWithSnapshot> currentlyDeletingJobs = new List<JobWithSnapshot>();
        /// <summary>
        /// Keyed by the runtime job type, so it holds at most one executing job per type. The
        /// upload loop removes its entry when a job finishes, but the download loop sets its entry
        /// to null, so readers check both the key and the value.
        /// </summary>
        protected Dictionary<Type, Job> currentlyExecutedJobs = new Dictionary<Type, Job>();
        /// <summary>
        /// Records the pickup time and progress of each executing upload job, keyed by job id. The
        /// entry is added when the loop picks the job up and removed in FinishUploadJob.
        /// </summary>
        protected Dictionary<int, JobMetainfo> jobsMetainfo = new Dictionary<int, JobMetainfo>();
        #endregion

        #region Protected members     
        /// <summary>
        /// Pending jobs are read under uploadQueueLocker and downloadQueueLocker. Deletion swaps in
        /// a new queue instance built by CollectionHelper, so these fields must only be read under
        /// their lock.
        /// </summary>
        protected Queue<TUploadJob> uploadJobs = new Queue<TUploadJob>();
        protected Queue<TDownloadJob> downloadJobs = new Queue<TDownloadJob>();
        /// <summary>
        /// Holds the replication items of snapshot download requests that are between registration
        /// and the finally block of AddDownloadRequest. Concurrent requests check their own paths
        /// against this list.
        /// </summary>
        protected List<ReplicationItem> currentlyValidatingDownloadRepItems = new List<ReplicationItem>();
        /// <summary>
        /// Lower-case paths of the current request's snapshot that appear in Created or Running
        /// download jobs. These lists are recomputed for every download request, and if either one
        /// is non-empty ValidateSnapshotBeforeStartingDownloadJob refuses the request.
        /// </summary>
        protected List<string> currentlyExecutingDownloadPaths = new List<string>();
        /// <summary>
        /// Lower-case paths of the current request's snapshot that other requests are still
        /// validating.
        /// </summary>
        protected List<string> currentlyValidatingDownloadPaths = new List<string>();
        protected ILog logger;
        protected IDownloadJobUnitOfWork downloadJobUnitOfWork;
        protected IUploadJobUnitOfWork uploadJobUnitOfWork;
        protected IReplicationUnitOfWork replicationUnitOfWork;
        protected IReplicationItemsUploader uploader;
        protected IReplicationItemsDownloader downloader;
        protected ICloudSnapshotRemover cloudSnapshotRemover;
        protected IValidationManager validationManager;
        protected IReplicationItemsBrowser itemsBrowser;


        /// <summary>
        /// The returned name is the key used to resolve every collaborator. It is called from the
        /// base constructor, which runs before the derived constructor body, so it must not depend
        /// on fields that the derived constructor sets.
        /// </summary>
        protected abstract string GetReplicatorName();

        /// <summary>
        /// Builds the request that changes a replication item's tier. Nothing shown in this class
        /// calls it.
        /// </summary>
        protected abstract ReplicationItemChangeTierRequest CreateChangeTierRequest(AuthModelBase authModelBase, ReplicationItem ri, CancellationToken cancellationToken);
        protected abstract ReplicationItemUploadRequest CreateUploadRequest(UploadJobItem i, CancellationToken cancellationToken);

        /// <summary>
        /// Returns the items whose earlier upload cannot be resumed; FixBrokenUploads resets them
        /// to zero progress. A TaskCanceledException from this call marks the job cancelled, and
        /// any other exception marks it failed.
        /// </summary>
        protected abstract List<UploadJobItem> FindInvalidUploads(UploadJob job);
        /// <summary>
        /// The upload loop calls these outcome hooks and then FinishUploadJob saves the job. The
        /// loop itself only ever assigns Running, so any final status that gets saved comes from
        /// these hooks.
        /// </summary>
        protected abstract void HandleUploadJobCompleted(UploadJob job);
        protected abstract void HandleUploadJobCancelled(UploadJob job);
        protected abstract void HandleUploadJobFailed(UploadJob job, string errorMessage);

        /// <summary>
        /// Called when the downloader accepts the request list (code 0), before the items are
        /// enqueued.
        /// </summary>
        protected abstract void HandleDownloadJobCanBePerfomed(DownloadJob job);

        /// <summary>
        /// Like the upload hooks, these run before FinishDownloadJob saves the job. The download
        /// loop itself only assigns Running or Failed.
        /// </summary>
        protected abstract void HandleDownloadJobCompleted(DownloadJob job);
        protected abstract void HandleDownloadJobCancelled(DownloadJob job);

        /// <summary>
        /// Receives the error messages of the failing responses joined into one string.
        /// </summary>
        protected abstract void HandleDownloadJobFailed(DownloadJob job, string errorMessage);

        /// <summary>
        /// Called for any non-zero code from CanDownloadRequestBeAdded; FinishDownloadJob follows
        /// directly.
        /// </summary>
        protected abstract void HandleDownloadJobCanNotBePerformed(DownloadJob job);
        /// <summary>
        /// The download loop calls this with CancellationToken.None for each item below 100
        /// percent.
        /// </summary>
        protected abstract ReplicationItemDownloadRequest CreateDownloadRequest(Job j, DownloadJobItem i, CancellationToken cancellationToken);

        /// <summary>
        /// Runs after credential validation and the cloud lookup, but before the job record is
        /// written. If it throws, nothing is stored.
        /// </summary>
        protected abstract void AdditionalOperationsBeforeStartRecoveryDownload(AuthModelBase credentials, IEnumerable<string> filePaths);
        /// <summary>
        /// Rebuilds credentials from stored snapshot settings. Cloud deletion and upload
        /// verification use these credentials rather than the caller's.
        /// </summary>
        protected abstract AuthModelBase ConvertSettings(SnapshotSettings snapshotSettings);
        /// <summary>
        /// DeleteUpload calls this before deleting the job record, so the snapshot's cloud objects
        /// are removed first.
        /// </summary>
        protected abstract void RemoveSnapshotFromCloudSafe(Snapshot snapshot);
        /// <summary>
        /// Runs after validation and before the database insert. If it throws, the request ends
        /// with nothing stored.
        /// </summary>
        protected abstract void AdditionalOperationsBeforeStartingUpload(AuthModelBase credentials, IEnumerable<string> filePathes);
        #endregion
        #region Public members
        /// <summary>
        /// The order matters. Collaborators are resolved first because the restart methods use the
        /// units of work. Stored jobs are then re-queued, so they sit ahead of any request made
        /// after construction. Finally the uploader and downloader are started before the loops
        /// that feed them.
        /// </summary>
        public GenericReplicationManager(ICloudReplicatorResolver resolver, ILog logger)
        {
            this.logger = logger;
            this.ResolveDependencies(resolver);

            this.StartAlreadyRunningUploads();
            this.StartAlreadyRunningDownloads();

            this.uploader.Start();
            this.downloader.Start();

            // Each loop runs forever and blocks on Wait calls, so each task occupies a pool thread
            // for the life of the process. The task references are not kept.
            var processUploadQueue = new Task(() =>
            {
                this.ProcessUploadQueue();
            });
            processUploadQueue.Start();

            var processDownloadQueue = new Task(() =>
            {
                this.ProcessDownloadQueue();
            });
            processDownloadQueue.Start();
        }

        /// <summary>
        /// AddUploadRequest refuses any path for which this returns false, meaning an upload job
        /// already records it.
        /// </summary>
        public virtual bool CheckIfPathDoesNotExist(string filePath)
        {
            return !this.uploadJobUnitOfWork.CheckIfPathExists(filePath);
        }

        
        /// <summary>
        /// Checks, in order: the credential type, a non-empty list, duplicate paths, that each file
        /// exists on disk and is not already recorded, then remote credential validation and the
        /// subclass pre-step. It then inserts the job and enqueues it. A failure before the insert
        /// leaves nothing stored. A DALException becomes AddUploadJobException; other exceptions
        /// are logged and rethrown.
        /// </summary>
        public UploadJob AddUploadRequest(AuthModelBase credentialsBase, ValidationParamsBase validationParams, IEnumerable<string> filePaths)
        {
            TUploadJob job = default(TUploadJob);
            try
            {
                if (!(credentialsBase is TCredentials))
                {
                    throw new Exception(this.GetType().Name + "::Invalid credentials type. Expecting " + typeof(TCredentials).Name);
                }
                if (filePaths == null || !filePaths.Any())
                {
                    string errorMessage = this.GetType().Name + "::No any items were found for uploading";
                    this.logger.LogError(errorMessage);
                    throw new ArgumentException(errorMessage);
                }
                // Uses the default ordinal string comparison. For example, ["a", "b", "a"] yields
                // ["a"], while "A" and "a" are not treated as duplicates.
                var duplicatedPathes = filePaths.GroupBy(x => x).Where(group => group.Count() > 1).Select(group => group.Key).ToList();
                if (duplicatedPathes.Any())
                {
                    throw new ArgumentException("Found duplicated file Pathes: " + StringHelper.IEnumerableToString(duplicatedPathes));
                }

                this.logger.LogInfo(this.GetType().Name + "::Accepting request for uploading. Files: " + filePaths.IEnumerableToString());

                foreach (string filePath in filePaths)
                {
                    // The first missing or already-recorded path throws, so any paths after it are
                    // not checked.
                    if (!FileHelper.FileExists(filePath))
                    {
                        throw new FileNotFoundException(this.GetType().Name + "::File \"" + filePath + "\" does not exist");
                    }
                   
                    if (!this.CheckIfPathDoesNotExist(filePath))
                    {
                        throw new ReplicationItemAlreadyExistsException(filePath, this.GetType().Name + "::Item \"" + filePath + "\" already exists");
                    }
                }

                // This cloud-side check runs only after all local checks pass, so a bad file list
                // fails without contacting the cloud.
                this.validationManager.ValidateCredentialsAndThrow(credentialsBase, validationParams, this.logger);

                this.AdditionalOperationsBeforeStartingUpload(credentialsBase, filePaths);

                job = (TUploadJob)this.uploadJobUnitOfWork.AddUploadJobToDb<TSnapshot,TSnapshotSettings,TUploadJob>(credentialsBase, filePaths);
                // Each queued job gets its own token source. CreateUploadRequests passes its token
                // into every item request, and DeleteUpload cancels through it.
                job.CancellationTokenSource = new CancellationTokenSource();

                // Enqueued under the lock because the upload loop dequeues at the same time.
                lock (uploadQueueLocker)
                {
                    this.uploadJobs.Enqueue(job);
                }
            }
            catch (DataAccessLayer.Exceptions.DALException e)
            {
                // The data-layer failure is replaced by AddUploadJobException carrying the
                // original message.
                LogError(e, "Failed to add upload request.");
                throw new AddUploadJobException("Failed to add upload job. Message: " + e.Message);
            }
            catch (Exception e)
            {
                LogError(e, "Failed to add upload request.");
                throw;
            }            
            return job;
        }

        /// <summary>
        /// Stores a download job for the items of a stored snapshot and queues it. The snapshot's
        /// items are registered as validating while the checks run, so a second request for the
        /// same paths is refused until this one is queued.
        /// </summary>
        public DownloadJob AddDownloadRequest(AuthModelBase credentialsBase, int snapshotId)
        {
            TDownloadJob downloadJob = default(TDownloadJob);
            Snapshot snapshot = null;
            try
            {
                if (!(credentialsBase is TCredentialsShort))
                {
                    throw new Exception("Invalid credentials type. Expecting " + typeof(TCredentialsShort).Name);
                }

                // The lookup is typed to TSnapshot, so a snapshot of another replicator type
                // counts as not found.
                snapshot = this.replicationUnitOfWork.GetSnapshots<TSnapshot>(new List<int> { snapshotId }).FirstOrDefault();
                if (snapshot == null)
                {
                    throw new SnapshotNotFoundException(snapshotId, string.Format("Snapshot of type {0} with id: {1} was not found", typeof(TSnapshot).Name, snapshotId));
                }

                this.logger.LogInfo(this.GetType().Name + "::Accepting request for downloading snapshot " + snapshotId);
                // Registration must come before validation: it fills the overlap lists that
                // ValidateSnapshotBeforeStartingDownloadJob checks on the next line.
                this.AddCurrentlyValidatingDownloadRepItems(snapshot);
                this.ValidateSnapshotBeforeStartingDownloadJob(credentialsBase, snapshot);

                // The snapshot's items stay registered until the finally block, which also runs
                // after this insert and enqueue succeed.
                downloadJob = (TDownloadJob)this.downloadJobUnitOfWork.AddDownloadJobToDb<TSnapshot, TDownloadJob>(snapshotId);
                downloadJob.CancellationTokenSource = new CancellationTokenSource();

                lock (downloadQueueLocker)
                {
                    this.downloadJobs.Enqueue(downloadJob);
                }
            }
            catch (DALException e)
            {
                LogError(e, "Failed to add download request.");
                throw new AddDownloadJobException("Failed to add download job. Message: " + e.Message);
            }
            catch (Exception e)
            {
                LogError(e, "Failed to add download request.");
                throw;
            }
            finally
            {
                // When the snapshot lookup failed, snapshot is null and null is passed, which
                // RemoveAlreadyValidatedDownloadRepItems ignores.
                this.RemoveAlreadyValidatedDownloadRepItems(snapshot?.ReplicationItems);
            }
            return downloadJob;
        }

        /// <summary>
        /// Needs no stored snapshot. The downloader looks up the given paths in the cloud, and the
        /// database then stores a recovery job for those items. None of the overlap checks used by
        /// AddDownloadRequest are made here.
        /// </summary>
        public DownloadJob AddDownloadRequestForRecovery(AuthModelBase credentialsBase, ValidationParamsBase validationParams, IEnumerable<string> filePaths)
        {
            TDownloadJob downloadJob = default(TDownloadJob);
            try
            {
                if (!(credentialsBase is TCredentials))
                {
                    throw new Exception("Invalid credentials type. Expecting " + typeof(TCredentials).Name);
                }

                TCredentials credentials = (TCredentials)credentialsBase;

                // Created before the cloud lookup, so the same source governs that lookup and
                // later becomes the job's CancellationTokenSource.
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                
                if (filePaths == null || !filePaths.Any())
                {
                    string errorMessage = "No any items were found for downloading";
                    this.logger.LogError(errorMessage);
                    throw new ArgumentException(errorMessage);
                }

                this.validationManager.ValidateCredentialsAndThrow(credentials, validationParams, this.logger);

                // Uses the job's own token, so cancelling this source also stops this lookup.
                var replicationItems = this.downloader.GetReplicationItemsInfoForRecoveryDownload(credentials, filePaths, cancellationTokenSource.Token);

                this.AdditionalOperationsBeforeStartRecoveryDownload(credentials, filePaths);
                downloadJob = (TDownloadJob)this.downloadJobUnitOfWork.AddDownloadJobToDbRecoveryMode<TDownloadJob, TSnapshot, TSnapshotSettings>(credentials, replicationItems);
                downloadJob.CancellationTokenSource = cancellationTokenSource;

                lock (downloadQueueLocker)
                {
                    this.downloadJobs.Enqueue(downloadJob);
                }
            }
            catch (DALException e)
            {
                LogError(e, "Failed to add download request.");
                throw new AddDownloadJobException("Failed to add download job. Message: " + e.Message);
            }
            catch (Exception e)
            {
                LogError(e, "Failed to add download request.");
                throw;
            }
            return downloadJob;
        }

        /// <summary>
        /// Records a snapshot for files that are already in the cloud, without uploading anything.
        /// Each path's file name is looked up with a one-result prefix browse. If any name is
        /// missing, a FileNotFoundException lists the missing names and nothing is stored.
        /// </summary>
        public Snapshot AddSnapshotForOfflineUpload(AuthModelBase credentialsBase, ValidationParamsBase validationparameters, IEnumerable<string> filePaths)
        {
            try
            {
                if (!(credentialsBase is TCredentials))
                {
                    throw new Exception("Invalid credentials type. Expecting " + typeof(TCredentials).Name);
                }

                TCredentials credentials = (TCredentials)credentialsBase;

                if (filePaths == null || !filePaths.Any())
                {
                    string errorMessage = "No any items were found for downloading";
                    this.logger.LogError(errorMessage);
                    throw new ArgumentException(errorMessage);
                }

                this.validationManager.ValidateCredentialsAndThrow(credentials, validationparameters, this.logger);

                var items = new List<BaseCloudReplicationItemInfo>();
                var notFounds = new List<string>();
                foreach (var path in filePaths)
                {
                    var filename = FileHelper.GetFileName(path);

                    TBrowseParameters bp = new TBrowseParameters();
                    // The match is by prefix with one result, so the returned key is one that
                    // starts with the file name. Unlike VerifyAllItemsAreUploaded, no exact
                    // KeyName comparison is made.
                    bp.Prefix = filename;
                    bp.MaxNumberOfKeysInResponse = 1;
                    // Result blocks until the browse finishes. A failure arrives as an
                    // AggregateException, which LogError unwraps to the innermost exception.
                    var replItems = this.itemsBrowser.GetItemsInCloudSafe(credentials, bp).Result;

                    if (replItems != null && replItems.Any())
                    {
                        var replItem = replItems.First();
                        // The local path is copied onto the cloud info so the converted
                        // replication item keeps it.
                        replItem.FilePath = path;
                        items.Add(replItem);
                    }
                    else
                    {
                        notFounds.Add(filename);
                    }
                }

                if (notFounds.Any())
                {
                    throw new FileNotFoundException("Files: " + StringHelper.IEnumerableToString(notFounds) + " wasn't found in cloud");
                }

                // Converted items get id 0 and location Both, because the data is already in the
                // cloud.
                var repItems = this.ConvertItemsFromCloudToReplicationItems(items);

                var snapshot = this.uploadJobUnitOfWork.AddSnapshotForOfflineUpload<TSnapshot, TSnapshotSettings>(credentials, repItems);

                return snapshot;



            }
            catch (DataAccessLayer.Exceptions.DALException e)
            {
                LogError(e, "Failed to add offline upload request.");
                throw new AddUploadJobException("Failed to add offline upload. Message: " + e.Message);
            }
            catch (Exception e)
            {
                LogError(e, "Failed to add offline upload request.");
                throw;
            }
        }

        public List<UploadJob> GetUploadJobs(int startInterval, int stopInterval)
        {
            // The ids come from CollectionHelper.GetRange for the interval. Ids with no job of
            // type TUploadJob are simply absent from the result.
            List<TUploadJob> tUploadJobs = this.uploadJobUnitOfWork.GetUploadJobsById<TUploadJob>(CollectionHelper.GetRange(startInterval, stopInterval).ToList());
            List<UploadJob> uploadJobs = tUploadJobs.OfType<UploadJob>().ToList();
            if (uploadJobs == null && !uploadJobs.Any())
            {
                string errorMessage = string.Format("Upload jobs of type '{0}' with interval '{1}-{2}' were not found", typeof(TUploadJob).Name, startInterval, stopInterval);
                this.logger.LogError(errorMessage);
                throw new DataAccessLayer.Exceptions.DALException(errorMessage);
            }
            
            return uploadJobs;

        }

        public UploadJob GetUploadJobBySnapshotId(int snapshotId)
        {
            UploadJob uploadJob = this.uploadJobUnitOfWork.GetUploadJobBySnapshotId<TUploadJob>(snapshotId);
            return uploadJob;
        }

        public List<DownloadJob> GetDownloadJobsBySnapshotId(int snapshotId)
        {
            List<DownloadJob> dowloadJobs = this.downloadJobUnitOfWork.GetDownloadJobsBySnapshotId(snapshotId);
            return dowloadJobs;
        }

        public List<DownloadJob> GetDownloadJobs(int startInterval, int stopInterval)
        {
            // Unlike GetSnapshots, an interval with no matching jobs returns an empty list rather
            // than throwing.
            List<TDownloadJob> tDownloadJobs = this.downloadJobUnitOfWork.GetDownloadJobsById<TDownloadJob,TSnapshot>(CollectionHelper.GetRange(startInterval, stopInterval).ToList());
            List<DownloadJob> downloadJobs = tDownloadJobs.OfType<DownloadJob>().ToList();
            return downloadJobs;
        }

        public List<Snapshot> GetSnapshots(int startInterval, int stopInterval)
        {
            List<TSnapshot> tSnapshots = this.replicationUnitOfWork.GetSnapshots<TSnapshot>(CollectionHelper.GetRange(startInterval, stopInterval).ToList());
            List<Snapshot> snapshots = tSnapshots.OfType<Snapshot>().ToList();
            // An empty result throws ArgumentException instead of returning an empty list.
            if (!snapshots.Any())
            {
                string errorMessage = string.Format("No any snapshots were found from {0}-{1}", startInterval, stopInterval);
                this.logger.LogError(errorMessage);
                throw new ArgumentException(errorMessage);
            }
            return snapshots;
        }

        public List<ReplicationItem> GetReplicationItemsForUploadJob(int uploadJobId)
        {
            // First throws InvalidOperationException when the job or its snapshot is missing. The
            // lookups are untyped, so no check against TUploadJob is made.
            UploadJob uploadJob = this.uploadJobUnitOfWork.GetUploadJobsById(new List<int> { uploadJobId }).First();
            Snapshot snapshot = this.replicationUnitOfWork.GetSnapshots(new List<int> { uploadJob.UploadSnapshot.Id }).First();
            return snapshot.ReplicationItems.ToList();
        }

        /// <summary>
        /// Each single-item getter below logs and throws DALException when the typed lookup returns
        /// nothing.
        /// </summary>
        public UploadJob GetUploadJob(int id)
        {
            TUploadJob uploadJob = this.uploadJobUnitOfWork.GetUploadJobsById<TUploadJob>(new List<int> { id }).FirstOrDefault();
            if (uploadJob == null)
            {
                var errorMessage = string.Format("Upload job of type {0} with id: {1} was not found", typeof(TUploadJob).Name, id);
                this.logger.LogError(errorMessage);
                throw new DataAccessLayer.Exceptions.DALException(string.Format("Upload job of type {0} with id: {1} was not found", typeof(TUploadJob).Name, id));
            }
            return uploadJob;
        }

        public DownloadJob GetDownloadJob(int id)
        {
            TDownloadJob downloadJob = this.downloadJobUnitOfWork.GetDownloadJobsById<TDownloadJob,TSnapshot>(new List<int> { id }).FirstOrDefault();
            if (downloadJob == null)
            {
                string errorMessage = string.Format("Download job of type {0} with id: {1} was not found", typeof(TDownloadJob).Name, id);
                this.logger.LogError(errorMessage);
                throw new DataAccessLayer.Exceptions.DALException(errorMessage);
            }
            return downloadJob;
        }

        public Snapshot GetSnapshot(int id)
        {
            TSnapshot snapshot = this.replicationUnitOfWork.GetSnapshots<TSnapshot>(new List<int> { id }).FirstOrDefault();
            if (snapshot == null)
            {
                string errorMessage = string.Format("Snapshot of type {0} with id: {1} was not found", typeof(TSnapshot).Name, id);
                this.logger.LogError(errorMessage);
                throw new DataAccessLayer.Exceptions.DALException(errorMessage);
            }
            return snapshot;
        }

        /// <summary>
        /// Looks up by full item path; GetSnapshotByItemName below looks up by item name. Both
        /// throw DALException when nothing is found.
        /// </summary>
        public Snapshot GetSnapshotByItemPath(string path)
        {
            Snapshot snapshot = this.replicationUnitOfWork.GetSnapshotByItemPath<TSnapshot>(path);
            if (snapshot == null)
            {
                string errorMessage = "Snapshot of type " + typeof(TSnapshot).Name + " with path: " + path + " was not found";
                this.logger.LogError(errorMessage);
                throw new DataAccessLayer.Exceptions.DALException(errorMessage);
            }
            return snapshot;
        }

        public Snapshot GetSnapshotByItemName(string path)
        {
            var snapshot = this.replicationUnitOfWork.GetSnapshotByItemName<TSnapshot>(path);
            if (snapshot == null)
            {
                string errorMessage = "Snapshot of type " + typeof(TSnapshot).Name + " with path: " + path + " was not found";
                this.logger.LogError(errorMessage);
                throw new DataAccessLayer.Exceptions.DALException("Snapshot of type " + typeof(TSnapshot).Name + " with path '" + path +"' was not found");
            }
            return snapshot;
        }


        /// <summary>
        /// Removes a snapshot's files from the cloud, then deletes its database record. Only
        /// snapshots of this manager's type in the Committed state are accepted. The cloud
        /// removal is awaited synchronously before the database delete, so a cloud failure leaves
        /// the record in place. Cloud objects are addressed by file name only.
        /// </summary>
        public Snapshot DeleteSnapshotFromCloud(int id)
        {
            this.logger.LogInfo(string.Format("Deleting snapshot {0} from cloud", id));
            try
            {
                // First throws InvalidOperationException for an unknown id. That lands in the
                // general catch and is rethrown unwrapped rather than as DeleteSnapshotException.
                Snapshot snapshot = this.replicationUnitOfWork.GetSnapshots(new List<int> { id }).First();
                if (!(snapshot is TSnapshot))
                {
                    throw new DeleteSnapshotException(string.Format("Expecting type {0} for snapshot {1}", typeof(TSnapshot).Name, id), id);
                }
                if (snapshot.SnapshotStatus != SnapshotStatusEnum.Committed)
                {
                    throw new DeleteSnapshotException(string.Format("Snapshot {0} should be in {1} state", id, SnapshotStatusEnum.Committed), id);
                }
                // Only the file name is kept, so two items in different folders with the same name
                // map to the same cloud key.
                List<string> itemNames = snapshot.ReplicationItems.Select(i => FileHelper.GetFileName(i.Path)).ToList();
                AuthModelBase credentials = this.ConvertSettings(snapshot.SnapshotSettings);
                Task r = cloudSnapshotRemover.RemoveSnapshotFromCloud(credentials, itemNames);
                // Wait surfaces a cloud failure as an AggregateException. The general catch logs
                // its innermost message and rethrows it, and the database delete is skipped.
                r.Wait();
               
                return this.replicationUnitOfWork.DeleteSnapshot<TSnapshotSettings>(snapshot);

            }
            catch (DataAccessLayer.Exceptions.DALException e)
            {
                string errorMessage = string.Format("Failed to delete snapshot {0} from cloud", id);
                LogError(e, errorMessage);
                // A data-layer failure becomes DeleteSnapshotException; the original message
                // reaches only the log.
                throw new DeleteSnapshotException(string.Format("Failed to delete snapshot {0} from cloud", id), id);
            }
            catch (Exception e)
            {
                LogError(e, string.Format("Failed to delete snapshot {0} from cloud.", id));
                throw;
            }
        }

        /// <summary>
        /// Deletes only the database record and leaves cloud objects alone. The not-found case is
        /// raised as DALException so the catch turns it into DeleteSnapshotException with the
        /// reason in its message. Other exceptions propagate without being logged.
        /// </summary>
        public Snapshot DeleteSnapshotFromDatabase(int id)
        {
            this.logger.LogInfo(string.Format("Deleting snapshot {0} from database", id));
            try
            {
                TSnapshot tSnapshot = this.replicationUnitOfWork.GetSnapshots<TSnapshot>(new List<int> { id }).FirstOrDefault();
                if (tSnapshot == null)
                {
                    throw new DALException(string.Format("Snapshot of type {0} with id: {1} was not found", typeof(TSnapshot).Name, id));
                }

                Snapshot softDeletedSnapshot = this.replicationUnitOfWork.DeleteSnapshot<TSnapshotSettings>(tSnapshot);
                return softDeletedSnapshot;


            }
            catch (DALException e)
            {
                string errorMessage = string.Format("Failed to delete snapshot {0} from database. {1}", id, e.Message);
                LogError(e, errorMessage);
                throw new DeleteSnapshotException(errorMessage, id);
            }
        }

        public Snapshot DeleteSnapshotWithJobCheck(int snapshotId)
        {
            this.logger.LogInfo(string.Format("DeleteSnapshotWithJobCheck. Snapshot id: {0}", snapshotId));
            var jobs = this.GetAllJobsBySnapshot(snapshotId);
            // Created counts as active as well as Running, so a queued job that has not started
            // also blocks deletion. The exception carries the blocking job ids.
            var activeJobs = jobs.Where(s => s.Status == DataAccessLayer.Entities.JobStatusEnum.Running || s.Status == DataAccessLayer.Entities.JobStatusEnum.Created);
            if (activeJobs.Any())
            {
                var ids = activeJobs.Select(j => j.Id).IEnumerableToString();
                throw new DeleteSnapshotException(string.Format("The following jobs: {0} associated with snapshot {1} are running", ids, snapshotId) , snapshotId, activeJobs.Select(j => j.Id).ToList());
            }
            // This path still requires the Committed state checked in DeleteSnapshotFromCloud.
            return DeleteSnapshotFromCloud(snapshotId);

        }

        /// <summary>
        /// Looks for the job in the queue. If it is not queued, cancels it when it is the executing
        /// download. Then reloads it, waits for a final status if something was executing, deletes
        /// the record, and drops the job from the queue.
        /// </summary>
        public DownloadJob DeleteDownload(int downloadId)
        {
            try
            {
                bool isExecuting = false;
                this.logger.LogInfo(string.Format("Delete download job {0} request", downloadId));
                TDownloadJob job = default(TDownloadJob);
                
                lock (downloadQueueLocker)
                {
                    // A job found in the queue is not removed here; that happens only after the
                    // database delete at the end.
                    job = this.downloadJobs.FirstOrDefault(j => j.Id == downloadId);
                }
                    // Cancel job if it is currently executing.
                if (job == null)
                {
                    lock (currentlyExecutingJobsLock)
                    {
                        // isExecuting is set whenever any download of this type is executing. The
                        // id check that follows decides only whether to cancel.
                        if (this.currentlyExecutedJobs.ContainsKey(typeof(TDownloadJob)))
                        {
                            job = (TDownloadJob)currentlyExecutedJobs[typeof(TDownloadJob)];
                            isExecuting = true;
                        }
                        if(job != null && job.Id == downloadId)
                        {
                            job.CancellationTokenSource.Cancel();
                        }
                    }
                }

                TDownloadJob downloadJob;
                downloadJob = (TDownloadJob)this.downloadJobUnitOfWork.GetDownloadJobsById<TDownloadJob,TSnapshot>(new List<int> { downloadId }).FirstOrDefault();
                if (downloadJob != null && downloadJob.GetType() != typeof(TDownloadJob))
                {
                    throw new WrongJobTypeException("Wrong job type. Expected: " + downloadJob.GetType().Name + ", Actual: " + typeof(TDownloadJob).Name);
                }
                job = downloadJob;
               
                if (job == null)
                {
                    throw new DeleteDownloadJobException(string.Format("Failed to find download job {0}", downloadId));
                }
                if (isExecuting)
                {
                    int retries = 0;
                    int maxRetries = 100;
                   
                    // Polls up to 101 times (retries 0 to 100), one second apart, for Cancelled,
                    // Completed or Failed. After about 101 seconds the deletion goes ahead
                    // whatever the status.
                    while (job.Status != JobStatusEnum.Cancelled && job.Status != JobStatusEnum.Completed && job.Status != JobStatusEnum.Failed && retries <= maxRetries)
                    {
                        job = this.downloadJobUnitOfWork.GetDownloadJobsById<TDownloadJob, TSnapshot>(new List<int> { downloadId }).FirstOrDefault();
                        Task.Delay(1000).Wait();
                        logger.LogError(string.Format("Job status: {0}. Wait download job {1} to be {2}, {3} or {4}. Retry count: {5} of {6}", job.Status, job.Id, JobStatusEnum.Completed, JobStatusEnum.Cancelled, JobStatusEnum.Failed, retries, maxRetries));
                        retries++;
                    }
                }


                // The record is deleted before the queue entry is removed, so the loop could still
                // dequeue a job whose record is gone.
                downloadJobUnitOfWork.DeleteDownloadJob(job);
                lock(downloadQueueLocker)
                {
                    if (this.downloadJobs.Select(s => s.Id).Contains(job.Id))
                    {
                        // RemoveElementFromQueue returns a new queue that keeps every other job in
                        // order. It is assigned under the same lock as the membership check.
                        this.downloadJobs = CollectionHelper.RemoveElementFromQueue(this.downloadJobs, job, this.CompareDownloadJobs);
                    }
                }
                this.logger.LogInfo(string.Format("Deletion of download job {0} was successfull", downloadId));
                return job;

            }
            catch (DeleteDownloadJobException e)
            {
                // Replaced by a new DeleteDownloadJobException with a generic message; the
                // original message is only logged.
                string errorMessage = string.Format("Failed to delete download job with id: {0}.", downloadId);
                LogError(e, errorMessage);
                throw new DeleteDownloadJobException(errorMessage);
            }
            catch (Exception e)
            {
                LogError(e, string.Format("Failed to delete download job with id: {0}.", downloadId));
                throw;
            }
        }

        /// <summary>
        /// Checks the job type and marks the job as deleting. Refuses if other active jobs share
        /// its snapshot. Then drops the job from the queue, or cancels it if it is executing, waits
        /// for a final status, removes its snapshot's cloud objects through the subclass, and
        /// deletes the record. The mark is cleared in finally.
        /// </summary>
        public virtual UploadJob DeleteUpload(int uploadId)
        {
            bool isExecuting = false;
            this.logger.LogInfo(string.Format("Delete upload job {0} request. Type: {1}", uploadId, typeof(TUploadJob).Name));
            TUploadJob uploadJob = default(TUploadJob);
            JobWithSnapshot jobWithSnapshot = null;
            try
            {
                var u = this.uploadJobUnitOfWork.GetUploadJobsById(new List<int> { uploadId }).FirstOrDefault();
                if (u != null)
                {
                  if(u.GetType() != typeof(TUploadJob))
                    {
                        throw new WrongJobTypeException("Wrong job type. Expected: " + u.GetType().Name + ", Actual: " + typeof(TUploadJob).Name);
                    }
                    lock(currentlyDeletingJobsLocker)
                    {
                        if (this.currentlyDeletingJobs.Any(j => j.JobId == uploadId))
                        {
                            throw new DeleteUploadJobException(string.Format("Upload job {0} was already marked for deletion", uploadId), uploadId);
                        }
                        // Requires the job's UploadSnapshot to be loaded by the unit of work; its
                        // id is used for the active-jobs check.
                        jobWithSnapshot = new JobWithSnapshot(u.Id, u.UploadSnapshot.Id);

                        // Marking the job before the queue removal below means WaitForUploadJob
                        // cannot dequeue it in between, because that method skips a marked queue
                        // head.
                        this.currentlyDeletingJobs.Add(jobWithSnapshot);
                    }

                }
                else
                {
                    throw new DeleteUploadJobException(string.Format("No upload job with id {0} was found", uploadId), uploadId);
                }

                // Excludes this job itself. Any other Created or Running upload or download on the
                // same snapshot blocks the delete.
                List<Job> jobs = this.GetAllJobsBySnapshot(jobWithSnapshot.SnapshotId).Where(j => j.Id != uploadId && (j.Status == JobStatusEnum.Created || j.Status == JobStatusEnum.Running)).ToList();
                if(jobs.Any())
                {
                    throw new DeleteUploadJobException(string.Format("Can not delete upload job {0}, because the following jobs {1} are running", uploadId, jobs.Select(j => j.Id).IEnumerableToString()), uploadId, jobs.Select(j => j.Id).ToList());
                }
                lock (uploadQueueLocker)
                {
                    uploadJob = this.uploadJobs.FirstOrDefault(j => j.Id == uploadId);
                    if (uploadJob != null)
                    {
                        this.uploadJobs = CollectionHelper.RemoveElementFromQueue(this.uploadJobs, uploadJob, this.CompareUploadJobs);
                    }
                }

                // Cancel job if it is currently executing.
                if (uploadJob == null)
                {
                    lock (currentlyExecutingJobsLock)
                    {
                        if (this.currentlyExecutedJobs.ContainsKey(typeof(TUploadJob)))
                        {
                            uploadJob = (TUploadJob)currentlyExecutedJobs[typeof(TUploadJob)];
                            isExecuting = true;
                        }
                        // Cancelling the token only requests a stop. The executing loop's hooks
                        // set the final status that the wait below looks for.
                        if (uploadJob != null && uploadJob.Id == uploadId)
                        {
                            uploadJob.CancellationTokenSource.Cancel();
                        }
                    }
                }
                // Reloaded so the wait loop starts from the stored status rather than the
                // in-memory object.
                uploadJob = (TUploadJob)this.uploadJobUnitOfWork.GetUploadJobsById(new List<int> { uploadId }).FirstOrDefault();
                if(uploadJob == null)
                {
                    throw new DeleteUploadJobException(string.Format("Failed to find upload job {0}", uploadId), uploadId);
                }
                if (isExecuting)
                {
                    int retries = 0;
                    int maxRetries = 100;

                    while (uploadJob.Status != JobStatusEnum.Cancelled && uploadJob.Status != JobStatusEnum.Completed && uploadJob.Status != JobStatusEnum.Failed && retries <= maxRetries)
                    {
                        uploadJob = (TUploadJob)this.uploadJobUnitOfWork.GetUploadJobsById(new List<int> { uploadId }).FirstOrDefault();
                        Task.Delay(1000).Wait();
                        logger.LogError(string.Format("Job status: {0}. Wait upload job {1} to be {2}, {3} or {4}. Retry count: {5} of {6}", uploadJob.Status, uploadJob.Id, JobStatusEnum.Cancelled, JobStatusEnum.Completed, JobStatusEnum.Failed, retries, maxRetries));
                        retries++;
                    }
                }

                // Cloud removal comes before the database delete, so if it throws, the job record
                // remains.
                this.RemoveSnapshotFromCloudSafe(uploadJob.UploadSnapshot);
                this.uploadJobUnitOfWork.DeleteUploadJob<TSnapshot,TSnapshotSettings>(uploadJob);
                
                lock(uploadQueueLocker)
                {
                    if (this.uploadJobs.Select(s => s.Id).Contains(uploadJob.Id))
                    {
                        this.uploadJobs = CollectionHelper.RemoveElementFromQueue(this.uploadJobs, uploadJob, this.CompareUploadJobs);
                    }
                }

                this.logger.LogInfo(string.Format("Deletion of upload job {0} was successfull", uploadId));
                return uploadJob;

            }
            catch (NoInternetConnectionException e)
            {
                string errorMessage = string.Format("Failed to delete upload job with id: {0}. Message: {1}", uploadId, e.Message);
                LogError(e, errorMessage);
                throw;
            }
            catch (DeleteUploadJobException e)
            {
                string errorMessage = string.Format("Failed to delete upload job with id: {0}.", uploadId);
                LogError(e, errorMessage);
                throw e;
            }
            catch (Exception e)
            {
                // When the innermost cause is NoInternetConnectionException, for example inside an
                // AggregateException from a blocking Wait, a new unwrapped one is thrown without
                // logging.
                var innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
                if(innerMostException is NoInternetConnectionException)
                {
                    throw new NoInternetConnectionException(innerMostException.Message);
                }
                LogError(e, string.Format("Failed to delete upload job with id: {0}.", uploadId));
                throw;
            }
            finally
            {
                // jobWithSnapshot is null when the job was missing or of the wrong type.
                // List.Remove then just returns false.
                lock(currentlyDeletingJobsLocker)
                {
                    this.currentlyDeletingJobs.Remove(jobWithSnapshot);
                }
            }
        }


        #endregion
        #region Protected methods

        protected virtual List<Job> GetAllJobsBySnapshot(int snapshotId)
        {
            // The upload lookup can return null when the snapshot has no upload job; the final
            // filter drops it.
            List<Job> jobs = new List<Job>
            {
                GetUploadJobBySnapshotId(snapshotId)
            };
            jobs.AddRange(GetDownloadJobsBySnapshotId(snapshotId));
            return jobs.Where(j => j != null).ToList();
        }

        /// <summary>
        /// Polls once a second. A job is returned only once it has been dequeued. A queue head
        /// marked for deletion is left in place and blocks the queue until DeleteUpload removes it
        /// or clears the mark. Blocks indefinitely while the queue stays empty.
        /// </summary>
        protected virtual UploadJob WaitForUploadJob()
        {
            bool isEmpty = true;
            UploadJob job = null;
            do
            {
                lock (uploadQueueLocker)
                {
                    isEmpty = !this.uploadJobs.Any();
                    if (!isEmpty)
                    {
                        job = this.uploadJobs.Peek();
                    }
                    // Nested inside the upload queue lock. DeleteUpload takes these two locks
                    // separately, never one inside the other, so the nesting order is not reversed
                    // anywhere.
                    lock (currentlyDeletingJobsLocker)
                    {
                        if (this.currentlyDeletingJobs.Any())
                        {
                            if (job != null)
                            {
                                if (!this.currentlyDeletingJobs.Any(j => j.JobId == job.Id))
                                {
                                    job = (UploadJob)this.uploadJobs.Dequeue();
                                }
                                else
                                {
                                    // Reset so the loop waits a second and peeks again.
                                    job = null;
                                }
                            }
                        }
                        else if (!isEmpty)
                        {
                            job = (UploadJob)this.uploadJobs.Dequeue();
                        }
                    }
                }    
                if (job == null)
                {
                    Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                }
            } while (job == null);
            return job;
        }

        protected virtual void LogError(Exception e, string errorMessage)
        {
            // Only the innermost exception's type and message are logged, so the outer wrapper
            // types are lost.
            Exception innerMostException = ErrorsHelper.GetInnerMostExceptionOrSelf(e);
            this.logger.LogError(errorMessage + ". Exception type: " + innerMostException.GetType().Name + " Error: " + innerMostException.Message);
        }

        

        /// <summary>
        /// First, items whose upload id differs from the response get the new id and chunk size
        /// saved. Then it copies the reported progress into every item whose stored progress is at
        /// or below it, and returns those items. That second update is in memory only.
        /// </summary>
        protected virtual List<UploadItemResponse> CheckAndProcessProgressChanged(List<UploadItemResponse> joined)
        {
            var changed = joined.Where(e => e.Response.UploadId != e.Item.UploadId).ToList();
            lock (databaseLocker)
            {
                if (changed.Any())
                {
                    // Fewer than ten changes are saved one by one. Otherwise they are sorted by Id
                    // and saved in batches of maxItemsRangeForDatabaseModifying. Only the batched
                    // branch also copies progress.
                    if (changed.Count < 10)
                    {
                        changed.ForEach(e =>
                        {
                            e.Item.UploadId = e.Response.UploadId;
                            e.Item.UploadChunkSizeBytes = e.Response.ChunkSize;
                            this.uploadJobUnitOfWork.ModifyUploadJobItem(e.Item);
                        });
                    }
                    else
                    {
                        var orderedChanged = changed.OrderBy(s => s.Item.Id).ToList();
                        if (orderedChanged.Any())
                        {
                            int i = 0;
                            int interval = maxItemsRangeForDatabaseModifying;
                            do
                            {
                                // Shortens the last batch. For 2,300 items: batches at 0 and 1,000
                                // take 1,000 each, then at i = 2,000 the interval becomes 300.
                                if (i + interval > orderedChanged.Count)
                                {
                                    interval = orderedChanged.Count - i;
                                }
                                List<UploadItemResponse> range = orderedChanged.GetRange(i, interval);
                                range.ForEach(e =>
                                {
                                    e.Item.UploadId = e.Response.UploadId;
                                    e.Item.UploadChunkSizeBytes = e.Response.ChunkSize;
                                    e.Item.UploadProgressPercent = e.Response.UploadProgress;
                                });
                                // Taking databaseLocker again inside itself is allowed, because
                                // Monitor locks are reentrant for the owning thread.
                                lock (databaseLocker)
                                {
                                    this.uploadJobUnitOfWork.ModifyUploadJobItem(range.Select(s => s.Item).ToList());
                                }
                                i += interval;

                            } while (i < orderedChanged.Count);
                        }
                    }
                }

                // Uses at-or-below, so items whose progress did not move are also returned. For
                // example, stored 40 and reported 40 is included.
                var progressChanged = joined.Where(e => e.Item.UploadProgressPercent <= e.Response.UploadProgress).ToList();
                if (progressChanged.Any())
                {
                    progressChanged.ForEach(e => e.Item.UploadProgressPercent = e.Response.UploadProgress);
                }
                return progressChanged;
            }

        }

        /// <summary>
        /// Runs forever, one download job at a time. It waits for a job, marks it executing and
        /// Running, and finishes it at once if every item is at 100. Otherwise it asks the
        /// downloader whether the requests fit, then polls progress until the job completes, is
        /// cancelled or fails. Any exception marks the job Failed and clears the executing entry.
        /// </summary>
        protected virtual void ProcessDownloadQueue()
        {
            while (true)
            {
                DownloadJob downloadJob = null;

                try
                {
                    DownloadAdditionCheckResult res = null;
                    do
                    {
                        lock (downloadQueueLocker)
                        {
                            if (this.downloadJobs.Any())
                            {
                                downloadJob = (DownloadJob)this.downloadJobs.Dequeue();
                            }
                        }
                        if (downloadJob == null)
                        {
                            Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                        }
                    } while (downloadJob == null);

                    lock (currentlyExecutingJobsLock)
                    {
                        // Registered as executing before it is marked Running, so DeleteDownload
                        // can find and cancel it from this point on.
                        this.currentlyExecutedJobs[downloadJob.GetType()] = downloadJob;
                    }
                    downloadJob.Status = JobStatusEnum.Running;
                    lock (downloadQueueLocker)
                    {
                        this.downloadJobUnitOfWork.ModifyDownloadJob(downloadJob);
                    }

                    // Compares the integer part of each item's progress. This handles jobs
                    // re-queued after a restart whose items already finished.
                    if (downloadJob.DownloadJobItems.All(i => (int)i.DownloadProgressPercent == 100))
                    {
                        lock (downloadQueueLocker)
                        {
                            this.HandleDownloadJobCompleted(downloadJob);
                            this.FinishDownloadJob(downloadJob);

                        }

                        // Check download job items. if all for them  already 100% - complete the job.
                        continue;
                    }

                    // The total includes items that are already complete, so the job progress
                    // computed below counts them as done bytes.
                    long downloadSize = downloadJob.DownloadJobItems.Sum(i => i.ReplicationItem.Size);
                    List<ReplicationItemDownloadRequest> requestList = new List<ReplicationItemDownloadRequest>();


                    foreach(DownloadJobItem downloadJobItem in downloadJob.DownloadJobItems)
                    {
                        if(downloadJobItem.DownloadProgressPercent != 100)
                        {
                            requestList.Add(this.CreateDownloadRequest(downloadJob, downloadJobItem, CancellationToken.None));
                        }
                    }

                    try
                    {
                        // If this throws, the job is marked Failed and saved here. The rethrow
                        // reaches the outer catch, which marks it Failed and saves it again.
                        res = this.downloader.CanDownloadRequestBeAdded(requestList);
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError(string.Format("{0}. Error occured. Failing job: {1}. Error: {2}", "ProcessDownloadQueue", downloadJob.Id, ex.Message));
                        downloadJob.ErrorMessage = ex.Message;
                        downloadJob.Status = JobStatusEnum.Failed;
                        lock (downloadQueueLocker)
                        {
                            this.downloadJobUnitOfWork.ModifyDownloadJob(downloadJob);
                        }

                        throw;
                    }

                    // Only code 0 lets the job run; any other code goes to
                    // HandleDownloadJobCanNotBePerformed.
                    if (res.Code == 0)
                    {
                        this.HandleDownloadJobCanBePerfomed(downloadJob);

                        this.downloader.EnqueueReplicationItems(requestList);
                        bool downloadJobCompleted = false;
                        bool cancelDownload = false;
                        bool failDownload = false;
                        do
                        {
                            // Progress is keyed by path. The join matches paths case-insensitively
                            // and keeps only this job's responses, by its id string.
                            Dictionary<string, List<BaseReplicationItemDownloadResponse>> progress = this.downloader.GetReplicationItemsProgress();
                            var joined = JoinDownloadProgressResponses(progress, (TDownloadJob)downloadJob);
                            // Cancellation counts only if no response is in error. For example,
                            // one cancelled response plus one failed response fails the job.
                            if (joined.SelectMany(r => r.Responses).Any(r => r.IsCancelled))
                            {
                                if (!joined.SelectMany(s => s.Responses).Any(s => s.IsError))
                                {
                                    cancelDownload = true;
                                }
                            }
                            if (joined.SelectMany(r => r.Responses).Any(r => r.IsError))
                            {
                                failDownload = true;
                            }
                            if (!cancelDownload && !failDownload)
                            {
                                // Nothing reported yet, so wait a second. In a do-while, continue
                                // jumps to the condition, which is still true here.
                                if (!joined.Any())
                                {
                                    Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                                    continue;
                                }
                                var progressChanged = this.FilterResponsesWithChangedProgress(joined);

                                if (progressChanged.Any())
                                {                                  
                                    // Progress is updated in memory; it reaches the database
                                    // through WriteDownloadProgressToDb below.
                                    progressChanged.ForEach(e => e.Item.DownloadProgressPercent = e.LastResponse.ProgressPercent);
                                    // An item's chunk size is taken from the first response that
                                    // reports progress while it is still 0. Only those items are
                                    // saved by ModifyDownloadJobItem.
                                    var chunkSizeZero = progressChanged.Where(e => e.Item.DownloadChunkSizeBytes == 0).ToList();
                                    chunkSizeZero.ForEach(e => e.Item.DownloadChunkSizeBytes = e.LastResponse.PartSize);

                                    lock (downloadDatabaseLocker)
                                    {
                                        this.downloadJobUnitOfWork.ModifyDownloadJobItem(chunkSizeZero.Select(s => s.Item).ToList());
                                    }


                                    foreach (var r in progressChanged)
                                    {
                                        foreach (BaseReplicationItemDownloadResponse response in r.Responses)
                                        {
                                            // Responses with a zero part size carry no range, so
                                            // no range record is written for them.
                                            if (response.PartSize != 0)
                                            {
                                                lock (databaseLocker)
                                                {
                                                    this.downloadJobUnitOfWork.AddDownloadJobItemRange(r.Item, response.PartNumber, response.RangeStart, response.RangeLength);
                                                }
                                            }
                                        }
                                    }
                                    // Weighted by size. For example, a 100-byte item at 100
                                    // percent and a 300-byte item at 50 percent give 250 of 400
                                    // bytes, which is 62.5.
                                    double itemsCompletedTotalBytes = downloadJob.DownloadJobItems.Select(i => i.ReplicationItem.Size * i.DownloadProgressPercent / 100.0).Sum();
                                    double downloadProgress = 100.0;
                                    // A job whose items total zero bytes reports 100.
                                    if (downloadSize != 0)
                                    {
                                        downloadProgress = Math.Round(itemsCompletedTotalBytes / downloadSize * 100, 2);
                                    }
                                    downloadJob.Progress = downloadProgress;
                                    lock (downloadQueueLocker)
                                    {
                                        this.downloadJobUnitOfWork.WriteDownloadProgressToDb(downloadJob, progressChanged.Select(e => e.Item));
                                    }
                                }
                                downloadJobCompleted = downloadJob.DownloadJobItems.All(e => e.DownloadProgressPercent == 100);
                            }
                            // Failure and cancellation exclude each other, and completion is
                            // computed only when neither occurred. So at most one outcome hook
                            // runs per pass.
                            if (failDownload)
                            {
                                string errorMessage = this.CreateErrorMessageOnDownloadJobFailed(joined);
                                this.HandleDownloadJobFailed(downloadJob, errorMessage);
                            }
                            if (cancelDownload)
                            {
                                this.HandleDownloadJobCancelled(downloadJob);
                            }
                            if (downloadJobCompleted)
                            {
                                this.HandleDownloadJobCompleted(downloadJob);
                            }
                            if(downloadJobCompleted || cancelDownload || failDownload)
                            {
                                lock (downloadQueueLocker)
                                {
                                    this.FinishDownloadJob(downloadJob);

                                }
                            }
                        } while (!downloadJobCompleted && !cancelDownload && !failDownload);
                    }
                    else
                    {
                        this.HandleDownloadJobCanNotBePerformed(downloadJob);
                        lock (downloadQueueLocker)
                        {
                            this.FinishDownloadJob(downloadJob);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Logs the exception and at most two levels of inner messages.
                    this.logger.LogError("ProcessDownloadQueue. Something wrong happened. Type: " + e.GetType().Name + ". Error: " + e.Message);
                    if(e.InnerException != null)
                    {
                        this.logger.LogError(e.InnerException.Message);
                        if(e.InnerException.InnerException != null)
                        {
                            this.logger.LogError("Inner exception messsage: " + e.InnerException.InnerException.Message);
                        }
                    }

                    this.logger.LogError(string.Format("Failing job {0}", downloadJob.Id));
                    downloadJob.Status = JobStatusEnum.Failed;
                    lock (downloadQueueLocker)
                    {
                        this.downloadJobUnitOfWork.ModifyDownloadJob(downloadJob);
                    }
                    lock (currentlyExecutingJobsLock)
                    {
                        // Set to null rather than removed, so the key stays in the dictionary.
                        this.currentlyExecutedJobs[downloadJob.GetType()] = null;
                    }
                    continue;
                }
            }
        }

        protected List<DownloadItemResponse> FilterResponsesWithChangedProgress(IEnumerable<DownloadItemResponse> responses)
        {
            // Any difference counts, whether progress went up or down.
            return responses.Where(e => e.Item.DownloadProgressPercent != e.LastResponse.ProgressPercent).ToList();
        }

        /// <summary>
        /// Runs forever, one upload job at a time. It waits for a job, records it as executing,
        /// marks it Running and resets broken uploads. It then requests the items that are not yet
        /// done and polls their progress, saving upload ids, ranges, job progress and item
        /// locations. It stops when the job completes, is cancelled or fails. Exceptions pick the
        /// outcome hook from the flags and still finish the job.
        /// </summary>
        protected virtual void ProcessUploadQueue()
        {
            while (true)
            {
                UploadJob uploadJob = null;
                bool isUploadCompleted = false;
                bool isUploadCancelled = false;
                bool uploadJobFailed = false;
                try
                {
                    uploadJob = this.WaitForUploadJob();
                    lock (currentlyExecutingJobsLock)
                    {
                        this.currentlyExecutedJobs[uploadJob.GetType()] = uploadJob;
                        // Records the pickup time and the job's progress at that moment.
                        this.jobsMetainfo[uploadJob.Id] = new JobMetainfo(DateTime.Now, uploadJob.Progress);
                    }
                    uploadJob.Status = JobStatusEnum.Running;
                    this.uploadJobUnitOfWork.ModifyUploadJob(uploadJob);
                    long uploadSize = uploadJob.UploadJobItems.Sum(i => i.ReplicationItem.Size);
                    List<UploadJobItem> brokenUploads = new List<UploadJobItem>();
                    
                    try
                    {
                        brokenUploads = this.FindInvalidUploads(uploadJob);
                    }
                    catch(TaskCanceledException)
                    {
                        isUploadCancelled = true;
                        throw;
                    }
                    catch(Exception)
                    {
                        uploadJobFailed = true;
                        throw;
                    }

                    // Must come before CreateUploadRequests, because the reset sets Location back
                    // to Local and progress to 0, which puts these items back into the request
                    // list.
                    this.FixBrokenUploads(brokenUploads);

                    List<ReplicationItemUploadRequest> requestList = this.CreateUploadRequests(uploadJob);

                    // Happens when every item is already at 100 or in location Both, for example a
                    // job re-queued after a restart.
                    if (!requestList.Any())
                    {
                        this.HandleUploadJobCompleted(uploadJob);
                        this.FinishUploadJob(uploadJob, SnapshotStatusEnum.Committed);
                        continue;
                    }
                    this.uploader.EnqueueReplicationItems(requestList);

                    List<ReplicationItemUploadResponse> uploadResponsesList = new List<ReplicationItemUploadResponse>();

                    do
                    {
                        // The flags are passed by reference and only ever set to true. Once a
                        // response reports an error or cancellation, the loop ends after this
                        // pass.
                        List<UploadItemResponse> joined = this.GetJoinedUploadProgressResponses(uploadJob, ref uploadJobFailed, ref isUploadCancelled);
                        if (!uploadJobFailed && !isUploadCancelled)
                        {
                            if (!joined.Any())
                            {
                                Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                                // Nothing reported yet; continue goes to the loop condition, and
                                // both flags are still false.
                                continue;
                            }
                            List<UploadItemResponse> progressChanged = this.CheckAndProcessProgressChanged(joined);

                            if (progressChanged.Any())
                            {
                                // Recover upload
                                lock (databaseLocker)
                                {
                                    // The base ProceedUploadItemRanges writes nothing, so ranges
                                    // are saved only if a subclass overrides it.
                                    this.ProceedUploadItemRanges(progressChanged, ref uploadResponsesList);                           
                                }

                                // Update upload job in a database.
                                double itemsCompleteBytes = uploadJob.UploadJobItems.Select(i => i.ReplicationItem.Size * i.UploadProgressPercent / 100.0).Sum();
                                double progress = 99.0;    // Applicable only for circumstance - upload size is ZERO.
                                if (uploadSize != 0)
                                {
                                    // Capped at 99 from bytes alone. For example, 250 of 400 bytes
                                    // gives 250/400 × 99 = 61.875, rounded to three decimals.
                                    progress = Math.Round(itemsCompleteBytes / uploadSize * 99.0, 3);
                                }
                                uploadJob.Progress = progress;
                                lock (databaseLocker)
                                {
                                    this.uploadJobUnitOfWork.WriteUploadProgressToDb(uploadJob, progressChanged.Select(e => e.Item));
                                }
                                // Items at exactly 100 are set to location Both, so
                                // CreateUploadRequests skips them if the job is re-queued.
                                var completed = progressChanged.Where(pc => pc.Item.UploadProgressPercent == 100).ToList();
                                if (completed.Any())
                                {
                                    var replItems = completed.Select(e => e.Item.ReplicationItem).ToList();
                                    if (replItems.Any())
                                    {
                                        // The same split as the upload-id writes: fewer than ten
                                        // are saved one by one, otherwise in id-ordered batches of
                                        // maxItemsRangeForDatabaseModifying.
                                        if (replItems.Count < 10)
                                        {
                                            replItems.ForEach(ri => ri.Location = ReplicationItemLocationEnum.Both);
                                            lock (databaseLocker)
                                            {
                                                replItems.ForEach(ri => this.replicationUnitOfWork.UpdateReplicationItem(ri));
                                            }
                                        }
                                        else
                                        {
                                            var orderedItems = replItems.OrderBy(s => s.Id).ToList();
                                            if (orderedItems.Any())
                                            {
                                                int i = 0;
                                                int interval = maxItemsRangeForDatabaseModifying;
                                                do
                                                {
                                                    if (i + interval > orderedItems.Count)
                                                    {
                                                        interval = orderedItems.Count - i;
                                                    }
                                                    List<ReplicationItem> range = orderedItems.GetRange(i, interval);
                                                    range.ForEach(ri => ri.Location = ReplicationItemLocationEnum.Both);
                                                    lock (databaseLocker)
                                                    {
                                                        this.replicationUnitOfWork.UpdateReplicationItem(range);
                                                    }
                                                    i += interval;

                                                } while (i < orderedItems.Count);
                                            }
                                        }
                                    }
                                }
                            }
                            // Check whether upload job is done.

                            isUploadCompleted = uploadJob.UploadJobItems.All(e => e.UploadProgressPercent == 100);
                        }
                        // The error text is built from this pass's joined responses before the
                        // hook sets the job's final state.
                        if (uploadJobFailed)
                        {
                            lock (databaseLocker)
                            {
                                string errorMessage = this.CreateErrorMessageOnUploadJobFailed(joined);
                                this.HandleUploadJobFailed(uploadJob, errorMessage);     
                            }
                        }
                        if (isUploadCancelled)
                        {
                            lock (databaseLocker)
                            {
                                this.HandleUploadJobCancelled(uploadJob);
                            }
                        }
                        if (isUploadCompleted)
                        {
                            lock (databaseLocker)
                            {
                                this.HandleUploadJobCompleted(uploadJob);
                            }
                        }

                        if (isUploadCompleted || isUploadCancelled || uploadJobFailed)
                        {
                            lock (databaseLocker)
                            {
                                // The snapshot is marked Committed for completed, cancelled and
                                // failed jobs alike.
                                this.FinishUploadJob(uploadJob, SnapshotStatusEnum.Committed);
                            }
                        }
                    }
                    while (!isUploadCompleted && !isUploadCancelled && !uploadJobFailed);
                }
                catch (Exception e)
                {
                    // The flags were set by the FindInvalidUploads catches. Any other exception
                    // goes to HandleUploadJobException, and FinishUploadJob runs in every case.
                    if (uploadJobFailed)
                    {
                        this.HandleUploadJobFailed(uploadJob, e.Message);
                    }
                    else if (isUploadCancelled)
                    {
                        this.HandleUploadJobCancelled(uploadJob);
                    }
                    else
                    {

                        this.HandleUploadJobException(uploadJob, e);
                    }
                    lock (databaseLocker)
                    {
                        this.FinishUploadJob(uploadJob, SnapshotStatusEnum.Committed);
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Logs the exception and at most two inner levels, and stores the outermost message on the
        /// job. Saving happens in the FinishUploadJob call that follows.
        /// </summary>
        protected virtual void HandleUploadJobException(UploadJob job, Exception e)
        {
            this.logger.LogError("HandleUploadJobException::Error occured. Type: " + e.GetType().Name + ". Error: " + e.Message);
            if(e.InnerException != null)
            {
                this.logger.LogError(e.InnerException.Message);
                if(e.InnerException.InnerException != null)
                {
                    this.logger.LogError(e.InnerException.InnerException.Message);
                }
            }
            job.ErrorMessage = e.Message;
        }

        /// <summary>
        /// Saves the job before clearing the executing entry.
        /// </summary>
        protected virtual void FinishDownloadJob(DownloadJob job)
        {
            this.downloadJobUnitOfWork.ModifyDownloadJob(job);
            lock (currentlyExecutingJobsLock)
            {
                this.currentlyExecutedJobs[job.GetType()] = null;
            }
        }

        /// <summary>
        /// Saves the snapshot status first, then the job. Then it removes the executing entry and
        /// the job's progress record under the executing-jobs lock.
        /// </summary>
        protected virtual void FinishUploadJob(UploadJob job, SnapshotStatusEnum snapshotStatus)
        {
            job.UploadSnapshot.SnapshotStatus = snapshotStatus;
            this.replicationUnitOfWork.UpdateSnapshot(job.UploadSnapshot);
            this.uploadJobUnitOfWork.ModifyUploadJob(job);
            lock (currentlyExecutingJobsLock)
            {
                if (this.currentlyExecutedJobs.ContainsKey(job.GetType()))
                {
                    this.currentlyExecutedJobs.Remove(job.GetType());
                }
                if(this.jobsMetainfo.ContainsKey(job.Id))
                {
                    this.jobsMetainfo.Remove(job.Id);
                }
            }
        }

        protected virtual List<ReplicationItemUploadRequest> CreateUploadRequests(UploadJob job)
        {
            // Skips items at 100 percent or already in location Both. Each request carries the
            // job's own token, so DeleteUpload's cancel reaches every item.
            return job.UploadJobItems.Where(i => i.UploadProgressPercent != 100 && i.ReplicationItem.Location != ReplicationItemLocationEnum.Both).Select(i => this.CreateUploadRequest(i, job.CancellationTokenSource.Token)).ToList();
        }

        protected virtual void FixBrokenUploads(List<UploadJobItem> brokenUploads)
        {
            logger.LogInfo("FixBrokenUploads method started");
            if (brokenUploads.Any())
            {
                foreach (UploadJobItem brokenUpload in brokenUploads)
                {
                    // Clears the upload id, chunk size and progress, so the item is uploaded again
                    // from the start.
                    brokenUpload.ReplicationItem.Location = ReplicationItemLocationEnum.Local;
                    brokenUpload.UploadId = null;
                    brokenUpload.UploadChunkSizeBytes = 0;
                    brokenUpload.UploadProgressPercent = 0;
                    brokenUpload.UploadProgressBytes = 0;
                    logger.LogInfo(string.Format("Upload id: {0}. Path: {1} was fixed and progress was reset to zero", brokenUpload.Id, brokenUpload.ReplicationItem.Path));
                }
            }
            // An empty list takes this branch and saves nothing. This small branch saves without
            // databaseLocker; the batched branch below takes it.
            if (brokenUploads.Count < 10)
            {
                brokenUploads.ForEach(bu =>
                {
                    uploadJobUnitOfWork.ModifyUploadJobItem(bu);
                    this.replicationUnitOfWork.UpdateReplicationItem(bu.ReplicationItem);
                });
            }
            else
            {
                var orderedUploads = brokenUploads.OrderBy(s => s.Id).ToList();
                if (orderedUploads.Any())
                {
                    int i = 0;
                    int interval = maxItemsRangeForDatabaseModifying;
                    do
                    {
                        if (i + interval > orderedUploads.Count)
                        {
                            interval = orderedUploads.Count - i;
                        }
                        List<UploadJobItem> range = orderedUploads.GetRange(i, interval);
                        lock (databaseLocker)
                        {
                            this.uploadJobUnitOfWork.ModifyUploadJobItem(range);
                            this.replicationUnitOfWork.UpdateReplicationItem(range.Select(s => s.ReplicationItem).ToList());
                        }
                        i += interval;

                    } while (i < orderedUploads.Count);
                }


            }
        }

        protected virtual void StartAlreadyRunningDownloads()
        {
            List<JobStatusEnum> states = new List<JobStatusEnum>
            {
                JobStatusEnum.Running,
                JobStatusEnum.Created
            };
            // Reloads Created and Running jobs at startup. Each gets a new token source, because
            // the download loop and DeleteDownload depend on one.
            List<TDownloadJob> downloadJobs = this.downloadJobUnitOfWork.GetDownloadJobsByStatus<TDownloadJob,TSnapshot>(states);
            if (downloadJobs.Any())
            {
                this.logger.LogInfo(string.Format("ReplicationManager. {0} ", downloadJobs.Count) + "download jobs found. Ids: " + downloadJobs.Select(j => j.Id).IEnumerableToString(", "));
                downloadJobs.ForEach(j => j.CancellationTokenSource = new CancellationTokenSource());
                lock (downloadQueueLocker)
                {
                    CollectionHelper.EnqueueMultiple(this.downloadJobs, downloadJobs.OfType<TDownloadJob>());
                }
            }
        }

        /// <summary>
        /// For each response, a non-empty response message overwrites the result. A null response
        /// rebuilds the result from every item's response list, joined with spaces. So the last
        /// element processed decides the text. For example, item messages "A" then "B" give "B".
        /// </summary>
        protected virtual string CreateErrorMessageOnUploadJobFailed(List<UploadItemResponse> uploadResponses)
        {
            string errorMessage = string.Empty;
            foreach(UploadItemResponse response in uploadResponses)
            {
                if (response.Response != null)
                {
                    if (!string.IsNullOrEmpty(response.Response.ErrorMessage))
                    {
                        errorMessage = response.Response.ErrorMessage;
                    }
                }
                else
                {
                    StringBuilder errorMessageBuilder = new StringBuilder();
                    foreach(List<BaseReplicationItemUploadResponse> responseList in uploadResponses.Select(s => s.ResponsesList))
                    {
                        foreach (BaseReplicationItemUploadResponse r in responseList.Where(s => !string.IsNullOrEmpty(s.ErrorMessage)))
                        {
                            errorMessageBuilder.Append(r.ErrorMessage + " ");
                        }
                    }
                    errorMessage = errorMessageBuilder.ToString();
                }
            }
            return errorMessage;
        }

        protected virtual string CreateErrorMessageOnDownloadJobFailed(List<DownloadItemResponse> downloadResponses)
        {
            // Collects every non-empty error message across all joined items into one string.
            return downloadResponses.SelectMany(r => r.Responses).Where(r => !string.IsNullOrEmpty(r.ErrorMessage)).Select(s => s.ErrorMessage).IEnumerableToString();
        }

        protected virtual void StartAlreadyRunningUploads()
        {
            List<JobStatusEnum> states = new List<JobStatusEnum>
            {
                JobStatusEnum.Running,
                JobStatusEnum.Created
            };
            // Reloads Created and Running upload jobs at construction. They are queued in the
            // order the unit of work returns them, each with a new token source.
            List<UploadJob> uploadJobs = this.uploadJobUnitOfWork.GetUploadJobsByStatus<TUploadJob>(states);
            if (uploadJobs.Any())
            {
                this.logger.LogInfo(string.Format("ReplicationManager. {0} ", uploadJobs.Count) + "upload jobs found. Ids: " + uploadJobs.Select(j => j.Id).IEnumerableToString(", "));

                uploadJobs.ForEach(j => j.CancellationTokenSource = new CancellationTokenSource());
                lock (uploadQueueLocker)
                {
                    CollectionHelper.EnqueueMultiple(this.uploadJobs, uploadJobs.OfType<TUploadJob>());
                }
            }
        }

        protected virtual List<UploadItemResponse> GetJoinedUploadProgressResponses(UploadJob job, ref bool uploadJobError, ref bool uploadJobCancelled)
        {
            // Keeps only entries tagged with this job's id string. Paths are joined in lower case,
            // so "C:\Data\A.txt" matches "c:\data\a.txt".
            var joined = this.uploader.GetReplicationItemsProgress()
                            .Where(s => s.Value.JobMetaInfo == job.Id.ToString())
                            .Join(job.UploadJobItems,
                                  o => o.Key.ToLower(),
                                  i => i.ReplicationItem.Path.ToLower(),
                                  (o, i) => new UploadItemResponse(o.Value, i))
                            .ToList();
            if (joined.Any(r => r.Response.IsError))
            {
                uploadJobError = true;
            }
            if (joined.Any(r => r.Response.IsCancelled))
            {
                uploadJobCancelled = true;
            }
            return joined;
        }

        protected virtual void ProceedUploadItemRanges(List<UploadItemResponse> progressChanged, ref List<ReplicationItemUploadResponse> uploadResponsesList)
        {
            // The base version records nothing and only logs. It is called under databaseLocker.
            logger.LogInfo("ProceedUploadItemRanges. No any upload job item ranges needed to be written.");
        }

        protected virtual void ResolveDependencies(ICloudReplicatorResolver resolver)
        {
            
            // All eight collaborators are resolved under the same replicator name. This runs from
            // the constructor, before the loops start.
            string nameToResolve = this.GetReplicatorName();
            this.uploader = resolver.GetServiceByName<IReplicationItemsUploader>(nameToResolve);
            this.downloader = resolver.GetServiceByName<IReplicationItemsDownloader>(nameToResolve);
            this.cloudSnapshotRemover = resolver.GetServiceByName<ICloudSnapshotRemover>(nameToResolve);
            this.validationManager = resolver.GetServiceByName<IValidationManager>(nameToResolve);
            this.uploadJobUnitOfWork = resolver.GetServiceByName<IUploadJobUnitOfWork>(nameToResolve);
            this.downloadJobUnitOfWork = resolver.GetServiceByName<IDownloadJobUnitOfWork>(nameToResolve);
            this.replicationUnitOfWork = resolver.GetServiceByName<IReplicationUnitOfWork>(nameToResolve);
            this.itemsBrowser = resolver.GetServiceByName<IReplicationItemsBrowser>(nameToResolve);
        }

        /// <summary>
        /// Looks each item of the job up in the cloud by its file name; notUploadedPath gets the
        /// path of the first item that is not there.
        /// </summary>
        protected bool VerifyAllItemsAreUploaded(UploadJob job, ref string notUploadedPath)
        {
            // Credentials come from the stored snapshot settings. Each lookup blocks on Result. An
            // item counts as uploaded only if its exact file name appears among the prefix
            // results. An empty item list returns true.
            var credentials = this.ConvertSettings(job.UploadSnapshot.SnapshotSettings);
            foreach (var item in job.UploadJobItems)
            {
                var fileName = FileHelper.GetFileName(item.ReplicationItem.Path);
                if (!this.itemsBrowser.GetItemsInCloudByPrefix(credentials, fileName).Result.Any(i => i.KeyName == fileName))
                {
                    notUploadedPath = item.ReplicationItem.Path;
                    return false;
                }
            }

            return true;
        }

        protected virtual void ValidateSnapshotBeforeStartingDownloadJob(AuthModelBase credentials, Snapshot s)
        {
            lock (currentlyValidatingDownloadRepItemsLocker)
            {
               
                // Any overlap, either with stored Created or Running jobs or with other requests
                // still validating, refuses the request. The lists must have been filled by
                // AddCurrentlyValidatingDownloadRepItems for this same request.
                if (this.currentlyExecutingDownloadPaths.Any() || this.currentlyValidatingDownloadPaths.Any())
                {
                    string errorMessage = "There is already running job, that contains replication items with the following paths: " + StringHelper.IEnumerableToString(this.currentlyExecutingDownloadPaths.Concat(currentlyValidatingDownloadPaths));

                    this.logger.LogError(errorMessage);

                    throw new DownloadJobAlreadyRunningAndCannotBeAddedException(errorMessage);
                }
            }

        }
        #endregion
        #region Private members

        protected List<DownloadItemResponse> JoinDownloadProgressResponses(Dictionary<string, List<BaseReplicationItemDownloadResponse>> downloadResponses, TDownloadJob job)
        {
            // Items with no responses tagged with this job's id are dropped. An empty result makes
            // the caller wait and poll again.
            return downloadResponses.Join(job.DownloadJobItems,
                                  o => o.Key.ToLower(),
                                  i => i.ReplicationItem.Path.ToLower(),
                                  (o, i) => new DownloadItemResponse(o.Value.Where(s => s.JobMetaInfo == job.Id.ToString()).ToList(), i))
                                  .Where(s => s.Responses.Any()).ToList();
        }

        /// <summary>
        /// Queue removal matches jobs by id alone, so a reloaded copy removes the queued instance.
        /// </summary>
        private bool CompareUploadJobs(UploadJob a, UploadJob b)
        {
            return a.Id == b.Id;
        }

        private bool CompareDownloadJobs(DownloadJob a, DownloadJob b)
        {
            return a.Id == b.Id;
        }

        private void RemoveAlreadyValidatedDownloadRepItems(ICollection<ReplicationItem> replicationItems)
        {
            if (replicationItems != null)
            {
                lock (currentlyValidatingDownloadRepItemsLocker)
                {
                    foreach (var item in replicationItems)
                    {
                        // Items are matched by exact, case-sensitive path, unlike the lower-case
                        // comparisons used when registering.
                        var itemToRemove = this.currentlyValidatingDownloadRepItems.FirstOrDefault(s => s.Path == item.Path);
                        if (itemToRemove != null)
                        {
                            this.currentlyValidatingDownloadRepItems.Remove(itemToRemove);
                        }
                    }
                }
            }
        }

        private void AddCurrentlyValidatingDownloadRepItems(Snapshot snapshot)
        {
            // Checks stored Created and Running download jobs, so jobs still in the queue count as
            // well as the one executing.
            List<TDownloadJob> currentlyRunningDownloadJobs = this.downloadJobUnitOfWork.GetDownloadJobsByStatus<TDownloadJob,TSnapshot>(new List<JobStatusEnum> { JobStatusEnum.Running, JobStatusEnum.Created });
            IEnumerable<string> currentRepls = currentlyRunningDownloadJobs.SelectMany(dj => dj.DownloadJobItems).Select(di => di.ReplicationItem.Path.ToLower());
            var snapshotRepls = snapshot.ReplicationItems.Select(ri => ri.Path.ToLower()).ToList();
            
            lock (currentlyValidatingDownloadRepItemsLocker)
            {
                // Both lists are computed before this snapshot's own items are added, so a request
                // does not overlap with itself. For example, snapshot paths {a, b} with a running
                // job holding A give executing paths [a].
                currentlyExecutingDownloadPaths = currentRepls.Intersect(snapshotRepls).ToList();
                var valid = currentlyValidatingDownloadRepItems.Select(ri => ri.Path.ToLower());
                currentlyValidatingDownloadPaths = valid.Intersect(snapshotRepls).ToList();
            }
              
            lock (currentlyValidatingDownloadRepItemsLocker)
            {
                foreach (var replicationItem in snapshot.ReplicationItems)
                {
                    // Adds only items not already registered by exact path and not held by a
                    // running job. In the example above, a is skipped and b is registered.
                    var itemToAdd = currentlyValidatingDownloadRepItems.FirstOrDefault(s => s.Path == replicationItem.Path);
                    bool found = currentlyExecutingDownloadPaths.Contains(replicationItem.Path.ToLower());
                    if (itemToAdd == null && !found)
                    {
                        currentlyValidatingDownloadRepItems.Add(replicationItem);
                    }
                }
            }
        }

        private IList<ReplicationItem> ConvertItemsFromCloudToReplicationItems(List<BaseCloudReplicationItemInfo> items)
        {
            // Id 0 lets the database assign new ids.
            return items.Select(res => new ReplicationItem()
            {
                Id = 0,
                Location = ReplicationItemLocationEnum.Both,
                Path = res.FilePath,
                Size = res.Size
            }).ToList();
        }

        #endregion
    }
}
