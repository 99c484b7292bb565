/*
 * Caches each device's status by device id and answers status requests without waiting on the
 * device. A miss or forced refresh returns a "Working..." placeholder and stores it. The thread
 * whose TryAdd wins enqueues a status action, and that action's callback replaces the placeholder
 * with the real result. Ready entries get a localized message from the device's plug-in resources,
 * with format slots filled from a MessageInsertions list. A timer removes entries older than the
 * configured duration every five minutes, and disposing stops it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Plugins;
using QuaveVio.Framework.Contracts;
using Microsoft.Practices.Unity;
using QuaveVio.DeviceManagement.Model.Search;
using QuaveVio.DeviceManagement.Repositories;
using QuaveVio.DeviceManagement.Services.Resources;

namespace QuaveVio.DeviceManagement.Services
{
    public class DeviceStatusCache : IDisposable
    {
        #region Members

        private IActionProcessor _actionProcessor;
        private DeviceManager _deviceManager;
        private IEnumerable<IPlugin> _plugins;
        private IDataRepository _repository;
        private IAppLog _logger;
        /// <summary>
        /// Calls PurgeExpired on thread-pool threads, alongside status requests and completion
        /// callbacks, which is why the cache is a ConcurrentDictionary.
        /// </summary>
        private System.Threading.Timer _purgeTimer;
        /// <summary>
        /// Values are either placeholders (Ready false) or completed results (Ready true).
        /// </summary>
        private ConcurrentDictionary<int, DeviceStatusInfo> _deviceCache;
        private bool _disposed = false;

        #endregion Members


        #region Constructors

        /// <summary>
        /// Initializes a new instance of the DeviceStatusCache class.
        /// </summary>
        public DeviceStatusCache(DeviceManager deviceManager)
        {
            _actionProcessor = AppContainer.Instance.Dependencies.Resolve<IActionProcessor>();
            _repository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();
            _plugins = AppContainer.Instance.Dependencies.ResolveAll<IPlugin>();
            _logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
            _deviceManager = deviceManager;
            _deviceCache = new ConcurrentDictionary<int, DeviceStatusInfo>();
            // First run five minutes after construction, then every five minutes.
            _purgeTimer = new System.Threading.Timer(new TimerCallback(PurgeExpired), null, new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0));
        }
        #endregion Constructors


        #region Public Methods

        /// <summary>
        /// Gets the device status from the device or, if available, from the cache.
        /// </summary>
        /// <param name="device">The device.</param>
        public DeviceStatus GetDeviceStatus(IDevice device, bool refresh = false)
        {
            DeviceStatus returnValue = null;

            // Check for existing device status record
            DeviceStatusInfo cachedValue;
            // With refresh true the cache is skipped even when an entry exists. A cached
            // placeholder is served from here as "Working..." with Success false, and it starts no
            // second refresh.
            if(!refresh && _deviceCache.TryGetValue(device.Id, out cachedValue))
            {
                // Build a return object
                String resourceMessage = null;
                // Only Ready entries hold real status codes; for placeholders resourceMessage
                // stays null and the stored "Working..." text is used below.
                if(cachedValue.Ready)       // Do not get message for working devices, it is not needed
                {
                    // Find the plug-in to get the localized message.
                    IPlugin plugin = _plugins.FirstOrDefault(p => p.Id == device.DeviceTypeId);
                    resourceMessage = BuildMessage(plugin, cachedValue);
                }
                returnValue = new DeviceStatus()
                {
                    Code = cachedValue.StatusCode,
                    Message = (resourceMessage ?? cachedValue.StatusMessage),
                    Success = cachedValue.Ready
                };
            }

            // If the status was not in the cache (or expired) check for it
            if(returnValue == null)
            {
                // Get a temporary working status unicast (so only the called gets working this one time)
                cachedValue = GetTempStatus();

                // Return the temp status back to the device calling for status update
                returnValue = new DeviceStatus()
                {
                    Code = cachedValue.StatusCode,
                    Message = cachedValue.StatusMessage,
                    Success = false
                };

                // Update the cache
                DeviceStatusInfo tempValue;
                bool cached = _deviceCache.TryGetValue(device.Id, out tempValue);

                // Only one thread to succeed with the TryUpdate or TryAdd will go forward to update the status.
                if(cached ? _deviceCache.TryUpdate(device.Id, cachedValue, tempValue) : _deviceCache.TryAdd(device.Id, cachedValue))
                    RefreshStatus(device);
            }

            return returnValue;
        }

        /// <summary>
        /// Removes the cached status of a device.
        /// </summary>
        /// <param name="deviceId">The device id.</param>
        /// <returns>True if a cached status was removed.</returns>
        public bool ClearDeviceStatus(int deviceId)
        {
            // Once removed, the next GetDeviceStatus for this device misses and queues a fresh
            // status job.
            DeviceStatusInfo cachedValue;
            return _deviceCache.TryRemove(deviceId, out cachedValue);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Refreshes the status of the device via an action queue task.
        /// </summary>
        /// <param name="device">The device.</param>
        private void RefreshStatus(IDevice device)
        {
            // A device that inherits from its parent group gets the group's credentials and merged
            // properties written onto the same device object before it is queued.
            if(device.ParentId.HasValue && device.InheritProperties)
            {
                DeviceGroup deviceGroup = _deviceManager.GetDeviceGroup(device.ParentId.Value, true, false);
                device.Username = deviceGroup.Username;
                device.Password = deviceGroup.Password;
                device.Properties = device.Properties.MergeProperties(deviceGroup.Properties);
            }

            // Queue up the status request
            ActionQueueStart actionContext = new ActionQueueStart()
            {
                JobId = Guid.NewGuid(),
                Device = device,
                StatusUpdateCallback = StatusCheckCompleted()
            };
            // Status checks run at the priority set in the application configuration.
            _actionProcessor.Enqueue(AppConfiguration.Section.DeviceStatusActionPriority, actionContext);

            // Record the status check job
            LogEntry logEntry = new Job()
            {
                JobId = actionContext.JobId,
                DeviceId = device.Id,
                DeviceName = device.Name,
                Address = device.Address,
                ActionName = "GetStatus",
                Status = JobStatusCode.Queued
            };

            // Make sure the actoin queue task(s) are running.
            _actionProcessor.Start();
        }

        /// <summary>
        /// Removes expired status entries
        /// </summary>
        /// <param name="stateInfo"></param>
        private void PurgeExpired(object stateInfo)
        {
            // Keys are gathered first and removed in a second pass. Example: with a duration of 10
            // minutes, an entry stamped 12:00 is removed by the first purge after 12:10.
            Collection<int> expired = new Collection<int>();

            // Gather expired keys
            foreach(KeyValuePair<int, DeviceStatusInfo> item in _deviceCache)
            {
                DeviceStatusInfo statusInfo = item.Value;
                if(statusInfo.Timestamp.AddMinutes(AppConfiguration.Section.DeviceStatusCacheDuration) < DateTime.Now)
                {
                    expired.Add(item.Key);
                }
            }

            // Delete expired keys
            foreach(int deviceId in expired)
            {
                DeviceStatusInfo cachedValue;
                _deviceCache.TryRemove(deviceId, out cachedValue);
            }
        }

        /// <summary>
        /// Used to notify the system that the status response is ready to be updated in the cache.
        /// </summary>
        /// <returns></returns>
        private Action<IActionContext> StatusCheckCompleted()
        {
            // Called by the action processor when the status job ends; the cache entry only
            // changes here.
            return (context) =>
                {
                    // Any other job status leaves the placeholder in the cache.
                    if(context.JobStatus == JobStatusCode.Completed)
                    {
                        // Only update the cache for actuall device status update (i.e., not exxceptions)
                        if(context.ReturnCode != ActionProcessor.ExceptionReturnCode)
                            _deviceCache.TryUpdate(context.Device.Id, new DeviceStatusInfo()
                                {
                                    StatusCode = (context.ReturnCode.HasValue && context.ReturnCode < 0 ? context.ReturnCode.Value : context.DeviceStatus.Code),
                                    StatusMessage = (context.ReturnCode.HasValue && context.ReturnCode < 0 ? "" : context.DeviceStatus.Message),
                                    AdditionalInformation = (context.ReturnCode.HasValue && context.ReturnCode < 0 ? null : context.DeviceStatus.AdditionalInformation),
                                    Ready = true
                                }, GetTempStatus());
                    }
                };
        }

        /// <summary>
        /// Gets a temporary work status.
        /// </summary>
        /// <returns>A DeviceStatusInfo object with the working status set.</returns>
        private DeviceStatusInfo GetTempStatus()
        {
            // Ready false marks the entry as a placeholder; the other fields keep their defaults.
            return new DeviceStatusInfo()
                {
                    StatusMessage = "Working...",
                    Ready = false
                };
        }

        /// <summary>
        /// Builds the status message from the plug-in.
        /// </summary>
        /// <param name="plugin"></param>
        /// <param name="statusInfo"></param>
        /// <returns></returns>
        private String BuildMessage(IPlugin plugin, DeviceStatusInfo statusInfo)
        {
            if(plugin == null)
                return Strings.PluginMissingMessage;

            // Negative status codes are exceptions (or not found), non-negative codes should match plug-in status (or error) messages
            if(statusInfo.StatusCode < 0)
                return Strings.GenericStatusErrorMessage;

            // Example: code 3 looks up "StatusMessage_3" first, then "ErrorMessage_3".
            String returnValue = plugin.Resources.GetString("StatusMessage_" + statusInfo.StatusCode);
            if(String.IsNullOrEmpty(returnValue))
            {
                // Try retrieving an error message
                returnValue = plugin.Resources.GetString("ErrorMessage_" + statusInfo.StatusCode);
                if(String.IsNullOrEmpty(returnValue))
                {
                    _logger.LogWarning("A localized status or error message for code {1} was not found in {0} plug-in.", plugin.Name, statusInfo.StatusCode);
                    // The server doesn't actually know how localized the message should be, but at least give them somehwat an idea.
                    return "[" + statusInfo.StatusMessage + "]";
                }
            }

            // If there is some value for this status code in teh resources, check for inserted tokens
            Regex tokenMatcher = new Regex("{.+}");
            // The pattern only checks for a brace pair; substitution happens only when the status
            // also carries a MessageInsertions entry.
            if(tokenMatcher.IsMatch(returnValue) && statusInfo.AdditionalInformation.ContainsKey("MessageInsertions"))
            {
                // Process the insertions list, but check for tokenized names and find them in the Plugin's resources (globalization not currently needed)
                String[] messageInserts = statusInfo.AdditionalInformation["MessageInsertions"].Split(',');
                String[] localizedInserts = new String[messageInserts.Length];
                for(int i = 0; i < messageInserts.Length; i++)
                {
                    String possibleTokenInsert = messageInserts[i].Trim();
                    if(possibleTokenInsert.StartsWith("[") && possibleTokenInsert.EndsWith("]"))
                    {
                        String token = possibleTokenInsert.TrimStart('[').TrimEnd(']');
                        possibleTokenInsert = plugin.Resources.GetString(token);
                    }
                    localizedInserts[i] = possibleTokenInsert;
                }
                try
                {
                    // If the template's slots need more arguments than were supplied,
                    // FormatException is caught and the unformatted resource text is returned.
                    returnValue = String.Format(returnValue, localizedInserts);
                }
                catch(FormatException)
                {
                    _logger.LogWarning("Unable to create plug-in status message. Provided message: {0}. Provided insertion list: {1}.", returnValue, String.Join(",", localizedInserts));
                }
            }

            return returnValue;
        }

        #endregion Private Methods

        #region IDisposable

        /// <summary>
        ///  Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if(!_disposed)
            {
                if(disposing)
                {
                    // The timer is the only resource released, and only on an explicit Dispose;
                    // the finalizer path skips it.
                    _purgeTimer.Dispose();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~DeviceStatusCache()
        {
            Dispose(false);
        }

        #endregion IDisposable

    }
}
