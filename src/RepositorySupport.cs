/*
 * Brings the stored device types and application profile types into line with the plug-ins
 * registered in the Unity container, stores each plug-in's localized display names, and can also
 * clean up completed jobs. SyncWithPlugins runs once per instance. It disables stored device types
 * that no plug-in matches by name, adds unseen plug-ins after validating them, and merges known
 * ones so that stored ids for device types, properties and actions carry over. It rereads the
 * stored types after each of these stages. It then extracts translations for every supported
 * culture into one concurrent bag per plug-in and saves them through the repository. Failures in
 * the update, add, merge and extraction steps are logged rather than rethrown.
 */
using Microsoft.Practices.Unity;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Plugins;
using QuaveVio.DeviceManagement.Repositories;
using QuaveVio.Framework.Contracts;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading.Tasks;


namespace QuaveVio.DeviceManagement.Services {
    /// <summary>
    /// Each instance holds its own repository, logger, plug-in set and once-only guard, so a second
    /// instance would synchronize again.
    /// </summary>
    public class RepositorySupport {
        #region Private Fields
        /// <summary>
        /// Set under _lock when SyncWithPlugins starts, not when it ends, so it stays true even if
        /// that run fails partway.
        /// </summary>
        private bool _hasSyncronized = false;
        private IDataRepository _repository;
        private IAppLog _logger;
        /// <summary>
        /// Every IPlugin registration, resolved once in the constructor and matched to stored
        /// device types by Name throughout.
        /// </summary>
        private IEnumerable<IPlugin> _plugins;
        /// <summary>
        /// Option names listed here never produce a missing-translation warning in
        /// AddOptionTranslation; the comparison is exact and case-sensitive.
        /// </summary>
        private static string[] _translationIgnoreList = new string[]
        {
            "AutoStore",
            "Output Manager",
            "Equitrac",
            "eCopy",
            "SafeCom",
            "CAP",
            "WebKit",
            "AntGalio",
            "Default",
            "ActivePrintManagerOption",
            "SHA1",
            "MD5",
            "AES",
            "AES192",
            "AES256",
            "DES",
            "MD5/DES",
            "SHA1/AES-128"
        };
        // Improves Regex performance. See http://msdn.microsoft.com/en-us/library/gg578045.aspx for more info.
        private static Regex pathCheck = new Regex(@"^[a-zA-Z]:\\.*$", RegexOptions.None);
        #endregion
        #region Object Locks
        /// <summary>
        /// Guards only the check-and-set of _hasSyncronized.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Makes the Contains check and the Add of option translations in AddOptionTranslation one
        /// step; other additions to the bag do not take this lock.
        /// </summary>
        private object _translationLock = new object();
        #endregion
        #region Constructor
        /// <summary>
        /// Resolves all collaborators from the shared application container, so the container must
        /// be configured before any instance is created; the logger comes from the named
        /// registration "appLog".
        /// </summary>
        public RepositorySupport()
        {
            _repository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();
            _logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
            _plugins = AppContainer.Instance.Dependencies.ResolveAll<IPlugin>();
        }
        #endregion
        #region Public Methods
        public void SyncWithPlugins()
        {
            // Only the first call on this instance gets past this check; later calls return at
            // once and do not wait for it, including calls made while the first is still running.
            lock (_lock)
            {
                if (_hasSyncronized) return;
                _hasSyncronized = true;
            }
            // Synchronize the DeviceTypes in the database with the plugins.
            _logger.LogInformation("Performing plug-in synchronization with {0} device types.", _plugins.Count());
            // Get the existing device types an application profile types from the database.
            List<ApplicationProfileType> appProfileTypes = null;
            List<DeviceType> deviceTypes = null;
            GetCoreTypes(out appProfileTypes, out deviceTypes);
            #region Deactivate removed plug-ins
            // A stored type is disabled only when no plug-in has exactly the same Name, and
            // disabling writes both the device type and its application profile type.
            foreach (var deviceType in deviceTypes)
            {
                // If the device type does not exist in the list of plugins, they flip the "enabled" flag to false.
                if (!_plugins.Any(p => p.Name == deviceType.Name))
                {
                    deviceType.Enabled = false;
                    UpdatePlugin(deviceType);
                }
            }
            #endregion
            if (_plugins == null) return;
            // Get a new list of the devices so that they do not contain the ones we just disabled above.
            GetCoreTypes(out appProfileTypes, out deviceTypes);
            #region Merge Plug-ins
            // Add new plug-ins or merge/update ones that already exist.
            foreach (var plugin in _plugins)
            {
                // Determine if the plugin exists already.
                var currentDevice = deviceTypes.FirstOrDefault(w => w.Name == plugin.Name);
                // If the plug-in appears not to exist, we need to add it into the database.
                if (currentDevice == null)
                {
                    // Create a DeviceType from the plugin and set the enabled flag.
                    var newType = new DeviceType(plugin) { Enabled = true };
                    // Save the ID back onto the plug in
                    plugin.Id = AddNewPlugin(plugin, newType);
                }
                else
                {
                    // Merge the changes if the plug-in changed.
                    var mergedType = MergePlugin(currentDevice, plugin);
                    mergedType.Enabled = true; // Ensure the driver is marked as enabled
                    UpdatePlugin(mergedType);
                }
                // Every plug-in is marked enabled here, including one whose add failed and whose
                // Id was therefore set to 0 by AddNewPlugin.
                plugin.Enabled = true;
            }
            // Get a new list of the devices so that they reflect the new data we just added.
            GetCoreTypes(out appProfileTypes, out deviceTypes);
            #endregion
            #region Extract and Save Plug-in Resources
            // Extract and save each resource string for each plugin into the data repository.
            Parallel.ForEach(deviceTypes, (deviceType) =>
            {
                // Only AggregateException is caught, which covers faults surfaced by the
                // Task.WaitAll below; a failure for one device type is logged and the other device
                // types still proceed.
                try
                {
                    // Stored device types with no matching plug-in, such as those just disabled,
                    // get no translations.
                    var plugin = _plugins.FirstOrDefault(p => p.Name == deviceType.Name);
                    if (plugin != null)
                    {
                        // The extraction task fills one bag shared by all cultures of this
                        // plug-in, so the duplicate checks in the extractors see entries from
                        // every culture.
                        var extractTask = Task<ConcurrentBag<TranslationData>>.Factory.StartNew(() =>
                        // Extract the resource strings.
                        {
                            // Extract the resource strings into a dictionary.
                            _logger.LogInformation(String.Format("Extracting resource strings for plug-in {0} covering {1} languages (including English).", plugin.Name, ServiceCache.SupportedCultureCodes.Count()));
                            var extractedStrings = new ConcurrentBag<TranslationData>();
                            // Each culture runs in its own iteration; a plug-in whose Resources is
                            // null logs once per culture and contributes nothing.
                            Parallel.ForEach(ServiceCache.SupportedCultureCodes, (cultureCode) =>
                            {
                                if (plugin.Resources != null)
                                {
                                    var extractCulture = new CultureInfo(cultureCode);
                                    // The device type name and the application definition name go
                                    // through GetString, which falls back to the untranslated
                                    // name, so both entries are added for every culture.
                                    string translatedString = GetString(plugin, plugin.Name, extractCulture);
                                    extractedStrings.Add(new TranslationData(plugin.Name, plugin.Id, "DT", cultureCode, plugin.Name, translatedString));
                                    translatedString = GetString(plugin, plugin.ApplicationDefinition.Name, extractCulture);
                                    extractedStrings.Add(new TranslationData(plugin.Name, plugin.ApplicationDefinition.Id, "APT", cultureCode, plugin.ApplicationDefinition.Name, translatedString));
                                    // Extract properties, actions, and messages on separate threads.
                                    Action<IEnumerable<IPropertyDefinition>, string> propertyExtractor = ExtractPropertyResourceStrings(plugin, extractedStrings, extractCulture);
                                    Action<IEnumerable<IDeviceAction>> actionExtractor = ExtractActionResourceStrings(plugin, extractedStrings, extractCulture);
                                    Action messageExtractor = ExtractMessageResourceStrings(plugin, extractedStrings, extractCulture);
                                    // Properties and actions come from the stored deviceType
                                    // rather than the plug-in, so each entry carries the database
                                    // id; property entries are tagged "DTP" or "APTP" to tell
                                    // device properties from application properties.
                                    Task deviceTask = Task.Factory.StartNew(() =>
                                    {
                                        propertyExtractor(deviceType.Properties, "DTP");
                                    });
                                    Task applicationTask = Task.Factory.StartNew(() =>
                                    {
                                        propertyExtractor(deviceType.ApplicationDefinition.Properties, "APTP");
                                    });
                                    Task actionTask = Task.Factory.StartNew(() =>
                                    {
                                        actionExtractor(deviceType.Actions);
                                    });
                                    Task messageTask = Task.Factory.StartNew(() =>
                                    {
                                        messageExtractor();
                                    });
                                    // Wait for all the extractions to finish.
                                    Task.WaitAll(deviceTask, applicationTask, actionTask, messageTask);
                                }
                                else
                                {
                                    _logger.LogInformation(String.Format("Language resource set {0} for plug-in {1} was not found.", cultureCode, plugin.Name));
                                }
                            });
                            return extractedStrings;
                        });
                        // Because of NotOnFaulted, a faulted extraction cancels this continuation
                        // instead of running it, and WaitAll then throws an AggregateException
                        // that the catch below logs.
                        var saveTask = extractTask.ContinueWith((previousTask) =>
                        // Save the resource strings.
                        {
                            // Now loop over the resource strings and save to repository.
                            _logger.LogInformation(String.Format("Saving {0} plug-in resource strings to data repository for plug-in {1}.", previousTask.Result.Count, plugin.Name));
                            // Each entry is written separately and in parallel through
                            // AddDisplayName, keyed by object id, object type, culture code and
                            // name.
                            Parallel.ForEach(previousTask.Result, (pluginTranslation) =>
                            {
                                _repository.AddDisplayName(pluginTranslation.ObjectId, pluginTranslation.ObjectType, pluginTranslation.CultureCode, pluginTranslation.Name, pluginTranslation.Value);
                            });
                        }, TaskContinuationOptions.NotOnFaulted);
                        // Waiting here keeps each outer iteration busy until its plug-in's strings
                        // are saved, so SyncWithPlugins returns only after every save has
                        // completed or failed.
                        Task.WaitAll(extractTask, saveTask);
                    }
                }
                catch (AggregateException ae)
                {
                    _logger.LogInformation("Extracting plug-in resources and saving them to the data repository failed. See error log for more information.");
                    foreach (Exception e in ae.InnerExceptions)
                    {
                        _logger.LogError(e);
                    }
                }
            });
            #endregion
        }

