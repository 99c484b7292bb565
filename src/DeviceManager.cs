/*
 * Serves as the service layer over the data repository and the loaded device-type plugins,
 * handling device types, devices, device groups, application profiles, action runs, imports,
 * searches and plugin folder files. Reads come from the repository or ServiceCache, and then
 * passwords and masked property values are decrypted. Each write first lets the type's plugin
 * adjust the properties, validates them, encrypts the same values and only then persists. Actions
 * are queued on the shared action processor, whose static callbacks resolve their own repository
 * and logger to update job rows. A per-type cache of processed folder items is filled in the
 * constructor, rebuilt after each file change, and feeds each plugin's folder-driven property
 * definitions.
 */
using Kent.Boogaart.KBCsv;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.Unity;
using Microsoft.Win32;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Model.Search;
using QuaveVio.DeviceManagement.Plugins;
using QuaveVio.DeviceManagement.Repositories;
using QuaveVio.Framework.Contracts;
using QuaveVio.Framework.Security.Encryption;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace QuaveVio.DeviceManagement.Services
{
    /// <summary>
    /// Constructing an instance resolves its services from AppContainer and scans plugin folders
    /// straight away, so the container must be configured first. The instance owns a
    /// DeviceStatusCache, which Dispose releases.
    /// </summary>
    public class DeviceManager : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Resolved once in the constructor and used by the instance methods; the static callbacks
        /// resolve their own repository instead.
        /// </summary>
        private IDataRepository _repository = null;
        private IAppLog _logger = null;
        private IActionProcessor _actionProcessor;
        /// <summary>
        /// Handed to the action processor in the constructor; it points at a static method, so it
        /// needs no instance state when the processor reports a failure.
        /// </summary>
        private Action<IActionProcessorException> _unexpectedErrorHandler = new Action<IActionProcessorException>(HandleActionUnexpectedError);

        /// <summary>
        /// Created with this manager as its owner and disposed in Dispose(bool); PerformAction
        /// clears a device's entry each time it queues an action for that device.
        /// </summary>
        private DeviceStatusCache _deviceStatusCache = null;

        /// <summary>
        /// Holds every plugin registered for IDeviceType at construction. All GetDynamicPlugin
        /// lookups filter this list by interface, so plugins registered in the container later are
        /// not seen.
        /// </summary>
        private List<IDeviceType> _plugins = null;
        /// <summary>
        /// Processed folder items keyed by plugin Id, while the lookups pass a device type Id as
        /// the key, so the code treats the two numbers as equal. Entries are replaced whole after
        /// every file save, delete or rename.
        /// </summary>
        ConcurrentDictionary<int, List<IFolderItem>> _folderItemCache = null;

        // Flag: Has Dispose already been called?
        private bool _disposed = false;
        #endregion


        #region Constructors and Destructors

        /// <summary>
        /// Key handed to TripleDesCrypt by both Encrypt and Decrypt; values stored under one key
        /// only decrypt with that same key.
        /// </summary>
        private const string _cryptKey = "CRYPT_KEY_PLACEHOLDER";
        /// <summary>
        /// Marker wrapped around both ends of each encrypted value; Encrypt uses it to skip values
        /// that are already wrapped, and Decrypt uses it to tell stored ciphertext from plain text.
        /// </summary>
        private const string _encryptionToken = "#!enc!#";

        /// <summary>
        /// The order of steps matters: the action processor is initialized with the plugin list
        /// before anything can queue, and the folder cache is created before GetAllFolderItems
        /// fills it, since that scan needs _plugins, _logger and _folderItemCache.
        /// </summary>
        public DeviceManager()
        {
            // Each entry point wraps its work in a Tracer for the performance trace category;
            // disposing it at the end of the using block closes that trace.
            using (new Tracer("Trace Performance Category"))
            {
                //Resolve Services
                _logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
                _actionProcessor = AppContainer.Instance.Dependencies.Resolve<IActionProcessor>();
                _plugins = AppContainer.Instance.Dependencies.ResolveAll<IDeviceType>().ToList();
                _actionProcessor.Initialize(_plugins, _unexpectedErrorHandler);
                _repository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();
                _deviceStatusCache = new DeviceStatusCache(this);
                _folderItemCache = new ConcurrentDictionary<int, List<IFolderItem>>();

                // Initialize cache
                GetAllFolderItems();
            }
        }

        #endregion

        #region DeviceType Methods

        /// <summary>
        /// Device types come from ServiceCache, and each one is passed to its plugin so that
        /// folder-driven property definitions are filled in. If that step fails, the error is
        /// logged and the type is returned unprocessed.
        /// </summary>
        public List<DeviceType> GetDeviceTypes()
        {
            using (new Tracer("Trace Performance Category"))
            {
                List<DeviceType> output = ServiceCache.GetDeviceTypes().Cast<DeviceType>().ToList();

                // post process IDeviceType properties
                for (int i = 0; i < output.Count; i++)
                {
                    DeviceType dt = output[i];
                    // The local variable is needed because a list element cannot be passed by ref;
                    // DeviceType is a class, so the change to Properties lands on the object held
                    // in the list.
                    ProcessDeviceTypePropertyDefinitions(ref dt);
                }

                return output;
            }
        }

        /// <summary>
        /// Returns only the types whose plugin of the same name implements
        /// IHaveFileManagementEvents.
        /// </summary>
        public List<DeviceType> GetDynamicDeviceTypes()
        {
            using (new Tracer("Trace Performance Category"))
            {
                //keep only the device types whose plugin handles file management events
                List<DeviceType> returnList = GetDeviceTypes();

                // Pairs every device type with every plugin and keeps the pairs whose names match
                // exactly; a type matched by two plugins with the same name would appear twice.
                var dynamicTypes = returnList.SelectMany(deviceType => _plugins,
                    (deviceType, plugin) => new { deviceType, plugin })
                .Where(a => a.deviceType.Name == a.plugin.Name && a.plugin is IHaveFileManagementEvents)
                .Select(a => a.deviceType);

                var deviceTypes = new List<IDeviceType>();
                deviceTypes.AddRange(dynamicTypes);

                // The pass through List<IDeviceType> leaves each element as the DeviceType
                // instance that GetDeviceTypes returned, so the final cast succeeds.
                return deviceTypes.Cast<DeviceType>().ToList();
            }
        }

        /// <summary>
        /// Looks the type up in ServiceCache by Id and throws ObjectNotFoundException when it is
        /// absent, so callers never receive null.
        /// </summary>
        public DeviceType GetDeviceType(int deviceTypeId)
        {
            using (new Tracer("Trace Performance Category"))
            {
                // The as cast means a cached entry that is not a DeviceType is treated as not
                // found.
                var deviceType = ServiceCache.GetDeviceTypes().FirstOrDefault(dt => dt.Id == deviceTypeId) as DeviceType;
                if (deviceType == null)
                {
                    throw new ObjectNotFoundException(string.Format(Resources.Strings.DeviceTypeNotFoundMessage, deviceTypeId));
                }

                // Replaces the Properties of the returned object in place with the definitions the
                // plugin built from the cached folder items.
                ProcessDeviceTypePropertyDefinitions(ref deviceType);
                return deviceType;
            }
        }

        /// <summary>
        /// Overload for callers that hold the interface type, such as the DeviceType of an
        /// application profile type. It takes the cached folder items, loading them through
        /// GetFolderItems(int) on a miss, and lets the plugin rebuild the property list from them.
        /// Any exception is logged and the properties stay as they were.
        /// </summary>
        private void ProcessDeviceTypePropertyDefinitions(ref IDeviceType deviceType)
        {
            try
            {
                var plugin = GetDynamicPlugin<IHaveFileManagementEvents>(deviceType.Name);
                if (plugin != null)
                {
                    // GetOrAdd calls GetFolderItems only on a cache miss; with concurrent callers
                    // the loader may run more than once, but a single result is kept.
                    var items = _folderItemCache.GetOrAdd(deviceType.Id, this.GetFolderItems);
                    // A copy of the current definitions is passed, so the plugin works on its own
                    // list rather than on the one being replaced.
                    deviceType.Properties = plugin.ProcessPropertyDefinitions(items, new List<IPropertyDefinition>(deviceType.Properties));
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e);
            }
        }

        /// <summary>
        /// Same steps as the IDeviceType overload, for a concrete DeviceType.
        /// </summary>
        private void ProcessDeviceTypePropertyDefinitions(ref DeviceType deviceType)
        {
            try
            {
                IHaveFileManagementEvents plugin = this.GetDynamicPlugin<IHaveFileManagementEvents>(deviceType.Name);
                if (plugin != null)
                {
                    var items = _folderItemCache.GetOrAdd(deviceType.Id, this.GetFolderItems);
                    deviceType.Properties = plugin.ProcessPropertyDefinitions(items, new List<IPropertyDefinition>(deviceType.Properties));
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e);
            }
        }

        /// <summary>
        /// Cache loader used by GetOrAdd. It returns an empty list when the type has no
        /// file-management plugin; otherwise it returns the plugin's processed root-folder items.
        /// </summary>
        private List<IFolderItem> GetFolderItems(int deviceTypeId)
        {
            var plugin = this.GetDynamicPlugin<IHaveFileManagementEvents>(deviceTypeId);
            if (plugin == null)
            {
                return new List<IFolderItem>();
            }
            // A null subFolder reads the root folder and, in that case, leaves the cache
            // untouched, so nothing writes to the entry that GetOrAdd is loading.
            var items = GetFolderItems(plugin.Name, null);
            return plugin.ProcessFolderItems(new List<IFolderItem>(items));
        }

        /// <summary>
        /// Passed straight to the repository with no validation or plugin step; returns the Id the
        /// repository assigns.
        /// </summary>
        public int AddDeviceType(DeviceType deviceType)
        {
            using (new Tracer("Trace Performance Category"))
            {
                return _repository.AddDeviceType(deviceType);
            }
        }

        public void UpdateDeviceType(int deviceTypeId, DeviceType deviceType)
        {
            using (new Tracer("Trace Performance Category"))
            {
                _repository.UpdateDeviceType(deviceTypeId, deviceType);
            }
        }

        public void DeleteDeviceType(DeviceType deviceType)
        {
            using (new Tracer("Trace Performance Category"))
            {
                _repository.DeleteDeviceType(deviceType);
            }
        }

        #endregion

        #region Device Methods

        /// <summary>
        /// Loads one device for callers. It throws ObjectNotFoundException for an unknown Id,
        /// decrypts the password, binds each property to its device type definition by name and
        /// then decrypts masked values.
        /// </summary>
        public Device GetDevice(int Id)
        {
            using (new Tracer("Trace Performance Category"))
            {
                var device = _repository.GetDevice(Id);
                if (device == null)
                {
                    throw new ObjectNotFoundException(string.Format(Resources.Strings.DeviceNotFoundMessage, Id));
                }

                device.Password = Decrypt(device.Password);

                // GetDeviceType also throws if the stored type Id no longer exists, so a device
                // whose type is gone cannot be loaded.
                var deviceType = this.GetDeviceType(device.DeviceTypeId);
                IEnumerable<IProperty> prop = device.Properties;
                // Definitions must be attached before DecryptMaskedProperties, because that step
                // reads each property's UIHint from its Definition.
                LookupPropertyDefinitions(ref prop, deviceType.Properties);
                DecryptMaskedProperties(ref prop);
                device.Properties = prop;
                return device;
            }
        }

        /// <summary>
        /// Finds the first device whose Address matches exactly (case-sensitive string Equals),
        /// then reloads it by Id so the result is decrypted the same way as in GetDevice(int).
        /// </summary>
        public Device GetDevice(string address)
        {
            using (new Tracer("Trace Performance Category"))
            {
                // Linear scan over every device the repository returns.
                var device = _repository.GetAllDevices(false).FirstOrDefault((d) => d.Address.Equals(address));
                if (device == null)
                {
                    throw new ObjectNotFoundException(string.Format(Resources.Strings.DeviceAtAddresNotFoundMessage, address));
                }

                return this.GetDevice(device.Id);
            }
        }

        /// <summary>
        /// Saves a new device. It validates the device, lets the plugin adjust and validate its
        /// properties, encrypts the password and masked values, inserts the row and then runs
        /// OnAfterSave with the new Id.
        /// </summary>
        public int AddDevice(Device device)
        {
            Int32 newId = 0;

            using (new Tracer("Trace Performance Category"))
            {
                Validator.ValidateDevice(device);

                // Both lookups throw when the type or profile Id is unknown, so nothing is written
                // for a device that points at missing records.
                var deviceType = this.GetDeviceType(device.DeviceTypeId);
                var appProfile = this.GetApplicationProfile(device.ApplicationProfileId);

                IEnumerable<IProperty> prop = device.Properties;
                // Attaches definitions by name so that the plugin and the validator see the device
                // type's metadata.
                LookupPropertyDefinitions(ref prop, deviceType.Properties);

                // A device that keeps its own properties has them validated and stored. An
                // inheriting device keeps only Internal-scope properties; the rest are merged in
                // from its group when the device is read for actions or for a configuration
                // request.
                if (!device.InheritProperties)
                {
                    // The plugin hook returns the properties to validate, and only their
                    // definitions are kept. FilterProperties drops those names from the submitted
                    // list, and MergeBackProperties adds back what the validator did not return.
                    // Example: submitted A, B, C; the plugin returns A and B; the validator yields
                    // A' and B'; the stored set is A', B', C.
                    var validatedProperties = GetPropertyDefinitions(OnBeforeValidateDeviceProperties(device, appProfile));
                    var filteredProperties = FilterProperties(device.Properties.ToList(), validatedProperties);
                    var returnProperties = Validator.ValidateProperties(device.Properties, validatedProperties);
                    device.Properties = MergeBackProperties(filteredProperties, returnProperties);
                }
                else
                {
                    // Deferred query over the type's Internal-scope definitions; ToList below
                    // takes a copy, so FilterPropertyDefinitions can remove entries without
                    // touching the type.
                    var schemaProps = deviceType.Properties.Where((p) => p.Scope == ScopeType.Internal);
                    // For an inheriting device this hook also narrows device.Properties to
                    // Internal-scope entries, so the validator on the next lines only sees those.
                    var validatedProps = GetPropertyDefinitions(OnBeforeValidateDeviceProperties(device, appProfile));
                    var filteredProperties = FilterPropertyDefinitions(schemaProps.ToList(), validatedProps);
                    var returnProperties = Validator.ValidateProperties(device.Properties, validatedProps);
                    // Internal definitions that the plugin did not return are turned into new
                    // Property objects with ToProperty and merged after the validated ones, so
                    // definitions the plugin left out still get an entry.
                    var newProps = filteredProperties.Cast<PropertyDefinition>().Select(propDef => ModelExtensions.ToProperty(propDef)).Cast<IProperty>().ToList();
                    device.Properties = MergeBackProperties(newProps, returnProperties);
                }

                // Encrypt leaves already-wrapped values alone, so a password that arrives
                // encrypted is not wrapped twice.
                device.Password = Encrypt(device.Password);

                prop = device.Properties;
                // Definitions are looked up again because the list was rebuilt above, and the new
                // entries must carry a UIHint before masked values are encrypted.
                LookupPropertyDefinitions(ref prop, deviceType.Properties);
                EncryptMaskedProperties(ref prop);
                device.Properties = prop;

                newId = _repository.AddDevice(device);
            }

            // Runs after the insert, so the plugin's save hook works on the stored and decrypted
            // device; that hook may write the device a second time.
            this.OnAfterSave(newId);

            return newId;
        }

        /// <summary>
        /// Same pipeline as AddDevice, but for an existing row; the repository receives the device
        /// by ref.
        /// </summary>
        public void UpdateDevice(int deviceId, Device device)
        {
            using (new Tracer("Trace Performance Category"))
            {
                // A parent Id of zero or less means the device has no group, so inheritance is
                // switched off before validation.
                if (device.ParentId.HasValue && device.ParentId < 1)
                {
                    device.InheritProperties = false;
                }

                Validator.ValidateDevice(device);

                // Unlike AddDevice, the password is encrypted before the property steps, so the
                // plugin hooks below see the password in its stored form.
                device.Password = Encrypt(device.Password);

                var deviceType = this.GetDeviceType(device.DeviceTypeId);
                var appProfile = this.GetApplicationProfile(device.ApplicationProfileId);

                IEnumerable<IProperty> prop = device.Properties;
                LookupPropertyDefinitions(ref prop, deviceType.Properties);

                if (!device.InheritProperties)
                {
                    var validatedProperties = GetPropertyDefinitions(OnBeforeValidateDeviceProperties(device, appProfile));
                    var filteredProperties = FilterProperties(device.Properties.ToList(), validatedProperties);
                    var returnProperties = Validator.ValidateProperties(device.Properties, validatedProperties);
                    device.Properties = MergeBackProperties(filteredProperties, returnProperties);
                }
                else
                {
                    var schemaProps = deviceType.Properties.Where((p) => p.Scope == ScopeType.Internal);
                    var validatedProps = GetPropertyDefinitions(OnBeforeValidateDeviceProperties(device, appProfile));
                    var filteredProperties = FilterPropertyDefinitions(schemaProps.ToList(), validatedProps);
                    var returnProperties = Validator.ValidateProperties(device.Properties, validatedProps);
                    var newProps = filteredProperties.Cast<PropertyDefinition>().Select(propDef => ModelExtensions.ToProperty(propDef)).Cast<IProperty>().ToList();
                    device.Properties = MergeBackProperties(newProps, returnProperties);
                }

                prop = device.Properties;
                LookupPropertyDefinitions(ref prop, deviceType.Properties);
                EncryptMaskedProperties(ref prop);
                device.Properties = prop;

                _repository.UpdateDevice(deviceId, ref device);
            }

            // Runs after the repository write and outside the tracer, matching AddDevice.
            this.OnAfterSave(deviceId);
        }

        /// <summary>
        /// Passes force = true, so the plugin's OnBeforeDeleteDevice hook is skipped.
        /// </summary>
        public void DeleteDevice(Device device)
        {
            this.TryDeleteDevice(device, true);
        }

        /// <summary>
        /// Deletes the devices one by one with force; an exception stops the loop, and the devices
        /// before it have already been passed to the repository.
        /// </summary>
        public void DeleteDevices(List<Device> devices)
        {
            foreach (var device in devices)
            {
                this.TryDeleteDevice(device, true);
            }
        }

        #endregion

        #region DeviceGroup Methods

        /// <summary>
        /// Loads a group, optionally with its properties and member devices, and throws
        /// ObjectNotFoundException when it is absent. Group properties are merged into the devices
        /// first. The group and each device then have their passwords and masked values decrypted
        /// against the group's device type.
        /// </summary>
        public DeviceGroup GetDeviceGroup(int deviceGroupId, bool includeProperties = true, bool includeDevices = true)
        {
            using (new Tracer("Trace Performance Category"))
            {
                DeviceGroup deviceGroup = _repository.GetDeviceGroup(deviceGroupId, includeProperties, includeDevices);
                if (deviceGroup == null)
                {
                    throw new ObjectNotFoundException(string.Format(Resources.Strings.DeviceGroupNotFoundMessage, deviceGroupId));
                }

                // Merging happens before decryption, so masked values are still in stored form at
                // this point.
                deviceGroup.MergePropertiesWithDevices(PropertyMergeOptions.DevicePropertyCascade);

                deviceGroup.Password = Decrypt(deviceGroup.Password);

                var deviceType = this.GetDeviceType(deviceGroup.DeviceTypeId);

                IEnumerable<IProperty> groupProps = deviceGroup.Properties;
                LookupPropertyDefinitions(ref groupProps, deviceType.Properties);
                DecryptMaskedProperties(ref groupProps);
                deviceGroup.Properties = groupProps;

                // All members are decrypted with the group's type definitions, which matches
                // AddDeviceGroup assigning the group's type to each member.
                foreach (var dev in deviceGroup.Devices)
                {
                    dev.Password = Decrypt(dev.Password);

                    IEnumerable<IProperty> deviceProps = dev.Properties;
                    LookupPropertyDefinitions(ref deviceProps, deviceType.Properties);
                    DecryptMaskedProperties(ref deviceProps);
                    dev.Properties = deviceProps;
                }

                return deviceGroup;
            }
        }

        /// <summary>
        /// Inserts the group first so its new Id can be written into each member's ParentId, then
        /// adds each member through AddDevice.
        /// </summary>
        public int AddDeviceGroup(DeviceGroup deviceGroup)
        {
            using (new Tracer("Trace Performance Category"))
            {
                Validator.ValidateDeviceGroup(deviceGroup);
                deviceGroup.Password = Encrypt(deviceGroup.Password);

                var deviceType = this.GetDeviceType(deviceGroup.DeviceTypeId);

                IEnumerable<IProperty> groupProps = deviceGroup.Properties;
                LookupPropertyDefinitions(ref groupProps, deviceType.Properties);
                EncryptMaskedProperties(ref groupProps);
                deviceGroup.Properties = groupProps;

                // The Id is stored on the object, so the loop below and the return value both use
                // it.
                deviceGroup.Id = _repository.AddDeviceGroup(deviceGroup);
                foreach (IDevice device in deviceGroup.Devices)
                {
                    device.DeviceTypeId = deviceGroup.DeviceTypeId;
                    device.ParentId = deviceGroup.Id;
                    // AddDevice encrypts again, but Encrypt returns wrapped values unchanged, so
                    // the password and masked values end up encrypted once.
                    device.Password = Encrypt(device.Password);

                    IEnumerable<IProperty> deviceProps = device.Properties;
                    LookupPropertyDefinitions(ref deviceProps, deviceType.Properties);
                    EncryptMaskedProperties(ref deviceProps);
                    device.Properties = deviceProps;

                    // Each member goes through full validation and OnAfterSave; an exception here
                    // leaves the group and the earlier members already added.
                    this.AddDevice((Device)device);
                }


            }

            return deviceGroup.Id;
        }

        /// <summary>
        /// Validates and encrypts the group and runs its properties through the plugin hook and
        /// validator, as for a non-inheriting device. It then saves the group and replays the save
        /// hook on the members that inherit.
        /// </summary>
        public void UpdateDeviceGroup(int deviceGroupId, DeviceGroup deviceGroup)
        {
            using (new Tracer("Trace Performance Category"))
            {
                Validator.ValidateDeviceGroup(deviceGroup);

                deviceGroup.Password = Encrypt(deviceGroup.Password);

                var deviceType = GetDeviceType(deviceGroup.DeviceTypeId);
                var appProfile = GetApplicationProfile(deviceGroup.ApplicationProfileId);

                IEnumerable<IProperty> groupProps = deviceGroup.Properties;
                LookupPropertyDefinitions(ref groupProps, deviceType.Properties);

                var validatedProperties = GetPropertyDefinitions(OnBeforeValidateDeviceGroupProperties(deviceGroup, appProfile));
                var filteredProperties = FilterProperties(deviceGroup.Properties.ToList(), validatedProperties);
                var returnProperties = Validator.ValidateProperties(deviceGroup.Properties, validatedProperties);
                deviceGroup.Properties = MergeBackProperties(filteredProperties, returnProperties);

                groupProps = deviceGroup.Properties;
                LookupPropertyDefinitions(ref groupProps, deviceType.Properties);
                EncryptMaskedProperties(ref groupProps);
                deviceGroup.Properties = groupProps;

                _repository.UpdateDeviceGroup(deviceGroupId, deviceGroup);
                // Inheriting members now see the new group values, so their plugin save hooks are
                // run again.
                OnAfterSaveDeviceGroup(deviceGroupId);
            }
        }

        /// <summary>
        /// Reloads the group with devices only and runs OnAfterSave for each inheriting member;
        /// each of those calls may rewrite that device.
        /// </summary>
        private void OnAfterSaveDeviceGroup(int deviceGroupId)
        {
            //check to see if there are any devices in the group that inherit group properties
            var group = this._repository.GetDeviceGroup(deviceGroupId, false, true);
            foreach (var d in group.Devices.Where((d) => d.InheritProperties == true))
            {
                OnAfterSave(d.Id);
            }

        }

        /// <summary>
        /// Always forced, so member deletions skip the plugin's delete hook. Members are deleted
        /// only when deleteAssociatedDevices is true; otherwise they are detached from the group.
        /// </summary>
        public void DeleteDeviceGroup(DeviceGroup deviceGroup, bool deleteAssociatedDevices = false)
        {
            this.TryDeleteDeviceGroup(deviceGroup, deleteAssociatedDevices, true);
        }

        #endregion

        #region ApplicationProfile Methods

        /// <summary>
        /// Profile types come from ServiceCache; the DeviceType of each one is run in place through
        /// its plugin's folder-driven property processing.
        /// </summary>
        public List<ApplicationProfileType> GetApplicationProfileTypes()
        {
            using (new Tracer("Trace Performance Category"))
            {
                List<ApplicationProfileType> output = ServiceCache.GetApplicationProfileTypes().Cast<ApplicationProfileType>().ToList();

                // post process application profile type properties
                for (int i = 0; i < output.Count; i++)
                {
                    IDeviceType dt = output[i].DeviceType;
                    // A local variable is needed to pass the property by ref; the change lands on
                    // the DeviceType object that the profile type refers to.
                    ProcessDeviceTypePropertyDefinitions(ref dt);
                }

                return output;
            }
        }

        /// <summary>
        /// Finds the type in the processed list and throws if it is absent; its DeviceType is then
        /// processed again before returning.
        /// </summary>
        public ApplicationProfileType GetApplicationProfileType(int applicationProfileTypeId)
        {
            using (new Tracer("Trace Performance Category"))
            {
                var appProfileType = this.GetApplicationProfileTypes().FirstOrDefault(pt => pt.Id == applicationProfileTypeId);
                if (appProfileType == null)
                {
                    throw new ObjectNotFoundException(string.Format(Resources.Strings.ApplicationProfileTypeNotFoundMessage, applicationProfileTypeId));
                }

                var appType = appProfileType.DeviceType;
                ProcessDeviceTypePropertyDefinitions(ref appType);
                return appProfileType;
            }
        }

        public int AddApplicationProfileType(ApplicationProfileType applicationProfileType)
        {
            using (new Tracer("Trace Performance Category"))
            {
                return _repository.AddApplicationProfileType(applicationProfileType);
            }
        }

        public void UpdateApplicationProfileType(int applicationProfileTypeId, ApplicationProfileType applicationProfileType)
        {
            using (new Tracer("Trace Performance Category"))
            {
                _repository.UpdateApplicationProfileType(applicationProfileTypeId, applicationProfileType);
            }
        }

        public List<ApplicationProfile> GetApplicationProfiles()
        {
            return _repository.GetApplicationProfiles(true);
        }

        /// <summary>
        /// Throws ObjectNotFoundException for an unknown Id, then reorders the profile's properties
        /// to follow the plugin's definition order.
        /// </summary>
        public ApplicationProfile GetApplicationProfile(int applicationProfileId)
        {
            var output = _repository.GetApplicationProfile(applicationProfileId);
            if (output == null)
            {
                throw new ObjectNotFoundException(string.Format(Resources.Strings.ApplicationProfileNotFoundMessage, applicationProfileId));
            }

            this.SortApplicationProperties(output);
            return output;
        }

        /// <summary>
        /// Returns the first profile the name search finds, or null when there is none. Unlike
        /// GetApplicationProfile, it does not throw and does not reorder properties.
        /// </summary>
        public ApplicationProfile GetApplicationProfileByName(string profileName)
        {
            using (new Tracer("Trace Performance Category"))
            {
                var result = _repository.SearchApplicationProfiles(new ApplicationProfileSearchCriteria { ApplicationProfileName = profileName }, null, null);
                if (result.Items.Count > 0)
                {
                    return _repository.GetApplicationProfile(result.Items[0].Id);
                }

                return null;
            }
        }

        /// <summary>
        /// Validates the profile and its profile type, runs the plugin hook and the validator,
        /// merges the results with the untouched properties and inserts the profile.
        /// </summary>
        public int AddApplicationProfile(ApplicationProfile applicationProfile)
        {
            using (new Tracer("Trace Performance Category"))
            {
                Validator.ValidateApplicationProfile(applicationProfile);

                // The lookup throws ObjectNotFoundException for an unknown type Id, so a profile
                // with an invalid type stops here before any write.
                var appTypeProfile = this.GetApplicationProfileType(applicationProfile.GetApplicationProfileTypeId());

                var validatedProperties = GetPropertyDefinitions(OnBeforeValidateApplicationProfileProperties(applicationProfile));
                var filteredProperties = FilterProperties(applicationProfile.Properties.ToList(), validatedProperties);
                var returnProperties = Validator.ValidateProperties(applicationProfile.Properties, validatedProperties);
                applicationProfile.Properties = MergeBackProperties(filteredProperties, returnProperties);

                return _repository.AddApplicationProfile(applicationProfile);
            }
        }

        /// <summary>
        /// Same steps as AddApplicationProfile, for an existing profile.
        /// </summary>
        public void UpdateApplicationProfile(int applicationProfileId, ApplicationProfile applicationProfile)
        {
            using (new Tracer("Trace Performance Category"))
            {
                Validator.ValidateApplicationProfile(applicationProfile);

                var appTypeProfile = this.GetApplicationProfileType(applicationProfile.GetApplicationProfileTypeId());

                var validatedProperties = GetPropertyDefinitions(OnBeforeValidateApplicationProfileProperties(applicationProfile));
                var filteredProperties = FilterProperties(applicationProfile.Properties.ToList(), validatedProperties);
                var returnProperties = Validator.ValidateProperties(applicationProfile.Properties, validatedProperties);
                applicationProfile.Properties = MergeBackProperties(filteredProperties, returnProperties);

                _repository.UpdateApplicationProfile(applicationProfileId, applicationProfile);
            }
        }

        public void DeleteApplicationProfile(ApplicationProfile applicationProfile)
        {
            using (new Tracer("Trace Performance Category"))
            {
                _repository.DeleteApplicationProfile(applicationProfile);
            }
        }

        #endregion

        #region DeviceAction Methods

        /// <summary>
        /// Passes no job Id to reuse, so a Job row is written for each device that gets queued.
        /// </summary>
        public Guid PerformAction(int actionId, DeviceConfiguration deviceConfig)
        {
            using (new Tracer("Trace Performance Category"))
            {
                return PerformAction(actionId, deviceConfig, null);
            }
        }

        /// <summary>
        /// Public signature is used by WebBrowser, ConsoleApp, Tests, etc., whereas internally, recursive calls are typically used
        /// Added in the jobIdToReuse parameter so the user has the power to set the jobId thus allowing for queries like in DRS User Log (i.e. search for jobId B and zoom on A -> B
        /// </summary>
        /// <param name="actionId">The Action to be Performed</param>
        /// <param name="deviceConfig">The Device or DeviceGroup Configuration</param>
        /// <param name="jobIdToReuse">Main Parent Guid Id (Zoom, if applicable -> Child Sub Results)</param>
        /// <returns>A Guid that links a specific ActionId to specific Device/individual DeviceGroup and returns the Main Parent Guid Id</returns>
        internal Guid PerformAction(int actionId, DeviceConfiguration deviceConfig, Guid? jobIdToReuse)
        {
            // Only an Id of at least 1 is accepted. The configuration's own type and profile Ids
            // are only a starting point and are replaced with the values from the stored record.
            if (deviceConfig.Id < 1)
            {
                throw new ValidationException(Resources.Strings.ActionRequirementsMessage);
            }

            IApplicationProfile appProfile = null;
            IDeviceAction action = null;
            List<IDevice> devices = new List<IDevice>();

            int deviceTypeId = deviceConfig.DeviceTypeId;
            int appProfileId = deviceConfig.ApplicationProfileId;

            Device device = null;
            DeviceGroup deviceGroup = null;
            // The tasks below write to these captured locals; WaitAll and ContinueWhenAll make
            // those writes happen before the later reads.
            try
            {

                // Loads the device, or the group with its devices, first, because the three tasks
                // after it depend on deviceTypeId, appProfileId and the loaded objects.
                Task configTask = Task.Factory.StartNew(() =>
                {
                    if (deviceConfig.Type == ConfigurationType.Device)
                    {
                        device = GetDevice(deviceConfig.Id);

                        // Finds the parent device group for inherited properties/credentials
                        if (device.ParentId.HasValue && device.ParentId > 0)
                        {
                            // Loaded without devices, only for its credentials and properties.
                            deviceGroup = GetDeviceGroup(device.ParentId.Value, true, false);
                        }

                        //overwrite the passed in values from deviceConfig as to prevent mistakenly reusing an action from ActionID x on Device A to suddenly claiming it ran on Device B in the PerformedOnDeviceName column
                        deviceTypeId = device.DeviceTypeId;
                        appProfileId = device.ApplicationProfileId;
                        return;
                    }

                    deviceGroup = GetDeviceGroup(deviceConfig.Id, true, true);
                    deviceTypeId = deviceGroup.DeviceTypeId;
                    appProfileId = deviceGroup.ApplicationProfileId;
                });

                // Because of this wait, a missing device or group surfaces as an
                // AggregateException in the catch below before any other task starts.
                Task.WaitAll(configTask); //true is there is a dependency on the main task (changed to a task wait so only this thread nukes out if there is a problem)

                //Start Task after config has been pulled
                Task actionTask = Task.Factory.StartNew(() =>
                {
                    var deviceType = this.GetDeviceType(deviceTypeId);

                    //Finds the requested action
                    action = deviceType.Actions.FirstOrDefault(a => a.Id == actionId);
                    if (action == null)
                    {
                        throw new ObjectNotFoundException(string.Format(Resources.Strings.ActionNotFoundMessage, actionId));
                    }

                    return;
                });

                //Start Task after config has been pulled
                Task appProfileTask = Task.Factory.StartNew(() =>
                {
                    //Finds the parent application profile for inherited properties
                    appProfile = GetApplicationProfile(appProfileId);
                    return;
                });

                //Start Task after config has been pulled
                Task devicesTask = Task.Factory.StartNew(() =>
                {
                    devices = new List<IDevice>();

                    var deviceType = this.GetDeviceType(deviceTypeId);

                    if (deviceConfig.Type == ConfigurationType.Device)
                    {
                        if (device.InheritProperties)
                        {
                            // GetDeviceGroup has already decrypted the group password, so the
                            // device receives it in plain form.
                            device.Username = deviceGroup.Username;
                            device.Password = deviceGroup.Password;
                            device.Properties = device.Properties.MergeProperties(deviceGroup.Properties, PropertyMergeOptions.ApplyGroupProperties);
                        }
                        devices.Add(device);
                        return;
                    }

                    if (deviceGroup.Devices != null)
                    {
                        foreach (var iDevice in deviceGroup.Devices)
                        {
                            // Reloaded straight from the repository, so its password and masked
                            // values are decrypted here rather than through GetDevice.
                            var d = _repository.GetDevice(iDevice.Id);
                            d.Password = Decrypt(d.Password);

                            if (d.InheritProperties)
                            {
                                d.Username = deviceGroup.Username;
                                // deviceGroup.Password is already plain text, so it replaces the
                                // member's password without further decryption.
                                d.Password = deviceGroup.Password;
                                d.Properties = d.Properties.MergeProperties(deviceGroup.Properties, PropertyMergeOptions.ApplyGroupProperties);
                            }

                            // Masked values are decrypted after the group merge. Merged group
                            // values were decrypted by GetDeviceGroup, and Decrypt returns values
                            // without the marker unchanged.
                            IEnumerable<IProperty> deviceProps = d.Properties;
                            LookupPropertyDefinitions(ref deviceProps, deviceType.Properties);
                            DecryptMaskedProperties(ref deviceProps);
                            d.Properties = deviceProps;

                            devices.Add(d);
                        }
                    }
                    return;
                });

                //When all the previous actions are complete, perform the desired action
                Task<Guid> queueTask = Task.Factory.ContinueWhenAll(new Task[] { actionTask, appProfileTask, devicesTask }, (data) =>
                {
                    Task.WaitAll(data);
                    // new Guid() is Guid.Empty; that value is returned when nothing is queued, for
                    // example when a group has no devices.
                    var jobId = new Guid();
                    if (action != null && appProfile != null && devices != null && devices.Count > 0)
                    {
                        foreach (var d in devices)
                        {
                            // A member with a different profile Id gets its own profile loaded;
                            // the other members share the one loaded for the configuration.
                            var appProf = d.ApplicationProfileId != appProfileId ? GetApplicationProfile(d.ApplicationProfileId) : appProfile;

                            var queueStart = new ActionQueueStart()
                            {
                                Action = action,
                                Device = d,
                                ApplicationProfile = appProf,
                                StatusUpdateCallback = new Action<IActionContext>(UpdateActionStatus),
                                ProgressUpdateCallback = new Action<IActionContext>(UpdateProgresStatus),
                            };

                            // Reusing a job Id ties this run's results to a parent job, and no new
                            // Job row is added in that case.
                            if (jobIdToReuse.HasValue)
                            {
                                queueStart.JobId = jobIdToReuse.Value;
                            }

                            // Queued with the configured device-action priority; processing only
                            // begins when Start is called after the loop.
                            _actionProcessor.Enqueue(AppConfiguration.Section.DeviceActionPriority, queueStart);

                            if (!jobIdToReuse.HasValue)
                            {
                                _repository.AddJob(new Job()
                                {
                                    JobId = queueStart.JobId,
                                    DeviceId = d.Id,
                                    DeviceName = d.Name,
                                    Address = d.Address,
                                    ActionId = action.Id,
                                    ActionName = action.Name,
                                    GroupId = d.ParentId,
                                    Status = JobStatusCode.Queued,
                                });
                            }

                            // The Guid returned is the one for the last device queued.
                            jobId = queueStart.JobId;

                            // Clears the cached status, so the next status read does not return a
                            // value from before this action.
                            _deviceStatusCache.ClearDeviceStatus(d.Id);
                        }

                        // Called once, after every device has been queued.
                        _actionProcessor.Start();
                    }

                    return jobId;

                });

                queueTask.Wait();

                return queueTask.Result;
            }
            catch (AggregateException ae)
            {
                ServiceException serviceException = null;
                // Flatten is needed because the fault arrives wrapped twice. When several
                // ServiceExceptions occur, the last one is rethrown; exceptions of other types are
                // only logged.
                foreach (Exception e in ae.Flatten().InnerExceptions)
                {
                    if (e is ServiceException)
                    {
                        serviceException = (ServiceException)e;
                    }
                    else
                    {
                        _logger.LogError(e);
                    }
                }

                if (serviceException == null)
                {
                    // Used when no ServiceException was among the failures, so callers always
                    // receive a ServiceException naming the action and the configuration.
                    serviceException = new ServiceException(string.Format(Resources.Strings.UnableQueueMessage, actionId, deviceConfig.Type, deviceConfig.Id));
                }

                throw serviceException;
            }

        }

        /// <summary>
        /// Progress callback from the action processor. It updates the job's percentage and message
        /// only while the context reports Running. It resolves its own repository and logger, and
        /// it logs and swallows errors, so a failed update never reaches the processor.
        /// </summary>
        private void UpdateProgresStatus(IActionContext actionContext)
        {
            using (new Tracer("Trace Performance Category"))
            {
                try
                {
                    var repository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();

                    var job = repository.GetJob(actionContext.JobId);

                    if (actionContext.JobStatus == JobStatusCode.Running)
                    {
                        job.ProgressPercentage = actionContext.ProgressPercentage;
                        job.Message = actionContext.Message;
                        repository.UpdateJob(job);
                    }

                }
                catch (Exception e)
                {
                    var logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
                    logger.LogError(e);
                }
            }
        }

        #endregion

        #region Import/Export

        /// <summary>
        /// Each call builds a new ImportExport bound to this manager, the repository and the
        /// logger.
        /// </summary>
        public List<ImportStatus> ImportDevices(BufferedFile importFile)
        {
            using (new Tracer("Trace Performance Category"))
            {
                ImportExport importExport = new ImportExport(this, _repository, _logger);
                return importExport.ImportDevices(importFile);
            }
        }

        public List<ImportStatus> ImportDevicesFromOM(DeviceType deviceType, int applicationProfileId, string omServerAddress = "", int deviceGroupId = 0)
        {
            using (new Tracer("Trace Performance Category"))
            {
                ImportExport importExport = new ImportExport(this, _repository, _logger);
                return importExport.ImportDevices(deviceType, applicationProfileId, omServerAddress, deviceGroupId);
            }
        }

        public BufferedFile ExportDevices(DeviceSearchCriteria exportCriteria)
        {
            using (new Tracer("Trace Performance Category"))
            {

                ImportExport importExport = new ImportExport(this, _repository, _logger);
                return importExport.ExportDevices(exportCriteria);
            }
        }

        #endregion

        #region Search & Status Methods

        /// <summary>
        /// Reloads the device by Id first, so an unknown device throws and the cache receives the
        /// decrypted record; refresh is passed through to the cache.
        /// </summary>
        public IDeviceStatus GetDeviceStatus(IDevice device, bool refresh)
        {
            using (new Tracer("Trace Performance Category"))
            {
                var d = this.GetDevice(device.Id);
                return _deviceStatusCache.GetDeviceStatus(d, refresh);
            }
        }

        /// <summary>
        /// Same as the two-argument overload, with refresh set to false.
        /// </summary>
        public IDeviceStatus GetDeviceStatus(IDevice device)
        {
            using (new Tracer("Trace Performance Category"))
            {
                var d = this.GetDevice(device.Id);
                return _deviceStatusCache.GetDeviceStatus(d, false);
            }
        }

        /// <summary>
        /// Performs a query on devices based on search criteria, sort options and query options.
        /// </summary>
        /// <param name="searchCriteria"></param>
        /// <param name="sortOptions"></param>
        /// <param name="queryOptions"></param>
        /// <returns></returns>
        public SearchResult<DeviceConfiguration> SearchDeviceConfigurations(DeviceSearchCriteria searchCriteria = null, DeviceSortOptions sortOptions = null, DeviceQueryOptions queryOptions = null)
        {
            using (new Tracer("Trace Performance Category"))
            {
                // Starts as an empty result, which is returned when the exception policy handles
                // an error without asking for a rethrow.
                var deviceConfigs = new SearchResult<DeviceConfiguration>();

                try
                {
                    deviceConfigs = _repository.SearchDeviceConfigurations(searchCriteria, sortOptions, queryOptions);
                }
                catch (Exception e)
                {
                    // HandleException returns true when the policy asks for a rethrow; otherwise
                    // the error is absorbed and the empty result is returned.
                    if (ExceptionPolicy.HandleException(e, "Service to Repository Policy"))
                    {
                        throw;
                    }
                }

                return deviceConfigs;
            }
        }

        public SearchResult<DeviceGroup> SearchDeviceGroups(DeviceGroupSearchCriteria searchCriteria = null, DeviceGroupSortOptions sortOptions = null, DeviceGroupQueryOptions queryOptions = null)
        {
            using (new Tracer("Trace Performance Category"))
            {
                // Same policy pattern as SearchDeviceConfigurations: an empty result comes back
                // unless the policy requests a rethrow.
                var deviceGroups = new SearchResult<DeviceGroup>();

                try
                {
                    deviceGroups = _repository.SearchDeviceGroups(searchCriteria, sortOptions, queryOptions);
                }
                catch (Exception e)
                {
                    if (ExceptionPolicy.HandleException(e, "Service to Repository Policy"))
                    {
                        throw;
                    }
                }

                return deviceGroups;
            }
        }

        public SearchResult<ApplicationProfile> SearchApplicationProfiles(ApplicationProfileSearchCriteria searchCriteria = null, ApplicationProfileSortOptions sortOptions = null, ApplicationProfileQueryOptions queryOptions = null)
        {
            using (new Tracer("Trace Performance Category"))
            {
                // Same policy pattern; absorbed repository errors yield an empty profile result.
                var applicationProfiles = new SearchResult<ApplicationProfile>();

                try
                {
                    applicationProfiles = _repository.SearchApplicationProfiles(searchCriteria, sortOptions, queryOptions);
                }
                catch (Exception e)
                {
                    if (ExceptionPolicy.HandleException(e, "Service to Repository Policy"))
                    {
                        throw;
                    }
                }

                return applicationProfiles;
            }
        }

        public SearchResult<LogEntry> SearchActionLog(ActionLogSearchCriteria searchCriteria = null, ActionLogSortOptions sortOptions = null, ActionLogQueryOptions queryOptions = null)
        {
            using (new Tracer("Trace Performance Category"))
            {
                // Same policy pattern; absorbed repository errors yield an empty log result.
                var actionLog = new SearchResult<LogEntry>();

                try
                {
                    actionLog = _repository.SearchActionLog(searchCriteria, sortOptions, queryOptions);
                }
                catch (Exception e)
                {
                    if (ExceptionPolicy.HandleException(e, "Service to Repository Policy"))
                    {
                        throw;
                    }
                }

                return actionLog;
            }
        }

        #endregion

        #region IDisposable Members

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Guards against a second call, so the status cache is disposed only once.
            if (_disposed)
                return;

            // Only an explicit Dispose releases the status cache; the finalizer path skips managed
            // objects, which may already have been finalized.
            if (disposing)
            {
                _deviceStatusCache.Dispose();
            }

            _disposed = true;
        }

        /// <summary>
        /// Runs Dispose(false), which only sets the flag.
        /// </summary>
        ~DeviceManager()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }
        #endregion

        #region Private Helpers

        /// <summary>
        /// Static status callback given to each queued action. For Running, it first refreshes the
        /// context's device and profile properties from storage when the device maintains state,
        /// then saves the status. For Completed, it records completion and stores any properties
        /// the action returned. Every other status is saved as it is. Errors are logged and not
        /// rethrown.
        /// </summary>
        private static void UpdateActionStatus(IActionContext actionContext)
        {
            using (new Tracer("Trace Performance Category"))
            {
                try
                {
                    // Due to threading, getting new residual service references
                    var repository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();

                    Job job = repository.GetJob(actionContext.JobId);

                    switch (actionContext.JobStatus)
                    {
                        case JobStatusCode.Running:
                            // Stored properties may have changed since the action was queued, so
                            // the context's copy is replaced with the stored one.
                            if (actionContext.Device.MaintainsState == true)
                            {
                                //Load the device config before the action was performed, just in case it might have been replaced with a new device properties config object.
                                var newDevice = repository.GetDevice(actionContext.Device.Id);
                                // The type's definitions are used to find the masked properties
                                // that need decryption.
                                var deviceType = repository.GetDeviceType(actionContext.Device.DeviceTypeId);
                                if (newDevice != null)
                                {
                                    newDevice.Password = Decrypt(newDevice.Password);

                                    IEnumerable<IProperty> deviceProps = newDevice.Properties;
                                    LookupPropertyDefinitions(ref deviceProps, deviceType.Properties);
                                    DecryptMaskedProperties(ref deviceProps);
                                    newDevice.Properties = deviceProps;
                                }

                                var newAppProfile = repository.GetApplicationProfile(actionContext.ApplicationProfile.Id);

                                if (newDevice != null)
                                {
                                    actionContext.Device.Properties = newDevice.Properties;
                                    // For an inheriting device, the stored group's decrypted
                                    // properties and credentials are applied on top, matching what
                                    // PerformAction built at queue time.
                                    if (actionContext.Device.InheritProperties)
                                    {
                                        // A missing parent Id is passed as 0.
                                        var group = repository.GetDeviceGroup(newDevice.ParentId ?? 0, true, false);
                                        group.Password = Decrypt(group.Password);

                                        IEnumerable<IProperty> groupProps = group.Properties;
                                        LookupPropertyDefinitions(ref groupProps, deviceType.Properties);
                                        DecryptMaskedProperties(ref groupProps);
                                        group.Properties = groupProps;

                                        actionContext.Device.Properties = actionContext.Device.Properties.MergeProperties(group.Properties, PropertyMergeOptions.ApplyGroupProperties);
                                        actionContext.Device.Username = group.Username;
                                        actionContext.Device.Password = group.Password;
                                    }
                                }

                                if (newAppProfile != null)
                                {
                                    actionContext.ApplicationProfile.Properties = newAppProfile.Properties;
                                }
                            }

                            // The status is saved only after the refresh above, so the job shows
                            // Running once the context has been reloaded.
                            job.Status = actionContext.JobStatus;
                            repository.UpdateJob(job);
                            break;
                        case JobStatusCode.Completed:
                            // Completion goes through LogJobCompletion instead of UpdateJob, with
                            // the context passed as ActionContext.
                            job.Status = JobStatusCode.Completed;

                            repository.LogJobCompletion(job, actionContext as ActionContext);

                            if (actionContext.Result != null)
                            {
                                // Only a non-empty UpdatedProperties list is written back to the
                                // device.
                                if (actionContext.Result.UpdatedProperties != null && actionContext.Result.UpdatedProperties.Count() > 0)
                                {
                                    var deviceType = repository.GetDeviceType(actionContext.Device.DeviceTypeId);
                                    UpdatePropertiesFromAction(actionContext.Device, actionContext.Result.UpdatedProperties, deviceType);
                                }
                            }
                            break;
                        default:
                            job.Status = actionContext.JobStatus;
                            repository.UpdateJob(job);
                            break;
                    }
                }
                catch (Exception e)
                {
                    var logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
                    logger.LogError(e);
                }
            }
        }

        /// <summary>
        /// Error handler for the processor. It logs the exception and, when the exception carries a
        /// context, marks the job Completed and runs UpdateActionStatus, so the job closes through
        /// the normal completion path.
        /// </summary>
        private static void HandleActionUnexpectedError(IActionProcessorException ex)
        {
            using (new Tracer("Trace Performance Category"))
            {
                var logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
                logger.LogError((Exception)ex);

                if (ex.ActionContext != null)
                {
                    ex.ActionContext.JobStatus = JobStatusCode.Completed;
                    UpdateActionStatus(ex.ActionContext);
                }
            }
        }

        /// <summary>
        /// Writes the properties an action returned onto the stored device. Each property gets the
        /// full definition of the same name from the device type. First throws when a name is
        /// unknown; that error, like a failed cast to Property, goes to the plugin exception
        /// policy, which decides whether it is rethrown.
        /// </summary>
        public static void UpdatePropertiesFromAction(IDevice device, IEnumerable<IProperty> updatedProperties, DeviceType deviceType)
        {
            using (new Tracer("Trace Performance Category"))
            {
                var repository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();
                var logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");

                logger.LogInformation(string.Format("Performed device action has returned {0} properties to update.", updatedProperties.Count()));

                try
                {
                    foreach (var prop in updatedProperties)
                    {
                        //Make sure the definition is the full and complete definition.
                        //This may also eliminate the need for the device type.
                        prop.Definition = deviceType.Properties.First(d => d.Name == prop.Name);
                    }

                    // Cast<Property> requires each element to be of the concrete Property type.
                    repository.UpdateDeviceProperties(device.Id, updatedProperties.Cast<Property>().ToList());
                    logger.LogInformation(string.Format("Updated device {0} internal/shared properties successfully.", device.Name));
                }
                catch (Exception e)
                {
                    logger.LogInformation(string.Format("Updating internal/shared properties on device {0} failed.", device.Name));
                    if (ExceptionPolicy.HandleException(e, "Plugin Policy"))
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the device behind an incoming request by IP address, then by host name, then by
        /// the addresses the IP resolves to, and throws ObjectNotFoundException if all of these
        /// fail. Inheriting devices get the group's credentials and properties applied. The
        /// device's application profile is returned through the second out parameter.
        /// </summary>
        public void GetDeviceConfiguration(string ipAddress, string optionalHostName, out Device device, out ApplicationProfile deviceApplicationProfile)
        {
            using (new Tracer("Trace Performance Category"))
            {
                _logger.LogInformation("Received device configuration request for device at IP Address: {0}, Host: {1}.", ipAddress, string.IsNullOrEmpty(optionalHostName) ? "[not specified]" : optionalHostName);
                // Out parameters must be assigned before the method returns, so both start as
                // null.
                deviceApplicationProfile = null;
                device = null;

                //Start by searching for the device by ipaddress
                Collection<string> searchItems = new Collection<string>();
                // The IP goes in first, so a match on the address wins over a match on the host
                // name.
                searchItems.Add(ipAddress);
                if (!string.IsNullOrEmpty(optionalHostName))
                {
                    searchItems.Add(optionalHostName);
                }

                device = FindDeviceConfiguration(device, searchItems);

                if (device == null)
                {
                    //Go ahead and resolve
                    searchItems = ResolveAddress(ipAddress);
                    device = FindDeviceConfiguration(device, searchItems);
                }

                if (device == null)
                {
                    throw new ObjectNotFoundException(string.Format(Resources.Strings.AddressHostNotFoundMessage, ipAddress, string.IsNullOrEmpty(optionalHostName) ? "" : optionalHostName));
                }

                if (device.InheritProperties == true)
                {
                    // A missing parent Id is passed as 0; GetDeviceGroup throws
                    // ObjectNotFoundException if no group has that Id.
                    var group = GetDeviceGroup(device.ParentId ?? 0, true, false);
                    device.Username = group.Username;
                    device.Password = group.Password;
                    device.Properties = device.Properties.MergeProperties(group.Properties, PropertyMergeOptions.ApplyGroupProperties);
                }

                deviceApplicationProfile = this.GetApplicationProfile(device.ApplicationProfileId);
            }
        }

        /// <summary>
        /// Searches each item in order and returns the first device from the first search that has
        /// results. When nothing matches, it returns the device argument unchanged, which both
        /// callers pass as null.
        /// </summary>
        Device FindDeviceConfiguration(Device device, Collection<string> searchItems)
        {
            foreach (var item in searchItems)
            {
                var search = _repository.SearchDevices(new DeviceSearchCriteria() { Address = item }, null, new DeviceQueryOptions() { IncludeDeviceProperties = true });
                int count = search.TotalItems;
                if (count > 0)
                {
                    device = search.Items[0];
                    break;
                }
            }

            return device;
        }

        /// <summary>
        /// Resolution failures are logged as information and passed to the log-only policy; unless
        /// that policy asks for a rethrow, an empty collection is returned.
        /// </summary>
        private Collection<string> ResolveAddress(string address)
        {
            using (new Tracer("Trace Performance Category"))
            {
                var potentialHits = new Collection<string>();

                try
                {
                    potentialHits = Util.ResolveAddress(address);
                }
                catch (Exception ex)
                {
                    _logger.LogInformation(Resources.Strings.AddressResolutionFailedMessage, address);
                    if (ExceptionPolicy.HandleException(ex, "Log Only Policy"))
                    {
                        throw;
                    }
                }

                return potentialHits;
            }
        }


        /// <summary>
        /// Reorders the profile's properties in place to follow the plugin's application definition
        /// order. Each property matched by name, ignoring case, is removed and reinserted at the
        /// plugin's index, or appended when that index is past the end. Example: plugin order A, B,
        /// C and profile order C, A, B give A, C, B after A, then A, B, C after B; C is then
        /// removed and appended, leaving A, B, C.
        /// </summary>
        private void SortApplicationProperties(ApplicationProfile appProfile)
        {
            var plugin = _plugins.FirstOrDefault(d => d.Id == appProfile.ProfileType.DeviceType.Id);
            var pluginProps = plugin.ApplicationDefinition.Properties.ToList();

            for (int i = 0; i < pluginProps.Count; i++)
            {
                var pp = appProfile.Properties.FirstOrDefault(p => p.Name.Equals(pluginProps[i].Name, StringComparison.InvariantCultureIgnoreCase));
                if (pp != null)
                {
                    // Requires the profile's Properties to be an IList at run time; the cast
                    // throws otherwise.
                    var properties = (System.Collections.IList)appProfile.Properties;
                    properties.Remove(pp);
                    if (i < properties.Count)
                    {
                        properties.Insert(i, pp);
                    }
                    else
                    {
                        properties.Add(pp);
                    }

                }
            }
        }

        /// <summary>
        /// Builds one icon entry per registered IPlugin. IconData is filled only when the plugin's
        /// assembly embeds a resource named with the assembly name followed by
        /// .Resources.Device.png.
        /// </summary>
        public List<DeviceTypeIcon> GetDeviceTypeIcons()
        {
            using (new Tracer("Trace Performance Category"))
            {
                var icons = new List<DeviceTypeIcon>();
                var plugins = AppContainer.Instance.Dependencies.ResolveAll<IPlugin>();
                if (plugins != null)
                {
                    foreach (var plugin in plugins)
                    {
                        DeviceTypeIcon iconData = new DeviceTypeIcon() { DeviceTypeName = plugin.Name };

                        //Attempt to grab an embedded resource for a device icon
                        Assembly assembly = System.Reflection.Assembly.GetAssembly(plugin.GetType());
                        string fullPath = assembly.GetName().Name + ".Resources.Device.png";
                        // GetManifestResourceStream returns null when no such resource exists,
                        // which leaves IconData unset.
                        using (var stream = assembly.GetManifestResourceStream(fullPath))
                        {
                            if (stream != null)
                            {
                                using (var ms = new MemoryStream())
                                {
                                    stream.CopyTo(ms);
                                    iconData.IconData = ms.ToArray();
                                }
                            }
                        }

                        icons.Add(iconData);
                    }
                }

                return icons;
            }
        }

        /// <summary>
        /// Collects this assembly's file version and each plugin's file version and localized
        /// display name. It also reads a release version from the 32-bit registry view under
        /// HKEY_LOCAL_MACHINE when that key and value exist.
        /// </summary>
        public VersionInfo GetVersionInfo()
        {
            using (new Tracer("Trace Performance Category"))
            {
                VersionInfo versionInfo = new VersionInfo();

                versionInfo.ServiceVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetAssembly(typeof(DeviceManager)).Location).FileVersion;

                // The 32-bit view is opened explicitly so that 64-bit and 32-bit processes read
                // the same key.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\QUAVEVIO\DRS"))
                {
                    if (key != null)
                    {
                        var releaseVersion = key.GetValue("RELEASE_VERSION");
                        versionInfo.ReleaseVersion = releaseVersion != null ? releaseVersion.ToString() : null;
                    }
                }

                var plugins = AppContainer.Instance.Dependencies.ResolveAll<IPlugin>();
                foreach (var plugin in plugins)
                {
                    string pluginVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetAssembly(plugin.GetType()).Location).FileVersion;

                    versionInfo.PluginVersions.Add(new PluginVersion()
                    {
                        Name = plugin.Name,
                        DisplayName = plugin.Resources.GetString(plugin.Name),
                        Version = pluginVersion
                    });
                }

                return versionInfo;
            }
        }

        /// <summary>
        /// Wraps the TripleDesCrypt output in the marker on both ends. Already-wrapped input is
        /// returned unchanged, and null or empty input gives null. Example: a plain value becomes
        /// marker + ciphertext + marker, and calling Encrypt again on that result returns it as it
        /// is.
        /// </summary>
        internal static string Encrypt(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                if (value.StartsWith(_encryptionToken) && value.EndsWith(_encryptionToken))
                {
                    return value;
                }
                string tempKey = TripleDesCrypt.Encrypt(value, _cryptKey);
                return _encryptionToken + tempKey + _encryptionToken;
            }
            return null;
        }

        /// <summary>
        /// Strips the marker from both ends and decrypts the middle; values without the marker are
        /// returned as they are. Any exception, including the one raised for null input, is
        /// swallowed and the input is returned, so a value that fails to decrypt comes back in its
        /// stored form.
        /// </summary>
        internal static string Decrypt(string value)
        {
            string output = null;

            try
            {
                if (value.StartsWith(_encryptionToken) && value.EndsWith(_encryptionToken))
                {
                    // The marker is seven characters long, so a wrapped value of length 30 yields
                    // the 16 characters that start at index 7.
                    output = TripleDesCrypt.Decrypt(value.Substring(_encryptionToken.Length, value.Length - _encryptionToken.Length * 2), _cryptKey);
                }
                else
                {
                    output = value;
                }

            }
            catch (Exception)
            {
                output = value;
            }

            return output;

        }

        internal void DeleteJob(Guid? jobId)
        {
            using (new Tracer("Trace Performance Category"))
            {
                // jobId must have a value, because .Value throws InvalidOperationException when it
                // is null.
                _repository.DeleteJob(_repository.GetJob(jobId.Value));
            }
        }

        public void ChangeDatabase(string connectionString)
        {
            // Only a SqlRepository can switch databases; for any other repository type the call
            // does nothing.
            if (_repository is SqlRepository)
            {
                (_repository as SqlRepository).ChangeDatabase(connectionString);
            }
        }
        #endregion

        #region FileManagement
        /// <summary>
        /// Startup scan. For each plugin with file-management events, it enumerates the plugin's
        /// root folder, lets the plugin process the items, stores them under the plugin's Id and
        /// rebuilds the plugin's own property definitions from them.
        /// </summary>
        private void GetAllFolderItems()
        {
            foreach (IHaveFileManagementEvents plugin in _plugins.Where(p => p is IHaveFileManagementEvents).Cast<IHaveFileManagementEvents>())
            {
                try
                {
                    var items = EnumerateFolderItems(plugin.Name);
                    var newItems = plugin.ProcessFolderItems(new List<IFolderItem>(items));
                    // AddOrUpdate replaces any existing entry with the new list.
                    _folderItemCache.AddOrUpdate(plugin.Id, newItems, (key, existingVal) => newItems);
                    plugin.Properties = plugin.ProcessPropertyDefinitions(newItems, new List<IPropertyDefinition>(plugin.Properties));
                }
                catch (Exception e)
                {
                    _logger.LogError(e);
                }
            }
        }

        /// <summary>
        /// Returns the processed items of the given folder. When a sub folder is read, the root
        /// folder is also rescanned and its cache entry replaced, so each visit to a sub folder
        /// refreshes the root cache.
        /// </summary>
        public List<FolderItem> GetFolderItems(string deviceTypeName, string subFolder = null)
        {
            var items = EnumerateFolderItems(deviceTypeName, subFolder);
            var plugin = this.GetDynamicPlugin<IHaveFileManagementEvents>(deviceTypeName);

            // processed with sub folder items
            var newItems = plugin.ProcessFolderItems(new List<IFolderItem>(items));

            if (!string.IsNullOrEmpty(subFolder))
            {
                // process with root items
                items = EnumerateFolderItems(deviceTypeName);
                var rootItems = plugin.ProcessFolderItems(new List<IFolderItem>(items));
                _folderItemCache.AddOrUpdate(plugin.Id, rootItems, (key, existingVal) => rootItems);
            }

            // Each processed item is wrapped in a new FolderItem for the caller.
            return newItems.Select(item => new FolderItem(item)).ToList();
        }

        /// <summary>
        /// Lists the folder's directories first and then its files. The folder is created when
        /// missing, so a new plugin starts with an empty list. An entry whose details cannot be
        /// read is logged and skipped; errors while listing the folder itself are not caught.
        /// </summary>
        private List<FolderItem> EnumerateFolderItems(string deviceTypeName, string subFolder = null)
        {
            var folderPath = GetPluginFullPath(deviceTypeName, subFolder);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            var list = new List<FolderItem>();

            //Get Directories
            var folderPaths = Directory.GetDirectories(folderPath);
            foreach (var currentPath in folderPaths)
            {
                try
                {
                    var cDirInfo = new DirectoryInfo(currentPath);
                    // Folders get Size 0; only files carry a byte length.
                    var di = new FolderItem
                    {
                        Name = cDirInfo.Name,
                        IsFolder = true,
                        Size = 0,
                        FullPath = cDirInfo.FullName,
                        DateModified = cDirInfo.LastWriteTime,
                    };
                    list.Add(di);
                }
                catch (Exception e)
                {
                    _logger.LogError(e);
                }
            }

            //Get Files
            var filePaths = Directory.GetFiles(folderPath);
            foreach (var currentPath in filePaths)
            {
                try
                {
                    var cFileInfo = new FileInfo(currentPath);
                    var fi = new FolderItem
                    {
                        Name = cFileInfo.Name,
                        DateModified = cFileInfo.LastWriteTime,
                        Size = cFileInfo.Length,
                        FullPath = cFileInfo.FullName,
                        IsFolder = false,
                    };
                    list.Add(fi);
                }
                catch (Exception e)
                {
                    _logger.LogError(e);
                }
            }

            return list;
        }

        /// <summary>
        /// Deletes a file or a whole folder under the plugin's directory, notifying the plugin
        /// first, then rescans the root folder into the cache. A missing file is skipped without
        /// error, but the cache is still refreshed.
        /// </summary>
        public void DeleteFolderItem(string deviceTypeName, string name, bool isFolder, string subFolder = null)
        {
            var plugin = this.GetDynamicPlugin<IHaveFileManagementEvents>(deviceTypeName);

            if (!isFolder)
            {
                var folderPath = this.GetPluginFullPath(deviceTypeName, subFolder);
                // GetPluginFilePath throws ValidationException for a name that resolves outside
                // the folder.
                var fullPath = this.GetPluginFilePath(folderPath, name);
                var fileinfo = new FileInfo(fullPath);
                if (fileinfo.Exists)
                {
                    var item = this.GetFolderItem(fileinfo.FullName);
                    plugin.OnBeforeDeleteFolderItem(item);
                    File.Delete(fullPath);
                }
            }
            else
            {
                // For folders, the name is appended to the sub folder, and the whole relative path
                // is checked by GetPluginFullPath.
                var fullPath = !string.IsNullOrEmpty(subFolder) ? Path.Combine(subFolder, name) : name;
                var folderPath = this.GetPluginFullPath(deviceTypeName, fullPath);
                var folder = this.GetFolderItem(folderPath, false);
                plugin.OnBeforeDeleteFolderItem(folder);
                // The plugin hook runs first, so an exception from it leaves the folder in place.
                this.DeleteDirectory(folderPath);
            }

            var items = EnumerateFolderItems(deviceTypeName);
            var newItems = plugin.ProcessFolderItems(new List<IFolderItem>(items));
            _folderItemCache.AddOrUpdate(plugin.Id, newItems, (key, existingVal) => newItems);
        }

        /// <summary>
        /// Renames a file or folder. The plugin is told before the move, and the root cache is
        /// rebuilt afterwards.
        /// </summary>
        public void RenameFolderItem(string deviceTypeName, string oldName, string newName, bool isFolder, string subFolder = null)
        {
            var plugin = this.GetDynamicPlugin<IHaveFileManagementEvents>(deviceTypeName);

            if (!isFolder)
            {
                var path = this.GetPluginFullPath(deviceTypeName, subFolder);
                var oldFileName = this.GetPluginFilePath(path, oldName);
                var newFileName = this.GetPluginFilePath(path, newName);

                if (new FileInfo(oldFileName).Exists)
                {
                    var item = this.GetFolderItem(oldFileName);
                    // File.Move throws when the target exists, so an existing target file is
                    // removed first; this removal happens before the plugin hook runs.
                    if (File.Exists(newFileName))
                    {
                        File.Delete(newFileName);
                    }

                    plugin.OnBeforeRenameFolderItem(item, newName);
                    File.Move(oldFileName, newFileName);
                }
            }
            else
            {
                var oldFullPath = !string.IsNullOrEmpty(subFolder) ? Path.Combine(subFolder, oldName) : oldName;
                var oldFolderPath = this.GetPluginFullPath(deviceTypeName, oldFullPath);
                var newFullPath = !string.IsNullOrEmpty(subFolder) ? Path.Combine(subFolder, newName) : newName;
                var newFolderPath = this.GetPluginFullPath(deviceTypeName, newFullPath);
                var folder = this.GetFolderItem(oldFolderPath, false);
                plugin.OnBeforeRenameFolderItem(folder, newName);
                // Directory.Move throws when the target exists; folders are never overwritten.
                Directory.Move(oldFolderPath, newFolderPath);
            }
            var items = EnumerateFolderItems(deviceTypeName);
            var newItems = plugin.ProcessFolderItems(new List<IFolderItem>(items));
            _folderItemCache.AddOrUpdate(plugin.Id, newItems, (key, existingVal) => newItems);
        }

        /// <summary>
        /// Writes the bytes, replacing any existing file, tells the plugin after the upload and
        /// rebuilds the root cache.
        /// </summary>
        public void SaveFile(string deviceTypeName, string fileName, byte[] arrBytes, string subFolder = null)
        {
            var folderPath = this.GetPluginFullPath(deviceTypeName, subFolder);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            var fullPath = this.GetPluginFilePath(folderPath, fileName);

            File.WriteAllBytes(fullPath, arrBytes);
            // Read back after writing, so the plugin gets the real size and time stamp.
            var item = this.GetFolderItem(fullPath);

            var plugin = this.GetDynamicPlugin<IHaveFileManagementEvents>(deviceTypeName);
            plugin.OnAfterUploadFolderItem(item);

            var items = EnumerateFolderItems(deviceTypeName);
            var newItems = plugin.ProcessFolderItems(new List<IFolderItem>(items));
            _folderItemCache.AddOrUpdate(plugin.Id, newItems, (key, existingVal) => newItems);
        }

        /// <summary>
        /// Builds &lt;application folder&gt;\Plugins\&lt;plugin assembly name&gt;, plus the sub
        /// folder if one is given, and throws ValidationException unless the resolved path is the
        /// plugin folder itself or lies below it.
        /// </summary>
        private string GetPluginFullPath(string deviceTypeName, string subFolder)
        {
            var appLocation = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var pluginName = this.GetPluginName(deviceTypeName);
            if (string.IsNullOrEmpty(appLocation))
            {
                throw new ValidationException(Resources.Strings.PluginMissingMessage);
            }

            // DirectoryInfo resolves segments such as '..', so the check below works on the final
            // path.
            var folderPath = new DirectoryInfo(
                string.IsNullOrEmpty(subFolder) ?
                    Path.Combine(appLocation, "Plugins", pluginName) :
                    Path.Combine(appLocation, "Plugins", pluginName, subFolder));

            var pluginPath = new DirectoryInfo(Path.Combine(appLocation, "Plugins", pluginName));
            var pluginRoot = pluginPath.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var folderFullName = folderPath.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Appending the separator to the root stops a sibling such as Plugins\FooBar from
            // passing for the root Plugins\Foo. Example: subFolder '..\Other' resolves to
            // Plugins\Other and is rejected.
            if (folderFullName.Equals(pluginRoot, StringComparison.OrdinalIgnoreCase) ||
                folderFullName.StartsWith(pluginRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return folderPath.FullName;
            }
            throw new ValidationException(string.Format(Resources.Strings.InvalidSubFolderMessage, subFolder));
        }

        /// <summary>
        /// Combines a folder with a file name and requires the result to lie strictly inside that
        /// folder. A rooted name, or one whose '..' segments leave the folder, throws
        /// ValidationException.
        /// </summary>
        private string GetPluginFilePath(string folderPath, string fileName)
        {
            var fullPath = Path.GetFullPath(Path.Combine(folderPath, fileName));
            var basePath = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ValidationException(string.Format(Resources.Strings.InvalidSubFolderMessage, fileName));
            }
            return fullPath;
        }

        /// <summary>
        /// Snapshot of one file or folder. For a file, reading Length throws FileNotFoundException
        /// when the file does not exist; the folder branch leaves Size at its default.
        /// </summary>
        private FolderItem GetFolderItem(string path, bool file = true)
        {
            FolderItem item;
            if (file)
            {
                var finfo = new FileInfo(path);
                item = new FolderItem
                {
                    Name = finfo.Name,
                    IsFolder = false,
                    Size = finfo.Length,
                    DateModified = finfo.LastWriteTime,
                    FullPath = finfo.FullName,
                };
            }
            else
            {
                var dirInfo = new DirectoryInfo(path);
                item = new FolderItem
                {
                    Name = dirInfo.Name,
                    IsFolder = true,
                    DateModified = dirInfo.LastWriteTime,
                    FullPath = dirInfo.FullName,
                };
            }

            return item;
        }

        /// <summary>
        /// Maps a device type name to its plugin's assembly name, which serves as the folder name.
        /// The match is case-sensitive, and an unknown name throws ValidationException.
        /// </summary>
        private string GetPluginName(string deviceTypeName)
        {
            var plugin = _plugins.FirstOrDefault(x => x.Name.Equals(deviceTypeName));
            if (plugin == null)
            {
                throw new ValidationException(Resources.Strings.PluginMissingMessage);
            }
            return plugin.GetType().Assembly.GetName().Name;
        }

        /// <summary>
        /// Deletes depth first: the files, then each sub folder through recursion, then the folder
        /// itself. The Exists checks are needed because the recursive call has usually removed the
        /// sub folder already, and deleting a missing folder would throw.
        /// </summary>
        private void DeleteDirectory(string directoryPath)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);

            foreach (var file in directoryInfo.GetFiles())
            {
                file.Delete();
            }

            foreach (var subDirectory in directoryInfo.GetDirectories())
            {
                this.DeleteDirectory(subDirectory.FullName);
                if (Directory.Exists(subDirectory.FullName))
                {
                    subDirectory.Delete();
                }
            }

            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath);
            }
        }

        /// <summary>
        /// Returns default constraints when the type has no file-management plugin.
        /// </summary>
        public FileConstraint GetFileConstraint(string deviceTypeName)
        {
            FileConstraint fileConstraint = new FileConstraint();
            var plugin = this.GetDynamicPlugin<IHaveFileManagementEvents>(deviceTypeName);
            if (plugin != null)
            {
                fileConstraint.AllowedExtensions = plugin.AllowedExtensions;
                fileConstraint.MaximumFileSize = plugin.MaximumFileSize;
            }
            return fileConstraint;
        }

        #endregion FileManagement

        #region Plugin Private Helpers

        /// <summary>
        /// Supplies the property list after a field changes. For a saved device, the stored
        /// Internal-scope values are merged in. The plugin may then return a new list, and
        /// GetResult removes Internal-scope entries and localizes the option lists.
        /// </summary>
        public List<IProperty> OnDevicePropertyChange(Device device, ApplicationProfile appProfile, string changedProperty)
        {
            List<IProperty> returnProperties = new List<IProperty>();
            IHavePropertyChangeEvents plugin = this.GetDynamicPlugin<IHavePropertyChangeEvents>(device.DeviceTypeId);

            if (device.Id > 0)
            {
                // GetDevice decrypts, so the merged Internal values are in plain form; an unknown
                // Id throws ObjectNotFoundException.
                device.Properties = device.Properties.MergeProperties(GetDevice(device.Id).Properties.Where(p => p.Definition.Scope == ScopeType.Internal), PropertyMergeOptions.SourceValues);
            }

            if (plugin != null)
            {
                returnProperties = plugin.OnDevicePropertyChange(device, appProfile, changedProperty);
            }

            // GetResult falls back to the submitted properties when the plugin returns none or
            // there is no plugin.
            return GetResult(plugin, returnProperties, device.Properties, "DTP");
        }

        /// <summary>
        /// Group counterpart of OnDevicePropertyChange; the stored group is loaded with its
        /// devices.
        /// </summary>
        public List<IProperty> OnDeviceGroupPropertyChange(DeviceGroup deviceGroup, IApplicationProfile appProfile, string changedProperty)
        {
            List<IProperty> returnProperties = new List<IProperty>();
            IHavePropertyChangeEvents plugin = this.GetDynamicPlugin<IHavePropertyChangeEvents>(deviceGroup.DeviceTypeId);

            if (deviceGroup.Id > 0)
            {
                deviceGroup.Properties = deviceGroup.Properties.MergeProperties(GetDeviceGroup(deviceGroup.Id, true, true).Properties.Where(p => p.Definition.Scope == ScopeType.Internal), PropertyMergeOptions.SourceValues);
            }

            if (plugin != null)
            {
                returnProperties = plugin.OnDeviceGroupPropertyChange(deviceGroup, appProfile, changedProperty);
            }

            return GetResult(plugin, returnProperties, deviceGroup.Properties, "DTP");
        }

        /// <summary>
        /// Profile counterpart; the plugin is looked up by the profile type Id.
        /// </summary>
        public List<IProperty> OnApplicationProfilePropertyChange(ApplicationProfile appProfile, string changedProperty)
        {
            List<IProperty> returnProperties = new List<IProperty>();
            IHavePropertyChangeEvents plugin = this.GetDynamicPlugin<IHavePropertyChangeEvents>(appProfile.ApplicationProfileTypeId);

            if (appProfile.Id > 0)
            {
                appProfile.Properties = appProfile.Properties.MergeProperties(GetApplicationProfile(appProfile.Id).Properties.Where(p => p.Definition.Scope == ScopeType.Internal), PropertyMergeOptions.SourceValues);
            }

            if (plugin != null)
            {
                returnProperties = plugin.OnApplicationProfilePropertyChange(appProfile, changedProperty);
            }

            return GetResult(plugin, returnProperties, appProfile.Properties, "APTP");
        }

        /// <summary>
        /// Fires before a devices properties are Validated.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="appProfile"></param>
        /// <returns></returns>
        private List<IProperty> OnBeforeValidateDeviceProperties(Device device, ApplicationProfile appProfile)
        {
            List<IProperty> returnProperties = new List<IProperty>();

            IHavePropertyChangeEvents plugin = this.GetDynamicPlugin<IHavePropertyChangeEvents>(device.DeviceTypeId);

            // For an inheriting device, this assignment changes the caller's device, leaving only
            // Internal-scope properties for the hook and for the caller's later steps.
            if (device.InheritProperties)
            {
                device.Properties = device.Properties.Where((p) => p.Definition.Scope == ScopeType.Internal);
            }

            try
            {
                if (plugin != null)
                {
                    returnProperties = plugin.OnBeforeValidateDeviceProperties(device, appProfile);
                }
            }
            catch (PluginValidationException e)
            {
                throw new ValidationException(e.Message, e);
            }


            // validate = true keeps Internal-scope entries, because these are the properties the
            // validator is about to check.
            return GetResult(plugin, returnProperties, device.Properties, "DTP", true);
        }

        /// <summary>
        /// Fires before a device group's properties are validated.
        /// </summary>
        /// <param name="deviceGroup"></param>
        /// <param name="appProfile"></param>
        /// <returns></returns>
        private List<IProperty> OnBeforeValidateDeviceGroupProperties(DeviceGroup deviceGroup, ApplicationProfile appProfile)
        {
            List<IProperty> returnProperties = new List<IProperty>();

            // Same as the device hook, except that no inheritance narrowing is applied to groups.
            IHavePropertyChangeEvents plugin = this.GetDynamicPlugin<IHavePropertyChangeEvents>(deviceGroup.DeviceTypeId);
            try
            {
                if (plugin != null)
                {
                    returnProperties = plugin.OnBeforeValidateDeviceGroupProperties(deviceGroup, appProfile);
                }
            }
            catch (PluginValidationException e)
            {
                throw new ValidationException(e.Message, e);
            }
            return GetResult(plugin, returnProperties, deviceGroup.Properties, "DTP", true);
        }

        /// <summary>
        /// Fires before an application profile's properties are validated.
        /// </summary>
        /// <param name="appProfile"></param>
        /// <returns></returns>
        private List<IProperty> OnBeforeValidateApplicationProfileProperties(ApplicationProfile appProfile)
        {
            List<IProperty> returnProperties = new List<IProperty>();

            // The plugin is matched by the profile type Id.
            IHavePropertyChangeEvents plugin = this.GetDynamicPlugin<IHavePropertyChangeEvents>(appProfile.ApplicationProfileTypeId);
            try
            {
                if (plugin != null)
                {
                    returnProperties = plugin.OnBeforeValidateApplicationProfileProperties(appProfile);
                }
            }
            catch (PluginValidationException e)
            {
                throw new ValidationException(e.Message, e);
            }

            return GetResult(plugin, returnProperties, appProfile.Properties, "APTP", true);
        }




        /// <summary>
        /// Properties for an edit form. It uses the same merging and result handling as
        /// OnDevicePropertyChange, with the plugin's OnEditDevice hook.
        /// </summary>
        public List<IProperty> OnEditDevice(Device device, ApplicationProfile appProfile)
        {
            List<IProperty> returnProperties = new List<IProperty>();
            IHavePropertyChangeEvents plugin = this.GetDynamicPlugin<IHavePropertyChangeEvents>(device.DeviceTypeId);

            if (device.Id > 0)
            {
                device.Properties = device.Properties.MergeProperties(GetDevice(device.Id).Properties.Where(p => p.Definition.Scope == ScopeType.Internal), PropertyMergeOptions.SourceValues);
            }

            if (plugin != null)
            {
                returnProperties = plugin.OnEditDevice(device, appProfile);
            }

            return GetResult(plugin, returnProperties, device.Properties, "DTP");
        }

        /// <summary>
        /// Group edit counterpart; the stored group is loaded with its devices.
        /// </summary>
        public List<IProperty> OnEditDeviceGroup(DeviceGroup deviceGroup, ApplicationProfile appProfile)
        {
            List<IProperty> returnProperties = new List<IProperty>();
            IHavePropertyChangeEvents plugin = this.GetDynamicPlugin<IHavePropertyChangeEvents>(deviceGroup.DeviceTypeId);

            if (deviceGroup.Id > 0)
            {
                deviceGroup.Properties = deviceGroup.Properties.MergeProperties(GetDeviceGroup(deviceGroup.Id, true, true).Properties.Where(p => p.Definition.Scope == ScopeType.Internal), PropertyMergeOptions.SourceValues);
            }

            if (plugin != null)
            {
                returnProperties = plugin.OnEditDeviceGroup(deviceGroup, appProfile);
            }

            return GetResult(plugin, returnProperties, deviceGroup.Properties, "DTP");
        }

        /// <summary>
        /// Profile edit counterpart, matched to its plugin by the profile type Id.
        /// </summary>
        public List<IProperty> OnEditApplicationProfile(ApplicationProfile appProfile)
        {
            List<IProperty> returnProperties = new List<IProperty>();
            IHavePropertyChangeEvents plugin = this.GetDynamicPlugin<IHavePropertyChangeEvents>(appProfile.ApplicationProfileTypeId);

            if (appProfile.Id > 0)
            {
                appProfile.Properties = appProfile.Properties.MergeProperties(GetApplicationProfile(appProfile.Id).Properties.Where(p => p.Definition.Scope == ScopeType.Internal), PropertyMergeOptions.SourceValues);
            }

            if (plugin != null)
            {
                returnProperties = plugin.OnEditApplicationProfile(appProfile);
            }

            return GetResult(plugin, returnProperties, appProfile.Properties, "APTP");
        }

        /// <summary>
        /// Deletes a device. Without force, it first builds the device as the plugin would see it:
        /// group credentials and properties applied when it inherits, and masked values decrypted.
        /// It then calls the plugin's OnBeforeDeleteDevice; an exception from that hook is logged
        /// and rethrown, so the device is kept.
        /// </summary>
        public void TryDeleteDevice(Device device, bool force = false)
        {
            using (new Tracer("Trace Performance Category"))
            {
                if (!force)
                {
                    var dev = _repository.GetDevice(device.Id);

                    if (dev.InheritProperties)
                    {
                        // dev.ParentId must have a value here, because .Value throws
                        // InvalidOperationException otherwise.
                        var group = GetDeviceGroup(dev.ParentId.Value, true, false);
                        dev.Username = group.Username;
                        // GetDeviceGroup has already decrypted the group password, and Decrypt
                        // returns a value without the marker unchanged.
                        dev.Password = Decrypt(group.Password);
                        dev.Properties = dev.Properties.MergeProperties(group.Properties, PropertyMergeOptions.ApplyGroupProperties);
                    }

                    var deviceType = _repository.GetDeviceType(dev.DeviceTypeId);
                    IEnumerable<IProperty> deviceProps = dev.Properties;
                    LookupPropertyDefinitions(ref deviceProps, deviceType.Properties);
                    DecryptMaskedProperties(ref deviceProps);
                    dev.Properties = deviceProps;
                    var plugin = this.GetDynamicPlugin<IHaveDeleteEvents>(deviceType.Id);
                    if (plugin != null)
                    {
                        try
                        {
                            plugin.OnBeforeDeleteDevice(dev);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e);
                            throw;
                        }
                    }
                }

                // The original argument is deleted, not the enriched copy.
                _repository.DeleteDevice(device);
            }
        }

        /// <summary>
        /// Deletes a group. With deleteAssociatedDevices, each member is deleted, after the
        /// plugin's delete hook unless force is set; otherwise each member is detached and keeps
        /// the group's credentials and properties. The group row is removed only if no hook failed;
        /// otherwise a ServiceException lists the failed devices.
        /// </summary>
        public void TryDeleteDeviceGroup(DeviceGroup deviceGroup, bool deleteAssociatedDevices = false, bool force = false)
        {
            using (new Tracer("Trace Performance Category"))
            {
                using (new Tracer("Trace Performance Category"))
                {
                    var group = GetDeviceGroup(deviceGroup.Id, true, true);

                    bool canDeleteDevices = true;
                    bool canDeleteDeviceGroup = true;
                    var failedDevices = new List<Device>();

                    // Example: members D1, D2 and D3, with D2's hook throwing. D1 is deleted, D2
                    // is recorded as failed, D3's hook still runs but D3 is kept, and the group
                    // remains.
                    foreach (var d in group.Devices)
                    {
                        // GetDevice decrypts, and the group values from GetDeviceGroup are plain,
                        // so the merged device holds plain credentials until they are re-encrypted
                        // below.
                        var device = GetDevice(d.Id);
                        if (device.InheritProperties)
                        {
                            device.Username = group.Username;
                            device.Password = group.Password;
                            device.Properties = device.Properties.MergeProperties(group.Properties, PropertyMergeOptions.ApplyGroupProperties);
                        }

                        if (deleteAssociatedDevices)
                        {
                            if (!force)
                            {
                                var deviceType = _repository.GetDeviceType(d.DeviceTypeId);
                                var plugin = this.GetDynamicPlugin<IHaveDeleteEvents>(deviceType.Id);
                                if (plugin != null)
                                {
                                    try
                                    {
                                        plugin.OnBeforeDeleteDevice(device);
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.LogError(e);
                                        canDeleteDevices = false;
                                        canDeleteDeviceGroup = false;
                                        failedDevices.Add(device);
                                    }
                                }
                            }

                            // Once any hook fails, this stays false, so later members are kept
                            // even when their own hook succeeds.
                            if (canDeleteDevices)
                            {
                                // The listed member d is passed, not the reloaded device.
                                _repository.DeleteDevice((Device)d);
                            }
                        }
                        else
                        {
                            // The timestamp from the group's listing is carried over to the
                            // reloaded device before the update.
                            device.Timestamp = d.Timestamp;
                            // ParentId 0 marks the device as having no group. Inheritance is
                            // turned off, and the group values merged above are stored on the
                            // device itself.
                            device.ParentId = 0;
                            if (device.InheritProperties)
                            {
                                device.InheritProperties = false;
                            }
                            // Encrypted again because GetDevice and GetDeviceGroup returned plain
                            // values.
                            device.Password = Encrypt(device.Password);
                            IEnumerable<IProperty> prop = device.Properties;
                            LookupPropertyDefinitions(ref prop, GetDeviceType(device.DeviceTypeId).Properties);
                            EncryptMaskedProperties(ref prop);
                            device.Properties = prop;
                            _repository.UpdateDevice(d.Id, ref device);
                        }
                    }

                    if (canDeleteDeviceGroup)
                    {
                        _repository.DeleteDeviceGroup(deviceGroup);
                    }
                    else
                    {
                        string message = "The following devices can not be deleted: " + string.Join(", ", failedDevices.Select(device => device.Name).ToArray());
                        _logger.LogError(message);
                        // Thrown after the loop, so members whose hooks passed before the first
                        // failure have already been deleted.
                        throw new ServiceException(message);
                    }
                }
            }
        }

        #endregion

        #region Generic Helper Methods

        /// <summary>
        /// Returns the first plugin that implements T with the given Id, or the default value of T,
        /// which is null for the plugin interfaces used here, when none does.
        /// </summary>
        private T GetDynamicPlugin<T>(int pluginId) where T : IPlugin
        {
            var plugin = _plugins.FirstOrDefault(p => p is T && p.Id == pluginId);
            if ((plugin is T))
            {
                return (T)plugin;
            }

            return default(T);
        }

        private T GetDynamicPlugin<T>(string deviceTypeName) where T : IPlugin
        {
            // The name match is case-sensitive.
            var plugin = _plugins.FirstOrDefault(p => p is T && p.Name.Equals(deviceTypeName));
            if ((plugin is T))
            {
                return (T)plugin;
            }

            return default(T);
        }

        /// <summary>
        /// Get the property definitions from properties.
        /// </summary>
        /// <param name="properties"></param>
        /// <returns></returns>
        private static List<IPropertyDefinition> GetPropertyDefinitions(IEnumerable<IProperty> properties)
        {
            // Null input yields an empty list; a property with a null Definition contributes a
            // null entry.
            var returnDefs = new List<IPropertyDefinition>();

            if (properties != null)
            {
                returnDefs.AddRange(properties.Select((prop) => { return prop.Definition; }));
            }

            return returnDefs;
        }

        /// <summary>
        /// Removes the properties that failed validation.
        /// </summary>
        /// <param name="baseProperties"></param>
        /// <param name="validatedProperties"></param>
        /// <returns></returns>
        private static IEnumerable<IProperty> FilterProperties(List<IProperty> baseProperties, IEnumerable<IPropertyDefinition> validatedProperties)
        {
            // Removes from the given list, which callers create with ToList, the first property
            // for each definition name. What survives is whatever the plugin did not pass on for
            // validation.
            foreach (var propDef in validatedProperties)
            {
                var deleted = baseProperties.FirstOrDefault((p) => p.Name == propDef.Name);
                if (deleted != null)
                {
                    baseProperties.Remove(deleted);
                }
            }

            return baseProperties;
        }

        /// <summary>
        /// Using the filtered list to remove excess... merge back those properties that passed validation.
        /// </summary>
        /// <param name="filteredProperties"></param>
        /// <param name="returnProperties"></param>
        /// <returns></returns>
        private static IEnumerable<IProperty> MergeBackProperties(IEnumerable<IProperty> filteredProperties, ICollection<IProperty> returnProperties)
        {
            // Adds each filtered property whose name is not already in returnProperties.
            // returnProperties itself is changed and returned, so validated values take precedence
            // over submitted ones with the same name.
            foreach (var prop in filteredProperties)
            {
                if (returnProperties.FirstOrDefault(p => p.Name == prop.Name) == null)
                {
                    returnProperties.Add(prop);
                }
            }

            return returnProperties;
        }

        /// <summary>
        /// Removes the properties that failed validation.
        /// </summary>
        /// <param name="internalProperties"></param>
        /// <param name="validatedProperties"></param>
        /// <returns></returns>
        private static IEnumerable<IPropertyDefinition> FilterPropertyDefinitions(ICollection<IPropertyDefinition> internalProperties, IEnumerable<IPropertyDefinition> validatedProperties)
        {
            // Same as FilterProperties, but on definitions; entries are removed from the passed
            // collection.
            foreach (var propDef in validatedProperties)
            {
                var deleted = internalProperties.FirstOrDefault((p) => p.Name == propDef.Name);
                if (deleted != null)
                {
                    internalProperties.Remove(deleted);
                }
            }

            return internalProperties;
        }

        /// <summary>
        /// Encrypts the value of each property whose definition is a MaskedTextbox. Definition must
        /// be set, so callers run LookupPropertyDefinitions first. The ref parameter is never
        /// reassigned; the values are changed on the property objects.
        /// </summary>
        internal static void EncryptMaskedProperties(ref IEnumerable<IProperty> properties)
        {
            foreach (var prop in properties)
            {
                if (prop != null && prop.Definition.UIHint == UIHintType.MaskedTextbox)
                {
                    prop.Value = Encrypt(prop.Value);
                }
            }
        }

        /// <summary>
        /// Decryption counterpart of EncryptMaskedProperties, with the same requirement that
        /// Definition is set.
        /// </summary>
        internal static void DecryptMaskedProperties(ref IEnumerable<IProperty> properties)
        {
            foreach (var prop in properties)
            {
                if (prop != null && prop.Definition.UIHint == UIHintType.MaskedTextbox)
                {
                    prop.Value = Decrypt(prop.Value);
                }
            }
        }

        /// <summary>
        /// Matches by definition Id and replaces each property's Definition with the type's
        /// instance; properties with no definition or no match keep what they have.
        /// </summary>
        internal static void LookupPropertyDefinitions(ref IEnumerable<IProperty> properties, IDeviceType deviceType)
        {
            var dtPropDefs = deviceType.Properties.ToList();
            foreach (var prop in properties)
            {
                var def = dtPropDefs.FirstOrDefault((p) => { return prop.Definition != null && p.Id == prop.Definition.Id; });
                if (def != null)
                {
                    prop.Definition = def;
                }
            }
        }

        /// <summary>
        /// Matches by property name against the given definitions; the first match wins, and
        /// unmatched properties keep their current definition.
        /// </summary>
        internal static void LookupPropertyDefinitions(ref IEnumerable<IProperty> properties, IEnumerable<IPropertyDefinition> definitions)
        {
            var dtPropDefs = definitions.ToList();
            foreach (var prop in properties)
            {
                var def = dtPropDefs.FirstOrDefault((p) => { return p.Name == prop.Name; });
                if (def != null)
                {
                    prop.Definition = def;
                }
            }
        }

        /// <summary>
        /// Gets the result, localizing the propertyDefinition if the developer doesn't do it.
        /// </summary>
        /// <param name="plugin"></param>
        /// <param name="returnProperties"></param>
        /// <param name="originalProperties"></param>
        /// <param name="translationObjectType"></param>
        /// <param name="validate"></param>
        /// <returns></returns>
        private static List<IProperty> GetResult(IPlugin plugin, List<IProperty> returnProperties, IEnumerable<IProperty> originalProperties, string translationObjectType, bool validate = false)
        {
            // Uses the plugin's list when it has entries, otherwise a copy of the original
            // properties. Example: a plugin that returns an empty list, or no plugin at all, gives
            // back the submitted properties.
            var result = returnProperties.Count > 0 ? returnProperties : originalProperties.ToList();

            //Remove propertydefinitions that have a ScopeType of 'Internal'
            if (validate == false)
            {
                // Skipped for validation calls, so Internal-scope properties reach the validator.
                result.RemoveAll((p) => p.Definition.Scope == ScopeType.Internal);
            }

            var returnProps = GetPropertyDefinitions(result);

            // Localizes the definitions' option lists for the two-letter language code of the
            // current UI culture, using the translation object type passed in.
            ServiceCache.LocalizePropertyOptionList(plugin, returnProps, Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName, translationObjectType);

            IEnumerable<IProperty> resultProperties = result.AsEnumerable();
            // Reattaches definitions by name from the localized list.
            LookupPropertyDefinitions(ref resultProperties, returnProps);
            result = resultProperties.ToList();
            return result;
        }

        #endregion

        #region After Save
        /// <summary>
        /// Post-save hook. It reloads the stored device and, when the type has a save-events
        /// plugin, applies missing group properties for inheriting devices and lets the plugin
        /// return new properties. Those are validated and encrypted as in AddDevice, and the device
        /// is written again. Types without such a plugin get no second write.
        /// </summary>
        private void OnAfterSave(int deviceId)
        {
            // GetDevice returns decrypted values, which is why the password and masked values are
            // encrypted again before the write below.
            var device = this.GetDevice(deviceId);

            IHaveSaveEvents plugin = this.GetDynamicPlugin<IHaveSaveEvents>(device.DeviceTypeId);

            if (plugin == null)
            {
                return;
            }

            var appProfile = this.GetApplicationProfile(device.ApplicationProfileId);
            var deviceType = this.GetDeviceType(device.DeviceTypeId);

            if (device.InheritProperties)
            {
                // Only a non-null parent Id is followed; here a missing Id is not turned into 0.
                if (device.ParentId != null)
                {
                    DeviceGroup group = GetDeviceGroup((int)device.ParentId, true, false);
                    // Uses ApplyMissingCascadedProperties here, rather than the
                    // ApplyGroupProperties used when running actions.
                    device.Properties = device.Properties.MergeProperties(group.Properties, PropertyMergeOptions.ApplyMissingCascadedProperties);
                }
            }

            device.Properties = plugin.OnAfterSave(device, appProfile);
            // Validated again because the plugin's return may have changed the device.
            Validator.ValidateDevice(device);

            if (!device.InheritProperties)
            {
                var validatedProperties = GetPropertyDefinitions(this.OnBeforeValidateDeviceProperties(device, appProfile));
                var filteredProperties = FilterProperties(device.Properties.ToList(), validatedProperties);
                var returnProperties = Validator.ValidateProperties(device.Properties, validatedProperties);
                device.Properties = MergeBackProperties(filteredProperties, returnProperties);
            }
            else
            {
                var schemaProps = deviceType.Properties.Where((p) => p.Scope == ScopeType.Internal);
                var validatedProps = GetPropertyDefinitions(this.OnBeforeValidateDeviceProperties(device, appProfile));
                var filteredProperties = FilterPropertyDefinitions(schemaProps.ToList(), validatedProps);
                var returnProperties = Validator.ValidateProperties(device.Properties, validatedProps);
                var newProps = filteredProperties.Cast<PropertyDefinition>().Select(propDef => ModelExtensions.ToProperty(propDef)).Cast<IProperty>().ToList();
                device.Properties = MergeBackProperties(newProps, returnProperties);
            }

            device.Password = Encrypt(device.Password);
            IEnumerable<IProperty> prop = device.Properties;
            LookupPropertyDefinitions(ref prop, deviceType.Properties);
            EncryptMaskedProperties(ref prop);
            device.Properties = prop;

            // This write goes straight to the repository and does not call OnAfterSave, so the
            // hook does not repeat.
            _repository.UpdateDevice(deviceId, ref device);
        }
        #endregion After Save

        #region Plugin Methods (Special Cases)
        /// <summary>
        /// Delegates to the type's downloadable-content plugin; a type without one raises
        /// ObjectNotFoundException with the device-at-address message.
        /// </summary>
        public Stream GetContent(Device device, ApplicationProfile appProfile, string jsonParam, out string fileName, out string contenType)
        {
            IHaveDownloadableContent plugin = this.GetDynamicPlugin<IHaveDownloadableContent>(device.DeviceTypeId);
            if (plugin == null)
            {
                throw new ObjectNotFoundException(string.Format(Resources.Strings.DeviceAtAddresNotFoundMessage, device.Address));
            }
            return plugin.GetContent(device, appProfile, jsonParam, out fileName, out contenType);
        }
        #endregion
    }
}
