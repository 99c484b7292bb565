/*
 * Runs the action queue's startup and shutdown work. Resume takes effect once until Shutdown
 * clears the flag. It starts a task that deletes jobs logged as in process, then a continuation
 * that re-performs queued jobs through one DeviceManager. Shutdown stops the action processor and
 * disposes every plug-in resolved when the object was built. All dependencies come from the
 * application container in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Model.Search;
using QuaveVio.DeviceManagement.Repositories;
using QuaveVio.DeviceManagement.Plugins;
using QuaveVio.Framework.Contracts;
using Microsoft.Practices.Unity;

namespace QuaveVio.DeviceManagement.Services
{
    public class ActionQueueSupport
    {
        #region Members

        /// <summary>
        /// Set when a Resume call gets past its guard and cleared by Shutdown, so a later Resume
        /// runs again.
        /// </summary>
        private bool _resumed = false;
        private IDataRepository _repository;
        private IAppLog _logger;
        private IEnumerable<IPlugin> _plugins;
        private IActionProcessor _actionProcessor;
        
        /// <summary>
        /// Guards only the check-and-set of _resumed, so two concurrent Resume calls cannot both
        /// start the startup tasks.
        /// </summary>
        private object _lock = new object();

        #endregion Members

        #region Constructors

        public ActionQueueSupport()
        {
            // The plug-in set resolved here is the same set that Shutdown disposes.
            _repository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();
            _logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
            _plugins = AppContainer.Instance.Dependencies.ResolveAll<IPlugin>();
            _actionProcessor = AppContainer.Instance.Dependencies.Resolve<IActionProcessor>();
        }

        #endregion Constructors

        #region Public Methods

        public void Resume(bool doSyncronously = false)
        {
            lock (_lock)
            {
                if(_resumed)
                    return;

                // The flag is set before any work starts, so a resume whose tasks fail still
                // counts as resumed until Shutdown.
                _resumed = true;
            }

            // One instance serves both the delete step and the re-queue step.
            DeviceManager deviceManager = new DeviceManager();

            Action callback = () =>
                {
                    // Delete any jobs that were in process when the service last shutdown (this is only done for those that did not fail)
                    _logger.LogInformation("Deleting any running jobs that failed to terminate gracefully.");
                    SearchResult<LogEntry> queuedJobs = _repository.SearchActionLog(new ActionLogSearchCriteria()
                    {
                        JobStatuses = { JobStatusCode.InProcess }
                    });
                    
                    // A null search result skips deletion; an empty one still logs a count of
                    // zero.
                    if(queuedJobs != null)
                    {
                        _logger.LogInformation(String.Format("Deleting {0} jobs that failed to terminate gracefully.", queuedJobs.Items.Count()));

                        if(queuedJobs.Items.Count() > 0)
                        {
                            foreach(LogEntry job in queuedJobs.Items)
                                deviceManager.DeleteJob(job.JobId);
                        }
                    }
                };

            // ContinueWith with default options runs this whether or not the delete step threw,
            // and only after it ends, so in-process jobs are removed before queued ones are
            // performed again.
            Action<Task> continuation = (previousTask) =>
                {
                    if(previousTask.IsFaulted)
                    {
                        foreach(Exception ex in previousTask.Exception.InnerExceptions)
                            _logger.LogError(ex);
                    }

                    // Re-queue actions that were process queued when the service shutdown
                    _logger.LogInformation("Resuming action queue with service startup.");
                    // Only jobs with Queued status are picked up, newest log entries first.
                    SearchResult<LogEntry> queuedJobs = _repository.SearchActionLog(new ActionLogSearchCriteria()
                    {
                        JobStatuses = { JobStatusCode.Queued }
                    }, new ActionLogSortOptions() { SortOrder = Contracts.SortOrder.Descending });

                    if(queuedJobs != null)
                    {
                        _logger.LogInformation(String.Format("Re-queuing {0} persisted jobs.", queuedJobs.Items.Count()));

                        if(queuedJobs.Items.Count() > 0)
                        {
                            foreach(LogEntry item in queuedJobs.Items)
                            {
                                // This will generate the same PendingActionIds as the originating call.
                                deviceManager.PerformAction(item.ActionId.Value, new DeviceConfiguration() { Id = item.DeviceId.Value, Type = ConfigurationType.Device }, item.JobId);
                            }
                        }
                    }
                };

            try
            {
                if(!doSyncronously)
                {
                    // Resume returns at once here; exceptions raised inside the tasks are logged
                    // by the last continuation.
                    Task.Factory.StartNew(callback).ContinueWith(continuation).ContinueWith(task =>
                        {
                            _logger.LogInformation("One or more action queue tasks failed. See error log for more information.");
                            foreach(Exception ex in task.Exception.InnerExceptions)
                                _logger.LogError(ex);
                        }, TaskContinuationOptions.OnlyOnFaulted);
                }
                else    // Used for unit tests only
                {
                    Task.Factory.StartNew(callback).ContinueWith(continuation).Wait();
                }
            }
            catch(AggregateException aex)
            {
                _logger.LogInformation("One or more action queue tasks failed. See error log for more information.");
                // Each inner exception is logged separately so none is hidden behind the
                // aggregate.
                foreach(Exception ex in aex.InnerExceptions)
                    _logger.LogError(ex);
            }
        }

        public void Shutdown()
        {
            // Cleared first so a Resume after this call runs its startup steps again.
            _resumed = false;

            // Stop the action queues
            _logger.LogInformation("Shutting down action queue with service stop.");
            // The processor is stopped before the plug-ins are disposed.
            _actionProcessor.Stop();

            // Dispose of all plug-ins to allow proper shutdown
            foreach(IPlugin plugin in _plugins)
            {
                _logger.LogInformation("Disposing plug-in: {0}.", plugin.Name);
                plugin.Dispose();
            }
        }

        #endregion Public Methods

        #region Public Properties

        /// <summary>
        /// True from a successful Resume guard until the next Shutdown.
        /// </summary>
        public bool HasResume
        {
            get { return _resumed; }
        }

        #endregion Public Properties
    }
}
