/*
 * Runs queued device actions through their device type's plug-in on one background worker. A lower
 * priority number runs first; actions of the same priority run in the order they were queued. The
 * worker ends when the queue is empty, and Start sets it going again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;

namespace QuaveVio.DeviceManagement.Services
{
    /// <summary>
    /// Callers Initialize it with the plug-ins and an error handler, Enqueue contexts, then call
    /// Start; Enqueue by itself never runs anything.
    /// </summary>
    public class ActionProcessor : IActionProcessor
    {
        /// <summary>ReturnCode of an action that ended in an exception.</summary>
        public const int ExceptionReturnCode = -100;

        private readonly object _lock = new object();
        /// <summary>
        /// Keys sort ascending, so the first non-empty queue in Values belongs to the lowest
        /// priority number; a priority's queue is kept once made, even when it is empty.
        /// </summary>
        private readonly SortedDictionary<int, Queue<ActionQueueStart>> _queues = new SortedDictionary<int, Queue<ActionQueueStart>>();
        private List<IDeviceType> _plugins = new List<IDeviceType>();
        private Action<IActionProcessorException> _unexpectedErrorHandler;
        private Task _worker;
        private bool _stopping;

        public void Initialize(List<IDeviceType> plugins, Action<IActionProcessorException> unexpectedErrorHandler)
        {
            lock (_lock)
            {
                _plugins = plugins;
                _unexpectedErrorHandler = unexpectedErrorHandler;
            }
        }

        public void Enqueue(int priority, ActionQueueStart context)
        {
            lock (_lock)
            {
                Queue<ActionQueueStart> queue;
                if (!_queues.TryGetValue(priority, out queue))
                {
                    _queues[priority] = queue = new Queue<ActionQueueStart>();
                }
                queue.Enqueue(context);
            }
        }

        /// <summary>
        /// Clearing _stopping lets a restart after Stop resume the items Stop left queued; a new
        /// task is made only when none exists or the last one finished, so Start keeps at most one
        /// worker.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                _stopping = false;
                if (_worker == null || _worker.IsCompleted)
                {
                    _worker = Task.Factory.StartNew(Work, TaskCreationOptions.LongRunning);
                }
            }
        }

        /// <summary>Lets the running action end, then stops; what is still queued stays queued.</summary>
        public void Stop()
        {
            // _worker is read under the lock but awaited outside it, because the worker needs the
            // same lock in Dequeue and could not finish while Stop held it.
            Task worker;
            lock (_lock)
            {
                _stopping = true;
                worker = _worker;
            }
            if (worker != null)
            {
                worker.Wait();
            }
        }

        private void Work()
        {
            ActionQueueStart context;
            while ((context = Dequeue()) != null)
            {
                Run(context);
            }
        }

        /// <summary>
        /// Returns null, which ends Work, when Stop was asked for or every queue is empty; under
        /// Stop the next item stays in its queue.
        /// </summary>
        private ActionQueueStart Dequeue()
        {
            lock (_lock)
            {
                // With queues for priority 1 (empty) and priority 2 (two items), the priority-2
                // queue is taken and its older item is returned.
                var queue = _queues.Values.FirstOrDefault(q => q.Count > 0);
                return _stopping || queue == null ? null : queue.Dequeue();
            }
        }

        private void Run(ActionQueueStart context)
        {
            try
            {
                // Only entries that implement IPlugin are searched, matched by Id against the
                // device's DeviceTypeId.
                var plugin = _plugins.OfType<IPlugin>().FirstOrDefault(p => p.Id == context.Device.DeviceTypeId);
                if (plugin == null)
                {
                    // Thrown inside the try, so an unknown device type is reported like any
                    // plug-in failure: ReturnCode -100 and a call to the error handler.
                    throw new PluginException(string.Format(Resources.Strings.DeviceTypeNotFoundMessage, context.Device.DeviceTypeId));
                }
                context.JobStatus = JobStatusCode.Running;
                context.StatusUpdateCallback?.Invoke(context);
                plugin.PerformAction(context);
                context.ProgressPercentage = 100;
                context.ProgressUpdateCallback?.Invoke(context);
                context.JobStatus = JobStatusCode.Completed;
                context.StatusUpdateCallback?.Invoke(context);
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, a callback or PerformAction lands here; only
                // ReturnCode and Message are set, no status callback is made, and the handler, if
                // set, is the only notice.
                context.ReturnCode = ExceptionReturnCode;
                context.Message = ex.Message;
                _unexpectedErrorHandler?.Invoke(new ActionProcessorException(context, ex));
            }
        }
    }

    public class ActionProcessorException : ServiceException, IActionProcessorException
    {
        /// <summary>
        /// innerException must not be null, because its Message becomes this exception's message.
        /// </summary>
        public ActionProcessorException(IActionContext actionContext, Exception innerException)
            : base(innerException.Message, innerException)
        {
            ActionContext = actionContext;
        }

        public IActionContext ActionContext { get; private set; }
    }
}