        /// <summary>
        /// Builds a closure bound to one plug-in, culture and bag, so the same extractor can run
        /// over device properties and application properties with different object type tags.
        /// </summary>
        private Action<IEnumerable<IPropertyDefinition>, string> ExtractPropertyResourceStrings(IPlugin plugin, ConcurrentBag<TranslationData> extractedStrings, CultureInfo cultureInfo)
        {
            return ((propertyDefs, objectType) =>
            {
                foreach (var propertyDef in propertyDefs)
                {
                    // Extract property display name.
                    string resourceString = plugin.Resources.GetString(propertyDef.Name, cultureInfo);
                    // A null or empty lookup counts as missing: a warning is logged unless the
                    // property scope is None, and the property name itself becomes the display
                    // value.
                    if (String.IsNullOrEmpty(resourceString))
                    {
                        // Don't show warning if scope is none, this is not going to be viewed or edited.
                        if (propertyDef.Scope != ScopeType.None)
                        {
                            _logger.LogWarning("Unable to obtain {0} display name for property '{1}' from {2} plug-in.", cultureInfo.EnglishName, propertyDef.Name, plugin.Name);
                        }
                        resourceString = propertyDef.Name;
                        // If we have already added the tuple, do not duplicate add.
                        if (extractedStrings.Any(r => r.ObjectId == propertyDef.Id && r.ObjectType == objectType && r.Name == propertyDef.Name))
                        {
                            // The duplicate test looks across all cultures in the shared bag, so a
                            // fallback entry is added only when no entry with the same id, type
                            // and name exists yet; when one does, continue also skips this
                            // property's options for this culture.
                            continue;
                        }
                    }
                    // Stored with this extractor's culture code even when the value is the
                    // untranslated fallback.
                    extractedStrings.Add(new TranslationData(plugin.Name, propertyDef.Id, objectType, cultureInfo.CultureCode(), propertyDef.Name, resourceString));
                    // Extract property select options display names.
                    if (propertyDef.SelectOptions != null && propertyDef.SelectOptions.Count() > 0)
                    {
                        // SelectOptions take precedence over plain Options, and each option's
                        // position becomes part of its object type: the option at index 2 of a
                        // "DTP" property is stored as "DTP-2", so reordering options changes which
                        // entry an option maps to.
                        for (int x = 0; x < propertyDef.SelectOptions.Count; x++)
                        {
                            AddOptionTranslation(plugin, extractedStrings, cultureInfo, objectType, propertyDef, propertyDef.SelectOptions[x].Name, x);
                        }
                    }
                    else if (propertyDef.Options != null && propertyDef.Options.Count() > 0)
                    {
                        for (int x = 0; x < propertyDef.Options.Count; x++)
                        {
                            AddOptionTranslation(plugin, extractedStrings, cultureInfo, objectType, propertyDef, propertyDef.Options[x], x);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Adds one option translation or logs why it could not; null or empty option names are
        /// ignored outright.
        /// </summary>
        private void AddOptionTranslation(IPlugin plugin, ConcurrentBag<TranslationData> extractedStrings, CultureInfo cultureInfo, string objectType, IPropertyDefinition propertyDef, string name, int index)
        {
            if (!String.IsNullOrEmpty(name))
            {
                var translatedValue = plugin.Resources.GetString(name, cultureInfo);

                // Try removing spaces from keyname if a translation cannot be found.
                if (translatedValue == null)
                {
                    // A second lookup with all spaces removed, so "Color Mode" is retried as
                    // "ColorMode"; it runs only when the first lookup returned null, not when it
                    // returned an empty string.
                    translatedValue = plugin.Resources.GetString(name.Replace(" ", ""), cultureInfo);
                }
                // Blank or whitespace-only translations fall to the warning branch and add no
                // entry, unlike properties and actions, which fall back to their name.
                if (translatedValue != null && translatedValue.Trim().Length > 0)
                {
                    // Ensure that no other thread has added one first.
                    var translationData = new TranslationData(plugin.Name, propertyDef.Id, objectType + String.Format("-{0}", index), cultureInfo.CultureCode(), name, translatedValue);
                    // Contains relies on TranslationData's equality, and the lock makes the check
                    // and the add one step among callers of this method.
                    lock (_translationLock)
                    {
                        if (!extractedStrings.Contains(translationData))
                        {
                            extractedStrings.Add(translationData);
                        }
                    }
                }
                else
                {
                    // Don't log warning if the value is one of the non-UI facing values or the property scope is None.
                    if (propertyDef.Scope != ScopeType.None && 
                        !_translationIgnoreList.Contains(name) &&
                        !pathCheck.IsMatch(name))
                    {
                        // Logged only when the scope is not None, the name is not on the ignore
                        // list, and the name does not look like a Windows path starting with a
                        // drive letter, colon and backslash.
                        _logger.LogWarning("Unable to obtain {0} display name for property option item '{1}' from {2} plug-in.", cultureInfo.EnglishName, name, plugin.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as the property extractor with the fixed object type "A", but
        /// has no scope test, so every missing action translation is warned about; actions have no
        /// options to extract.
        /// </summary>
        private Action<IEnumerable<IDeviceAction>> ExtractActionResourceStrings(IPlugin plugin, ConcurrentBag<TranslationData> extractedStrings, CultureInfo cultureInfo)
        {
            return ((actions) =>
            {
                // Extract action names.
                foreach (var action in actions)
                {
                    string resourceString = plugin.Resources.GetString(action.Name, cultureInfo);
                    if (String.IsNullOrEmpty(resourceString))
                    {
                        _logger.LogWarning("Unable to obtain {0} display name for action '{1}' from {2} plug-in.", cultureInfo.EnglishName, action.Name, plugin.Name);
                        resourceString = action.Name;
                        // If we have already added the tuple, do not duplicate add.
                        if (extractedStrings.Any(r => r.ObjectId == action.Id && r.ObjectType == "A" && r.Name == action.Name))
                        {
                            continue;
                        }
                    }
                    extractedStrings.Add(new TranslationData(plugin.Name, action.Id, "A", cultureInfo.CultureCode(), action.Name, resourceString));
                }
            });
        }

        /// <summary>
        /// Reads the whole resource set for the culture rather than named keys; with
        /// createIfNotExists and tryParents both true, GetResourceSet can load the set and fall
        /// back to parent cultures.
        /// </summary>
        private Action ExtractMessageResourceStrings(IPlugin plugin, ConcurrentBag<TranslationData> extractedStrings, CultureInfo cultureInfo)
        {
            return (() =>
            {
                // Extract the more complex device messages.
                ResourceSet deviceResourceSet = plugin.Resources.GetResourceSet(cultureInfo, true, true);
                if (deviceResourceSet != null)
                {
                    var enumerator = deviceResourceSet.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        // Keys are split on underscores and only keys with exactly one underscore
                        // count: "ErrorMessage_Timeout" gives type "EM" and name "Timeout", while
                        // "ErrorMessage_Paper_Jam" has three parts and is skipped.
                        string[] resourceStringParts = enumerator.Key.ToString().Split('_');
                        // If there are only two parts the key must match the key_name pattern.
                        if (resourceStringParts.Length == 2)
                        {
                            // Get the first part of the name which the message type.
                            string messageType = "";
                            // The prefix comparison ignores case through ToUpper; a key with any
                            // other prefix leaves messageType empty and is not stored.
                            switch (resourceStringParts[0].ToUpper())
                            {
                                case "SUCCESSMESSAGE":
                                    messageType = "SM";
                                    break;
                                case "ERRORMESSAGE":
                                    messageType = "EM";
                                    break;
                                case "STATUSMESSAGE":
                                    messageType = "S";
                                    break;
                            }
                            if (messageType.Length > 0)
                            {
                                // Message entries are attached to the plug-in's own Id rather than
                                // to a property or action id, and store the resource value as
                                // given.
                                extractedStrings.Add(new TranslationData(plugin.Name, plugin.Id, messageType, cultureInfo.CultureCode(), resourceStringParts[1], enumerator.Value.ToString()));
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns the key itself when the lookup yields null or empty, so the result is empty only
        /// when the name is.
        /// </summary>
        private string GetString(IPlugin plugin, string name, CultureInfo cultureInfo)
        {
            string resourceString = plugin.Resources.GetString(name, cultureInfo);
            if (string.IsNullOrEmpty(resourceString))
            {
                resourceString = name;
            }
            return resourceString;
        }

        public void DeleteCompletedJobs()
        {
            _logger.LogInformation("Deleting completed jobs that are not longer needed.");
            // Passes null to the repository's DeleteCompletedJobs; the repository decides what
            // that argument selects.
            _repository.DeleteCompletedJobs(null);
        }
        #endregion
        #region Plug-in Handling
        /// <summary>
        /// Builds the DeviceType to save for a plug-in that already has a stored record. The stored
        /// device type id, application definition id and timestamp are copied onto the plug-in
        /// first, so the DeviceType built from it updates the existing rows instead of describing
        /// new ones.
        /// </summary>
        private DeviceType MergePlugin(IDeviceType deviceType, IPlugin plugin)
        {
            plugin.Id = deviceType.Id;
            plugin.ApplicationDefinition.Id = deviceType.ApplicationDefinition.Id;
            // Set the timestamp so that the non-updatable timestamp is set correctly.
            plugin.Timestamp = deviceType.Timestamp;
            DeviceType mergedType = new DeviceType(plugin);

            // The three merges run in parallel, and each touches a different list of mergedType,
            // so they share no list.
            Task deviceTask = Task.Factory.StartNew(() =>
            {
                // Merge device type properties.
                if (deviceType.Properties != null)
                {
                    _logger.LogInformation("Merging plug-in device type properties with those of the previous plug-in persisted by data repository.");
                    // The merge changes mergedType's own list in place, so the result is already
                    // on mergedType when the task ends.
                    MergeProperties(deviceType, deviceType.Properties, mergedType.Properties);
                }
            });

            Task appTask = Task.Factory.StartNew(() =>
            {
                // Merge the App profile definition properties.
                if (deviceType.ApplicationDefinition != null)
                {
                    // Copies the stored application definition's timestamp, id and device type id
                    // onto the merged type so the update targets the existing application profile
                    // type.
                    mergedType.ApplicationDefinition.Timestamp = deviceType.ApplicationDefinition.Timestamp;
                    mergedType.ApplicationDefinition.Id = deviceType.ApplicationDefinition.Id;
                    mergedType.ApplicationDefinition.DeviceTypeId = deviceType.ApplicationDefinition.DeviceTypeId;
                    _logger.LogInformation("Merging plug-in application profile properties with those of the previous plug-in persisted by data repository.");
                    MergeProperties(deviceType, deviceType.ApplicationDefinition.Properties, mergedType.ApplicationDefinition.Properties);
                }
            });

            Task actionTask = Task.Factory.StartNew(() =>
            {
                // Merge device actions.
                if (deviceType.Actions != null)
                {
                    _logger.LogInformation("Merging plug-in actions with those of the previous plug-in persisted by data repository.");
                    MergeActions(deviceType, deviceType.Actions, mergedType.Actions);
                }
            });

            // A failed merge is logged and mergedType is still returned, so the caller saves
            // whatever parts completed.
            try
            {
                Task.WaitAll(deviceTask, appTask, actionTask);
            }
            catch (AggregateException ae)
            {
                _logger.LogInformation("Plug-in property merge failed. See error log for more information.");
                foreach (Exception e in ae.InnerExceptions)
                {
                    _logger.LogError(e);
                }
            }
            return mergedType;
        }

        /// <summary>
        /// Matches stored actions to the plug-in's actions by Name only. A match receives the
        /// stored Id so its update keeps the existing record, and a stored action the plug-in no
        /// longer has is disabled and appended to the target list. For example, stored {Reboot,
        /// Reset} against a plug-in offering {Reboot} gives Reboot the old id and adds Reset with
        /// Enabled false. The target must implement IList, or the cast throws.
        /// </summary>
        private IEnumerable<IDeviceAction> MergeActions(IDeviceType deviceType, IEnumerable<IDeviceAction> sourceActions, IEnumerable<IDeviceAction> targetActions)
        {
            foreach (var currentAction in sourceActions)
            {
                var targetAction = targetActions.FirstOrDefault(a => a.Name == currentAction.Name);
                if (targetAction != null)
                {
                    targetAction.Id = currentAction.Id;
                }
                else
                {
                    _logger.LogInformation(String.Format("Disabling property {0} on changed plug-in {1} because it no longer supports property.", currentAction.Name, deviceType.Name));
                    // Set the enabled flag to false.  We do not need to check for an existing record since it will have one for sure.
                    currentAction.Enabled = false;
                    // Add the old action back onto the list with the
                    ((IList)targetActions).Add(currentAction);
                }
            }
            return targetActions;
        }

        /// <summary>
        /// Applies the same rules as MergeActions to property definitions: they are matched by
        /// Name, the stored Id is carried over, missing ones are disabled and appended, and the
        /// target must implement IList.
        /// </summary>
        private IEnumerable<IPropertyDefinition> MergeProperties(IDeviceType deviceType, IEnumerable<IPropertyDefinition> sourceProperties, IEnumerable<IPropertyDefinition> targetProperties)
        {
            foreach (var currentPropDef in sourceProperties)
            {
                var targetProperty = targetProperties.FirstOrDefault(p => p.Name == currentPropDef.Name);
                if (targetProperty != null)
                {
                    targetProperty.Id = currentPropDef.Id;
                }
                else
                {
                    _logger.LogInformation(String.Format("Disabling property {0} on changed plug-in {1} because it no longer supports property.", currentPropDef.Name, deviceType.Name));
                    // Set the enabled flag to false.  We do not need to check for an existing record since it will have one for sure.
                    currentPropDef.Enabled = false;
                    // Add the old property back onto the list with the
                    ((IList)targetProperties).Add(currentPropDef);
                }
            }
            return targetProperties;
        }

        /// <summary>
        /// Writes the device type and its application profile type in parallel, and both casts need
        /// the concrete DeviceType and ApplicationProfileType classes. Failures are logged and not
        /// rethrown, so synchronization carries on.
        /// </summary>
        private void UpdatePlugin(IDeviceType deviceType)
        {
            _logger.LogInformation("Updating device type {0} enabled flag to {1}.", deviceType.Name, deviceType.Enabled);
            Task deviceTask = Task.Factory.StartNew(() =>
            {
                _repository.UpdateDeviceType(deviceType.Id, (DeviceType)deviceType);
            });
            Task appTask = Task.Factory.StartNew(() =>
            {
                _repository.UpdateApplicationProfileType(deviceType.ApplicationDefinition.Id, (ApplicationProfileType)deviceType.ApplicationDefinition);
            });
            try
            {
                Task.WaitAll(deviceTask, appTask);
            }
            catch (AggregateException ae)
            {
                _logger.LogInformation("Updating device type failed. See error log for more information.");
                foreach (Exception e in ae.InnerExceptions)
                {
                    _logger.LogError(e);
                }
            }
        }

        /// <summary>
        /// Returns the new device type id, or 0 when verification or the first add fails; any
        /// exception is logged and swallowed. The device type must be added first, because its new
        /// id is written into the application definition's DeviceTypeId before that definition is
        /// added. If only the second add fails, the nonzero id is still returned.
        /// </summary>
        private int AddNewPlugin(IDeviceType plugin, IDeviceType newType)
        {
            int newTypeId = 0;
            try
            {
                // Verify that the plugin has been correctly defined.
                VerifyPlugin(newType);
                _logger.LogInformation("Adding device type {0} and application type {1}.", plugin.Name, plugin.ApplicationDefinition.Name);
                // Save the id back on the plug in.
                newTypeId = _repository.AddDeviceType((DeviceType)newType);
                // Set the device type the application profile will be available for, not already set by the plug-in object model.
                plugin.ApplicationDefinition.DeviceTypeId = newTypeId;
                _repository.AddApplicationProfileType((ApplicationProfileType)plugin.ApplicationDefinition);
            }
            catch (Exception e)
            {
                _logger.LogInformation("Updating device type failed. See error log for more information.");
                _logger.LogError(e);
            }
            return newTypeId;
        }

        /// <summary>
        /// Throws PluginException unless the type has at least one action, at least one property,
        /// and an application definition with at least one property; the checks run in that order
        /// and stop at the first failure.
        /// </summary>
        private void VerifyPlugin(IDeviceType deviceType)
        {
            string verifyText = "Plug-in has not been correctly defined. ";

            if (deviceType.Actions == null || deviceType.Actions.Count() < 1)
            {
                throw new PluginException(verifyText + "The device actions have not been defined.");
            }
            if (deviceType.Properties == null || deviceType.Properties.Count() < 1)
            {
                throw new PluginException(verifyText + "The device properties have not been defined.");
            }
            if (deviceType.ApplicationDefinition == null || deviceType.ApplicationDefinition.Properties == null || deviceType.ApplicationDefinition.Properties.Count() < 1)
            {
                throw new PluginException(verifyText + "The application definition has not been defined.");
            }
            return;
        }
        #endregion
        #region Utilities
        /// <summary>
        /// Becomes true as soon as a synchronization begins, not when it finishes.
        /// </summary>
        public bool HasSyncronized
        {
            get { return _hasSyncronized; }
        }

        /// <summary>
        /// Derives the device types from the application profile types the repository returns, so
        /// only device types reachable through an application profile type are listed. Both out
        /// lists are always non-null, and a null or empty repository result gives two empty lists.
        /// The cast throws if an item's DeviceType is not the concrete DeviceType class.
        /// </summary>
        private void GetCoreTypes(out List<ApplicationProfileType> appProfileTypes, out List<DeviceType> deviceTypes)
        {
            appProfileTypes = _repository.GetApplicationProfileTypes(true);
            deviceTypes = null;
            if (appProfileTypes == null)
            {
                appProfileTypes = new List<ApplicationProfileType>();
            }
            if (appProfileTypes.Count() > 0)
            {
                // Put the device types into a list we can compare the plugins with.
                deviceTypes = appProfileTypes.Select(at => at.DeviceType).Cast<DeviceType>().ToList();
            }
            if (deviceTypes == null)
            {
                deviceTypes = new List<DeviceType>();
            }
        }
        #endregion
    }
}
