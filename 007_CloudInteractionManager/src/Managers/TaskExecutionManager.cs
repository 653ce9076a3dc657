/*
 * Runs queued asynchronous jobs with a cap on how many run at once, and retries jobs that fail for
 * recoverable reasons. AddTask only enqueues an id and a factory. ProcessTasks then starts
 * factories with a shared cancellation token until the cap is reached, awaits whichever task
 * finishes first, and inspects it. Faulted or canceled tasks are traced back to their id through
 * the running-request and executed-task lists. They are then either re-enqueued or, when the
 * failure is fatal or cancellation was requested, cause the queues to be cleared, running jobs to
 * be cancelled and the exception to be rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Helpers;
using Common.Interfaces;

namespace CloudInteractionManager.Managers
{
    public class TaskExecutionManager
    {
        private readonly ILog logger;
        private readonly int maxparallelFiles;
        /// <summary>
        /// Pending jobs keyed by id. A job is a factory that is called with the shared token to
        /// produce a new task, so a retried job starts a fresh task.
        /// </summary>
        private readonly ConcurrentQueue<KeyValuePair<string, Func<CancellationToken, Task>>> requestQueue;
        /// <summary>
        /// Id and factory of each started job, kept so that a failed task's factory can be found
        /// and enqueued again.
        /// </summary>
        private readonly List<KeyValuePair<string, Func<CancellationToken, Task>>> currentlyRunningRequests;
        /// <summary>
        /// Links each id to the task its factory returned; finished tasks are matched here by
        /// Task.Id to recover their id.
        /// </summary>
        private readonly List<KeyValuePair<string, Task>> currentlyExecutedTasks;
        /// <summary>
        /// Tasks still being awaited; its count is what the parallel limit is checked against.
        /// </summary>
        private readonly List<Task> tasks;
        private readonly Object locker = new Object();
        /// <summary>
        /// Grace period before running jobs are cancelled after a fatal fault.
        /// </summary>
        private readonly int cancellationTimeoutSec = 10;
        /// <summary>
        /// Token handed to every job; it is cancelled on a fatal result or when the caller's token
        /// is cancelled.
        /// </summary>
        private readonly CancellationTokenSource parallelTasksCancellationTokenSource = new CancellationTokenSource();
        
        public TaskExecutionManager(ILog logger, int maxParallelFilesAllowed)
        {
            this.logger = logger;
            maxparallelFiles = maxParallelFilesAllowed;
            tasks = new List<Task>();
            requestQueue = new ConcurrentQueue<KeyValuePair<string, Func<CancellationToken, Task>>>();
            currentlyRunningRequests = new List<KeyValuePair<string, Func<CancellationToken, Task>>>();
            currentlyExecutedTasks = new List<KeyValuePair<string, Task>>();
        }

        /// <summary>
        /// Only queues the job; nothing runs until ProcessTasks. A job is added even when its id is
        /// already queued.
        /// </summary>
        public void AddTask(Func<CancellationToken, Task> processAction, string id)
        {
            requestQueue.Enqueue(new KeyValuePair<string, Func<CancellationToken, Task>>(id, processAction));
        }

        public async Task ProcessTasks(CancellationToken cancellationToken)
        {
            try
            {
                // Forwards the caller's cancellation to the internal source, so running jobs see
                // it through their shared token.
                cancellationToken.Register(parallelTasksCancellationTokenSource.Cancel);
                // Loops until both the queue and the awaited tasks are empty. Each pass either
                // starts one job or awaits one finished task.
                while (requestQueue.Any() || tasks.Any())
                {
                    // On cancellation the queue and the awaited tasks are dropped, so the loop
                    // ends on its next check without awaiting jobs that are still running.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        lock (locker)
                        {
                            logger.LogInfo("Requests and tasks will be cleared");
                            CollectionHelper.CleanQueue(requestQueue);
                            tasks.Clear();
                            parallelTasksCancellationTokenSource.Cancel();
                        }
                    }
                    // The second test lets one job run when nothing is running, even if
                    // maxparallelFiles is 0 or negative. With a limit of 2, for example, a third
                    // job waits until WhenAny reports one of the first two as finished.
                    if (tasks.Count < maxparallelFiles || !tasks.Any())
                    {
                        if (requestQueue.Any())
                        {
                            // A failed dequeue leaves the default pair, whose null Value is
                            // skipped by the check below.
                            requestQueue.TryDequeue(out KeyValuePair<string, Func<CancellationToken, Task>> taskToExecute);
                            if (taskToExecute.Value != null)
                            {
                                lock (locker)
                                {
                                    currentlyRunningRequests.Add(taskToExecute);
                                    // The factory is invoked inside the lock, so the returned task
                                    // and both tracking entries are recorded together.
                                    var task = taskToExecute.Value(parallelTasksCancellationTokenSource.Token);
                                    tasks.Add(task);
                                    currentlyExecutedTasks.Add(new KeyValuePair<string, Task>(taskToExecute.Key, task));
                                }
                            }
                        }
                        else if (tasks.Any())
                        {
                            // With the queue empty, this waits for any running task and then
                            // processes it. A fatal result throws out of ProcessTasks from inside
                            // this lock.
                            var finishedTask = await Task.WhenAny(tasks);
                            lock (locker)
                            {
                                // Runs before the removal below, because re-enqueuing looks up the
                                // id in the lists that the removal clears.
                                ProcessTaskAndThrowIfInFaultedState(finishedTask, parallelTasksCancellationTokenSource);
                                tasks.Remove(finishedTask);
                                RemoveFromCurrentlyExecutedRequestsFinishedTask(finishedTask);
                            }
                        }
                    }
                    else if (tasks.Any())
                    {
                        // At the parallel limit, this waits for one task to finish before another
                        // may start.
                        var finishedTask = await Task.WhenAny(tasks);
                        lock (locker)
                        {
                            ProcessTaskAndThrowIfInFaultedState(finishedTask, parallelTasksCancellationTokenSource);
                            tasks.Remove(finishedTask);
                            RemoveFromCurrentlyExecutedRequestsFinishedTask(finishedTask);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Faulted and canceled tasks either stop the whole run or have their job re-enqueued;
        /// tasks that ran to completion pass through untouched. A fatal fault schedules
        /// cancellation after cancellationTimeoutSec, so running jobs get that long before their
        /// token fires, while a fatal cancellation cancels at once. Both throw the innermost
        /// exception, or a TaskCanceledException when a canceled task carries none.
        /// </summary>
        private void ProcessTaskAndThrowIfInFaultedState(Task finishedTask, CancellationTokenSource tokenSource)
        {
            if (finishedTask.Status == TaskStatus.Faulted)
            {
                var exception = ErrorsHelper.GetInnerMostExceptionOrSelf(finishedTask.Exception);
                logger.LogError($"Error occured: {exception.Message}. Task type: {exception.GetType().Name}");
                LogTaskStatus(finishedTask, TaskStatus.Faulted);
                var faultingNeeded = ChackIfJobFaultingIsNeeded(finishedTask, tokenSource.Token);
                if (faultingNeeded)
                {
                    CleanAllRequestQueues();
                    logger.LogInfo($"Begin all active tasks cancellation. Tasks sheduled for cancelling in {cancellationTimeoutSec} sec");
                    tokenSource.CancelAfter(TimeSpan.FromSeconds(cancellationTimeoutSec));
                    throw exception;
                }
                
                AddTaskBackToRequestQueue(finishedTask);
            }

            if (finishedTask.Status == TaskStatus.Canceled)
            {
                LogTaskStatus(finishedTask, TaskStatus.Canceled);
                var faultingNeeded = ChackIfJobFaultingIsNeeded(finishedTask, tokenSource.Token);
                if (faultingNeeded)
                {
                    CleanAllRequestQueues();
                    logger.LogInfo($"Begin all active tasks cancellation.");
                    tokenSource.Cancel();
                    if (finishedTask.Exception != null)
                    {
                        var exception = ErrorsHelper.GetInnerMostExceptionOrSelf(finishedTask.Exception);
                        logger.LogError($"Error occured: {exception.Message}. Task type: {exception.GetType().Name}");
                        throw exception;
                    }
                    throw new TaskCanceledException();
                }

                AddTaskBackToRequestQueue(finishedTask);
            }
        }

        /// <summary>
        /// Decides whether a finished task should stop the whole run. For a fault, an innermost
        /// TaskCanceledException is fatal only once the shared token is cancelled, a detected
        /// connection loss is logged and treated as retryable, and anything else is fatal. For a
        /// cancellation, the result is fatal exactly when the shared token is cancelled, whatever
        /// exception the task carries.
        /// </summary>
        private bool ChackIfJobFaultingIsNeeded(Task finishedTask, CancellationToken cancellationToken)
        {
            var isFaultingNeeded = false;
            if (finishedTask.Status == TaskStatus.Faulted)
            {
                var exception = ErrorsHelper.GetInnerMostExceptionOrSelf(finishedTask.Exception);
                if (exception is TaskCanceledException)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        isFaultingNeeded = true;
                    }
                }
                else
                {
                    if (ErrorsHelper.DetectConnectionLostException(finishedTask.Exception))
                    {
                        logger.LogWarning($"ChackIfJobFaultingIsNeeded:: {exception.Message}");
                    }
                    else
                    {
                        isFaultingNeeded = true;
                    }
                }
            }

            if (finishedTask.Status == TaskStatus.Canceled)
            {
                if (finishedTask.Exception == null)
                {
                    isFaultingNeeded = false;
                }
                else
                {
                    var exception = ErrorsHelper.GetInnerMostExceptionOrSelf(finishedTask.Exception);
                    if (ErrorsHelper.DetectConnectionLostException(exception))
                    {
                        logger.LogWarning($"ChackIfJobFaultingIsNeeded:: {exception.Message}");
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    isFaultingNeeded = true;
                }
            }
            return isFaultingNeeded;
        }

        /// <summary>
        /// Finds the job's id from the task, then its factory, and enqueues that factory again
        /// unless an entry with the same id is already queued. Lookup failures are logged and
        /// swallowed.
        /// </summary>
        private void AddTaskBackToRequestQueue(Task finishedTask)
        {
            string currentTaskItemFilePath = string.Empty;
            try
            {
                currentTaskItemFilePath = currentlyExecutedTasks.Where(s => s.Value.Id == finishedTask.Id).Select(s => s.Key).FirstOrDefault();
                var taskToEnqueue = currentlyRunningRequests.FirstOrDefault(s => s.Key == currentTaskItemFilePath);
                // A default pair means the id was not found, for example after
                // CleanAllRequestQueues emptied the lists.
                if (!taskToEnqueue.Equals(default(KeyValuePair<string, Func<CancellationToken, Task>>))
                    && requestQueue.All(s => s.Key != taskToEnqueue.Key))
                {
                    requestQueue.Enqueue(taskToEnqueue);
                }
            }
            catch (Exception e)
            {
                logger.LogError($"TaskExecutionManager::AddTaskBackToRequestQueue, file path '{currentTaskItemFilePath}', error message: {e.Message}");
            }
        }

        /// <summary>
        /// Drops the finished task's id from both tracking lists. If several entries share one id,
        /// only the first one found is removed from each list.
        /// </summary>
        private void RemoveFromCurrentlyExecutedRequestsFinishedTask(Task finishedTask)
        {
            string currentTaskItemFilePath = string.Empty;
            try
            {
                currentTaskItemFilePath = currentlyExecutedTasks.Where(s => s.Value.Id == finishedTask.Id).Select(s => s.Key).FirstOrDefault();
                var runningRequest = currentlyRunningRequests.FirstOrDefault(s => s.Key == currentTaskItemFilePath);
                if (!runningRequest.Equals(default(KeyValuePair<string, Func<CancellationToken, Task>>))
                    && currentlyRunningRequests.Any(s => s.Key == runningRequest.Key))
                {
                    currentlyRunningRequests.Remove(runningRequest);
                }
                if (currentlyExecutedTasks.Any(s => s.Value.Id == finishedTask.Id))
                {
                    currentlyExecutedTasks.Remove(currentlyExecutedTasks.FirstOrDefault(s => s.Value.Id == finishedTask.Id));
                }
            }
            catch (Exception e)
            {
                logger.LogError($"TaskExecutionManager::RemoveFromCurrentlyExecutedRequestsFinishedTask, file path '{currentTaskItemFilePath}', error message: {e.Message}");
            }
        }

        /// <summary>
        /// Logs only when the task can still be matched to a non-empty id.
        /// </summary>
        private void LogTaskStatus(Task finishedTask, TaskStatus status)
        {
            var itemPath = currentlyExecutedTasks.Where(s => s.Value.Id == finishedTask.Id).Select(s => s.Key).FirstOrDefault();
            if (!string.IsNullOrEmpty(itemPath))
            {
                logger.LogInfo($"Task with item path '{itemPath}' returned with '{status}' status.");
            }
        }
        /// <summary>
        /// Empties the pending queue and the awaited tasks. The two id-tracking lists are cleared
        /// only when the queue had entries.
        /// </summary>
        private void CleanAllRequestQueues()
        {
            if (requestQueue.Any())
            {
                logger.LogInfo("Request queue cleaning...");
                CollectionHelper.CleanQueue(requestQueue);
                lock (locker)
                {
                    currentlyExecutedTasks.Clear();
                    currentlyRunningRequests.Clear();
                }
            }
            if (tasks.Any())
            {
                logger.LogInfo("Tasks cleaning...");
                lock (locker)
                {
                    tasks.Clear();
                }
            }
        }
    }
}
