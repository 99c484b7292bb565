/*
 * Drives service startup and shutdown through static state. ReadyStart runs two independent
 * background chains: one syncs the repository with plugins and then resumes queued actions, the
 * other deletes completed jobs. Startup reports its outcome through the Ready, Stopped and Faulted
 * flags and the OnStartReady and OnFaulted callbacks. ReadyStop shuts the action queue down
 * synchronously. Both methods share a lock-guarded flag: ReadyStart does its work once, and
 * ReadyStop waits for no start but does its work once startup has settled (or never began).
 */
using System;
using System.Threading.Tasks;
using Microsoft.Practices.Unity;
using QuaveVio.Framework.Contracts;

namespace QuaveVio.DeviceManagement.Services
{
    public class ServiceSupportManager
    {
        private static object _lock;
        /// <summary>
        /// Set by the first ReadyStart or ReadyStop call to take the lock and not cleared in this
        /// class, so every later call to either method returns at once.
        /// </summary>
        private static bool _working;
        private static IAppLog _logger;

        /// <summary>
        /// Invoked from a continuation task once startup finishes, not on the thread that called
        /// ReadyStart.
        /// </summary>
        public static Action OnStartReady { get; set; }
        public static Action OnStopReady { get; set; }
        public static Action OnFaulted { get; set; }
        public static bool Faulted { get; set; }
        public static bool Ready { get; set; }
        public static bool Stopped { get; set; }


        static ServiceSupportManager()
        {
            _lock = new object();
            _working = false;
            Faulted = false;
            Ready = false;
            _logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
        }

        public static void ReadyStart(bool doSyncronously = false)
        {
            lock (_lock)
            {
                if (_working)
                {
                    return;
                }
                _working = true;
            }

            try
            {
                var taskRepositorySync = Task.Factory.StartNew(() =>
                {
                    _logger.LogInformation("Preparing to sync repository with installed plug-ins.");
                    new RepositorySupport().SyncWithPlugins();
                }).ContinueWith(
                previousTask =>
                {
                    // A failed sync faults this step too, so the handler below logs it.
                    previousTask.Wait();
                    _logger.LogInformation("Preparing to restart any actions that have been suspended.");
                    new ActionQueueSupport().Resume(doSyncronously);
                    // Ready is set only after both the plugin sync and the resume have finished.
                    // From then on ServiceCache may serve its cached types instead of reloading.
                    Ready = true;
                    Stopped = !Ready;
                    OnStartReady?.Invoke();
                })
                .ContinueWith(previousTask =>
                {
                    // This handler is attached to the resume continuation, so it runs when the
                    // sync, resuming or the OnStartReady callback throws. Flatten unwraps nested
                    // aggregates so each exception is logged.
                    Faulted = true;
                    Stopped = true;
                    _logger.LogInformation("Service startup has failed. Please check error log for details.");
                    foreach (var ex in previousTask.Exception.Flatten().InnerExceptions)
                    {
                        _logger.LogError(ex);
                    }
                    OnFaulted?.Invoke();
                },
                TaskContinuationOptions.OnlyOnFaulted);

                //delete completed jobs
                var taskDeleteJobs = Task.Factory.StartNew(() =>
                {
                    // Runs alongside the sync chain. Its failure is logged but does not set
                    // Faulted or hold up startup.
                    new RepositorySupport().DeleteCompletedJobs();
                }).ContinueWith(previousTask =>
                {
                    _logger.LogInformation("Deleting completed jobs has failed. Please check error log for details.");
                    foreach (var ex in previousTask.Exception.Flatten().InnerExceptions)
                    {
                        _logger.LogError(ex);
                    }
                },
                TaskContinuationOptions.OnlyOnFaulted);
                
                _logger.LogInformation("Preparing to perform service initialization.");
                if (doSyncronously)
                {
                    // With doSyncronously, the caller blocks until both chains have settled. An
                    // AggregateException thrown by Wait is logged by the catch below rather than
                    // rethrown.
                    Task.WhenAll(new [] { taskRepositorySync, taskDeleteJobs }).ContinueWith(t => { }, TaskContinuationOptions.OnlyOnCanceled).Wait();
                }                
            }
            catch (AggregateException aex)
            {
                _logger.LogInformation("One or more tasks failed on startup. Please check error log for details.");
                foreach (var ex in aex.InnerExceptions)
                {
                    _logger.LogError(ex);
                }                            
            }                        
        }

        public static void ReadyStop()
        {
            lock (_lock)
            {
                if (_working && !Ready && !Faulted)
                {
                    return;
                }
                _working = true;
            }

            var logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
            try
            {
                // Runs on the caller's thread. A failure marks the service Faulted and invokes
                // OnFaulted.
                new ActionQueueSupport().Shutdown();
            }
            catch (Exception ex)
            {
                Faulted = true;
                logger.LogInformation("preparing web service for shutdown has failed.");
                logger.LogError(ex);
                OnFaulted?.Invoke();
            }
        }
    }
}
