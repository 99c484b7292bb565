/*
 * Moves devices in and out of a CSV format and imports devices fetched from an external OM server.
 * The file import path copies the uploaded bytes to a temp file, parses every row into an
 * ImportDeviceModel, then adds the devices in parallel. Each row resolves its application profile,
 * group and device type through per-call caches that the parallel workers share. Export searches
 * the repository and writes one CSV row per device under the same header names that ParseFile
 * reads back by name. Every import path returns one ImportStatus per device, whether it succeeded
 * or failed, rather than stopping at the first bad row.
 */
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Model.Search;
using QuaveVio.DeviceManagement.OMInterface;
using QuaveVio.DeviceManagement.Repositories;
using QuaveVio.DeviceManagement.Services.Resources;
using QuaveVio.Framework.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace QuaveVio.DeviceManagement.Services
{
    /// <summary>
    /// Holds no per-call state in its fields, so the caches and result lists each public method
    /// needs are created inside the call and dropped when it returns.
    /// </summary>
    public class ImportExport
    {
        DeviceManager _deviceManager;
        IDataRepository _repository;
        IAppLog _logger;
        public ImportExport(DeviceManager deviceManager, IDataRepository repository, IAppLog logger)
        {
            _deviceManager = deviceManager;
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Returns one status per parsed row, in completion order rather than file order, because
        /// rows are processed by Parallel.ForEach.
        /// </summary>
        public List<ImportStatus> ImportDevices(BufferedFile importFile)
        {
            // These caches live only for this call and are shared by all parallel workers, so a
            // profile or group named by many rows is looked up roughly once instead of once per
            // row.
            var appProfileCache = new ConcurrentBag<ApplicationProfile>();
            var groupCache = new ConcurrentBag<DeviceGroup>();
            // The CSV reader in ParseFile takes a file path, so the uploaded bytes are first
            // written to disk; the finally block below deletes this file.
            var tmpFile = Path.GetTempFileName();
            var imports = new List<ImportStatus>();
            try
            {
                using (var tmpStream = File.OpenWrite(tmpFile))
                {
                    tmpStream.Write(importFile.Data, 0, importFile.Data.Length);
                }
                // ParseFile reads the whole file into a list before the loop starts, so the reader
                // is closed before any worker runs.
                Parallel.ForEach(ParseFile(tmpFile), device =>
                    {
                        Device newDevice = null;
                        var importStatus = new ImportStatus { Succeeded = false, ErrorMessage = "" };
                        try
                        {
                            newDevice = new Device { Address = device.IP.Trim() };
                            newDevice.Name = device.Name.Trim();
                            newDevice.Username = device.Username;
                            newDevice.Password = device.Password;
                            newDevice.SerialNumber = device.SerialNumber;

                            // Throws ObjectNotFoundException when no profile has this exact name,
                            // which the generic catch turns into a failed status for this row
                            // only.
                            var appProfile = GetCachedApplicationProfile(appProfileCache, device.ApplicationProfile, null);
                            newDevice.ApplicationProfileId = appProfile.Id;

                            var appProfileType = _deviceManager.GetApplicationProfileType(appProfile.ApplicationProfileTypeId);
                            if (appProfileType == null)
                            {
                                throw new ObjectNotFoundException(String.Format(Strings.ApplicationProfileTypeNotFoundMessage, appProfile.Name));
                            }

                            DeviceGroup group = null;
                            // A blank group column leaves ParentId unset, and a group name with no
                            // match under this profile is ignored rather than failing the row.
                            if (!String.IsNullOrEmpty(device.DeviceGroup))
                            {
                                group = GetCachedDeviceGroup(groupCache, device.DeviceGroup, appProfile.Id, null);
                                if (group != null)
                                {
                                    newDevice.ParentId = group.Id;
                                }
                            }
                            // Inheritance needs a resolved group and a value starting with Y or t,
                            // ignoring case. For example, "yes" and "True" give true, but "N"
                            // gives false. Because ParseFile does not trim this column, " Y" also
                            // gives false. The export writes "True"/"False", which this test reads
                            // back correctly.
                            newDevice.InheritProperties = (newDevice.ParentId > 0 && (device.InheritPropertyFromGroup.StartsWith("Y", StringComparison.InvariantCultureIgnoreCase) || device.InheritPropertyFromGroup.StartsWith("t", StringComparison.InvariantCultureIgnoreCase)));

                            // The device type comes from the application profile's type; the
                            // DeviceType column in the file is never read.
                            var deviceType = appProfileType.DeviceType;
                            if (deviceType == null)
                            {
                                throw new ObjectNotFoundException("Device Type cannot be found");
                            }
                            newDevice.DeviceTypeId = deviceType.Id;

                            if (!String.IsNullOrEmpty(device.Properties))
                            {
                                // Properties arrive as name=value pairs joined by '~', the same
                                // form BuildPropertyList writes. For example, "Color=Red~Duplex="
                                // gives Color="Red" and Duplex="".
                                var propertiesList = device.Properties.Split('~').ToList();
                                var properties = new List<Property>();
                                foreach (var propertyNameValue in propertiesList)
                                {
                                    var nameValuePair = propertyNameValue.Split('=');
                                    var propName = nameValuePair[0].Trim();
                                    var propValue = "";
                                    // A pair with no '=' gets an empty value. So does one with
                                    // more than one '=': "a=b=c" splits into three parts and keeps
                                    // "".
                                    if (nameValuePair.Length == 2)
                                    {
                                        propValue = nameValuePair[1].Trim();
                                    }
                                    // Names must match a definition on the device type exactly,
                                    // with case counted; one unknown name fails the whole row.
                                    var propertyDefinition = deviceType.Properties.FirstOrDefault(w => w.Name == propName);
                                    if (propertyDefinition == null)
                                    {
                                        throw new ObjectNotFoundException(String.Format(Strings.PropertyNotFoundMessage, propName));
                                    }

                                    var property = new Property { Name = propertyDefinition.Name, Value = propValue, Definition = propertyDefinition };
                                    properties.Add(property);
                                }
                                newDevice.Properties = properties;
                            }

                            newDevice.Id = _deviceManager.AddDevice(newDevice);

                            importStatus.Succeeded = true;
                        }
                        catch (ValidationException ve)
                        {
                            importStatus.ErrorMessage += ve.Message;
                            importStatus.Succeeded = false;
                            ExceptionPolicy.HandleException(ve, "Import Policy");
                        }
                        catch (DeviceTakenException dte)
                        {
                            // Uses the trimmed address already set on newDevice, since this
                            // exception is raised only after the Device has been built.
                            importStatus.ErrorMessage += String.Format(Strings.DeviceTakenMessage, newDevice.Address);
                            importStatus.Succeeded = false;
                            ExceptionPolicy.HandleException(dte, "Import Policy");
                        }
                        catch (Exception ex)
                        {
                            importStatus.ErrorMessage += Strings.ImportErrorMessage;
                            importStatus.Succeeded = false;
                            ExceptionPolicy.HandleException(ex, "Import Policy");
                        }
                        finally
                        {
                            // The status carries whatever was built before any failure, with the
                            // password run through DeviceManager.Decrypt for reporting.
                            importStatus.Device = newDevice;
                            importStatus.Device.Password = DeviceManager.Decrypt(importStatus.Device.Password);

                            // DeviceTypeId is set only once the device type is resolved, so rows
                            // that failed earlier skip the property lookup. GetDeviceType is not
                            // cached here and queries the repository for each such row.
                            if (importStatus.Device.DeviceTypeId > 0)
                            {
                                var devType = GetDeviceType(importStatus.Device.DeviceTypeId);
                                var deviceProps = importStatus.Device.Properties;
                                DeviceManager.LookupPropertyDefinitions(ref deviceProps, devType.Properties);
                                DeviceManager.DecryptMaskedProperties(ref deviceProps);
                                importStatus.Device.Properties = deviceProps;
                            }

                            // List<T> is not thread-safe, so the parallel workers must take this
                            // lock to append.
                            lock (imports)
                            {
                                imports.Add(importStatus);
                            }
                        }
                    });
            }
            catch (AggregateException ae)
            {
                foreach (var ex in ae.InnerExceptions)
                {
                    _logger.LogError(ex);
                }

                if (ExceptionPolicy.HandleException(ae, "Import Policy"))
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                if (ExceptionPolicy.HandleException(ex, "Import Policy"))
                {
                    throw;
                }
            }
            finally
            {
                // Runs on every exit path, so the temp copy of the upload does not outlive the
                // call.
                if (tmpFile != null && File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }
            return imports;
        }

        /// <summary>
        /// Gives the column order used by ExportDevices. Import matches columns by these names, so
        /// a file with reordered or missing columns still parses.
        /// </summary>
        readonly string[] _importExportHeader = new string[] { "Name", "IP", "ApplicationProfile", "DeviceType", "DeviceGroup", "Properties", "InheritPropertyFromGroup", "SerialNumber", "Username", "Password" };

        /// <summary>
        /// Builds the whole CSV in memory, with devices sorted by name ascending, and returns it as
        /// a BufferedFile.
        /// </summary>
        public BufferedFile ExportDevices(DeviceSearchCriteria exportCriteria)
        {
            var appProfilesCache = new ConcurrentBag<ApplicationProfile>();
            var groupCache = new ConcurrentBag<DeviceGroup>();
            var deviceTypeCache = new ConcurrentBag<DeviceType>();
            var exportFile = new BufferedFile();
            // The 256000 is only the starting capacity in bytes; the MemoryStream grows as needed.
            using (var memStream = new MemoryStream(256000))
            {
                using (var csvWriter = new Kent.Boogaart.KBCsv.CsvWriter(memStream))
                {
                    csvWriter.WriteRecord(_importExportHeader);
                    var sortOptions = new DeviceSortOptions { SortProperty = DeviceSortProperties.Name, SortOrder = QuaveVio.DeviceManagement.Contracts.SortOrder.Ascending };
                    // Device properties are asked for, but groups are not; a parent group is
                    // fetched on its own below through the id-keyed group cache.
                    var queryOptions = new DeviceQueryOptions { IncludeDeviceProperties = true, IncludeGroups = false };
                    var devices = _repository.SearchDevices(exportCriteria, sortOptions, queryOptions);
                    if (devices != null && devices.TotalItems > 0)
                    {
                        var totalDevices = devices.Items.Count();
                        for (var i = 0; i < totalDevices; i++)
                        {
                            var device = devices.Items[i];
                            var appProfile = GetCachedApplicationProfile(appProfilesCache, null, device.ApplicationProfileId);
                            var groupName = "";
                            if (device.ParentId > 0)
                            {
                                var group = GetCachedDeviceGroup(groupCache, null, null, device.ParentId);
                                if (group != null)
                                {
                                    groupName = group.Name;
                                    // For an inheriting device, the row shows the group's
                                    // username, password and properties instead of the device's
                                    // own. What is exported is therefore the effective
                                    // configuration.
                                    if (device.InheritProperties)
                                    {
                                        device.Username = group.Username;
                                        device.Password = group.Password;
                                        device.Properties = group.Properties;
                                    }
                                }
                            }

                            var devType = GetCachedDeviceType(deviceTypeCache, device.DeviceTypeId);
                            var deviceProps = device.Properties;
                            DeviceManager.LookupPropertyDefinitions(ref deviceProps, devType.Properties);
                            DeviceManager.DecryptMaskedProperties(ref deviceProps);
                            device.Properties = deviceProps;
                            // Only properties whose definition scope is Editable are written.
                            // LookupPropertyDefinitions runs first so each property has a
                            // Definition to test.
                            var exportProperties = device.Properties.Where(w => w.Definition.Scope == ScopeType.Editable);

                            csvWriter.WriteRecord(new string[] { device.Name, device.Address, 
                                    appProfile.Name,devType.Name, groupName, BuildPropertyList(exportProperties),
                                    device.InheritProperties.ToString(),
                                    device.SerialNumber,
                                    device.Username, DeviceManager.Decrypt(device.Password) });
                        }
                    }
                }
                // Read after the writer's using block ends so its buffered output has been
                // flushed; MemoryStream.ToArray still works once the stream is closed.
                exportFile.Data = memStream.ToArray();
            }
            return exportFile;
        }
        /// <summary>
        /// Looks up by name and profile when both are given, as import does, and otherwise by id,
        /// as export does. On a miss it queries the repository and caches only a non-null result.
        /// Two workers that miss at the same moment may both add the group; lookups simply take the
        /// first match.
        /// </summary>
        DeviceGroup GetCachedDeviceGroup(ConcurrentBag<DeviceGroup> cache, string groupName, int? applicationProfileId, int? groupId)
        {
            DeviceGroup group = null;
            if (!String.IsNullOrEmpty(groupName) && applicationProfileId.HasValue)
            {
                group = cache.FirstOrDefault(g => g.Name == groupName && g.ApplicationProfileId == applicationProfileId);
            }
            else if (groupId.HasValue)
            {
                group = cache.FirstOrDefault(g => g.Id == groupId.Value);
            }
            if (group == null)
            {
                group = GetDeviceGroup(groupName, applicationProfileId, groupId);
                if (group != null)
                {
                    cache.Add(group);
                }
            }
            return group;
        }
        /// <summary>
        /// Searches for an exact name match, or by id, then reloads the first hit through the
        /// repository's GetDeviceGroup. Returns null when nothing matches.
        /// </summary>
        DeviceGroup GetDeviceGroup(string groupName, int? applicationProfileId, int? groupId)
        {
            var deviceGroup = _repository.SearchDeviceGroups(new DeviceGroupSearchCriteria
            {
                DeviceGroupId = groupId,
                DeviceGroupName = groupName,
                ApplicationProfileId = applicationProfileId,
                DeviceGroupNameMatch = StringMatchType.Equals
            }, null, null);
            if (deviceGroup.Items.Count() > 0)
            {
                var groupInfo = deviceGroup.Items[0];
                return _repository.GetDeviceGroup(groupInfo.Id, true, true);
            }
            return null;
        }

        /// <summary>
        /// The name wins over the id when both are given. A miss never caches null, because
        /// GetApplicationProfile throws when nothing is found.
        /// </summary>
        ApplicationProfile GetCachedApplicationProfile(ConcurrentBag<ApplicationProfile> cache, string applicationProfileName, int? applicationProfileId)
        {
            ApplicationProfile appProfile = null;
            if (!String.IsNullOrEmpty(applicationProfileName))
            {
                appProfile = cache.FirstOrDefault(p => p.Name == applicationProfileName);
            }
            else if (applicationProfileId.HasValue)
            {
                appProfile = cache.FirstOrDefault(p => p.Id == applicationProfileId.Value);
            }
            if (appProfile == null)
            {
                appProfile = GetApplicationProfile(applicationProfileName, applicationProfileId);
                cache.Add(appProfile);
            }
            return appProfile;
        }

        /// <summary>
        /// Uses the first result when several match. The not-found message is formatted with the
        /// name, which is null for id lookups.
        /// </summary>
        ApplicationProfile GetApplicationProfile(string applicationProfileName, int? applicationProfileId)
        {
            var appProfiles = _deviceManager.SearchApplicationProfiles(new ApplicationProfileSearchCriteria
            {
                ApplicationProfileId = applicationProfileId,
                ApplicationProfileName = applicationProfileName,
                ApplicationProfileNameMatch = StringMatchType.Equals
            }, null, null);
            if (appProfiles.Items.Count() < 1)
            {
                throw new ObjectNotFoundException(String.Format(Strings.ApplicationProfileNotFoundMessage, applicationProfileName));
            }
            return appProfiles.Items[0];
        }

        /// <summary>
        /// Export-only cache keyed by id; GetDeviceType throws on an unknown id, so null is never
        /// added.
        /// </summary>
        DeviceType GetCachedDeviceType(ConcurrentBag<DeviceType> cache, int deviceTypeId)
        {
            var deviceType = cache.FirstOrDefault(dt => dt.Id == deviceTypeId);
            if (deviceType == null)
            {
                deviceType = GetDeviceType(deviceTypeId);
                cache.Add(deviceType);
            }
            return deviceType;
        }

        DeviceType GetDeviceType(int deviceTypeId)
        {
            var devType = _repository.GetDeviceType(deviceTypeId);
            if (devType == null)
            {
                throw new ObjectNotFoundException(String.Format(Strings.DeviceTypeNotFoundMessage, deviceTypeId));
            }
            return devType;
        }

        /// <summary>
        /// Imports devices reported by an OM server, one at a time on the calling thread. It
        /// returns an empty list when no server address is given or when the device type's
        /// Organization matches no MFDType name.
        /// </summary>
        public List<ImportStatus> ImportDevices(DeviceType deviceType, int applicationProfileId, string omServerAddress = "", int deviceGroupId = 0)
        {
            var imports = new List<ImportStatus>();
            List<OMDevice> omDevices = null;
            if (!String.IsNullOrEmpty(omServerAddress))
            {
                var mfdtype = QuaveVioOMInterface.MFDType.Unknown;
                var types = Enum.GetValues(typeof(QuaveVioOMInterface.MFDType));
                var found = false;
                // Takes the first enum name, in declaration order, that the Organization string
                // starts with; the comparison counts case.
                foreach (var type in types)
                {
                    if (deviceType.Organization.StartsWith(type.ToString()))
                    {
                        mfdtype = (QuaveVioOMInterface.MFDType)type;
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    var omInterface = new QuaveVioOMInterface(omServerAddress, QuaveVioOMInterface.BindingType.BasicHttps);
                    try
                    {
                        // A failure return code is logged and raised as
                        // ServiceNotAvailableException. The catch below then lets "External
                        // Service Policy" decide whether to rethrow. If it does not, omDevices may
                        // still be null, and the loop gets an empty list instead.
                        if (omInterface.GetDevices(mfdtype, ref omDevices) == QuaveVioOMInterface.ReturnCode.COMN_Failure)
                        {
                            var msg = Strings.OMContactErrorMessage;
                            _logger.Log(msg, TraceEventType.Error | TraceEventType.Information, new string[] { });
                            throw new ServiceNotAvailableException(msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionPolicy.HandleException(ex, "External Service Policy"))
                        {
                            throw;
                        }
                    }

                    foreach (var sourceDevice in omDevices ?? new List<OMDevice>())
                    {
                        var importStatus = new ImportStatus { ErrorMessage = "", Succeeded = false };

                        try
                        {
                            // A positive deviceGroupId makes the device a child of that group and
                            // turns on inheritance; zero leaves it ungrouped and not inheriting.
                            var newDevice = new Device
                            {
                                Id = 0,
                                Name = sourceDevice.DeviceName,
                                Address = sourceDevice.IPAddress,
                                SerialNumber = sourceDevice.SerialNumber,
                                ApplicationProfileId = applicationProfileId,
                                DeviceTypeId = deviceType.Id,
                                InheritProperties = (deviceGroupId > 0),
                                ParentId = ((deviceGroupId > 0) ? deviceGroupId : 0),
                            };
                            // Set before AddDevice so a failed row still reports what was
                            // attempted. On success it is replaced with the stored device from
                            // GetDevice.
                            importStatus.Device = newDevice;
                            newDevice.Id = _deviceManager.AddDevice(newDevice);
                            importStatus.Device = _deviceManager.GetDevice(newDevice.Id);
                            importStatus.Succeeded = true;
                        }
                        catch (ValidationException ve)
                        {
                            importStatus.ErrorMessage += ve.Message;
                            importStatus.Succeeded = false;
                            ExceptionPolicy.HandleException(ve, "Import Policy");
                        }
                        catch (DeviceTakenException dte)
                        {
                            importStatus.ErrorMessage += String.Format(Strings.DeviceTakenMessage, sourceDevice.IPAddress);
                            importStatus.Succeeded = false;
                            ExceptionPolicy.HandleException(dte, "Import Policy");
                        }
                        catch (Exception ex)
                        {
                            importStatus.ErrorMessage += Strings.ImportErrorMessage;
                            importStatus.Succeeded = false;
                            ExceptionPolicy.HandleException(ex, "Import Policy");
                        }
                        finally
                        {
                            imports.Add(importStatus);
                        }
                    }
                }
            }

            return imports;
        }

        /// <summary>
        /// Writes name=value pairs joined by '~' and trims the trailing separator, so two
        /// properties give "A=1~B=2" and none gives "". Values that contain '~' or '=' will not
        /// split back the same way on import.
        /// </summary>
        string BuildPropertyList(IEnumerable<IProperty> properties)
        {
            var sb = new StringBuilder(128);
            foreach (var prop in properties)
            {
                sb.AppendFormat("{0}={1}~", prop.Name, prop.Value);
            }
            return sb.ToString().TrimEnd('~');
        }

        /// <summary>
        /// Maps each CSV row to an ImportDeviceModel by column name. A column missing from the
        /// header gives "" for that field, except InheritPropertyFromGroup, which defaults to "N"
        /// and is the only value not trimmed.
        /// </summary>
        List<ImportDeviceModel> ParseFile(string filePath)
        {
            var devices = new List<ImportDeviceModel>();
            using (var csvReader = new Kent.Boogaart.KBCsv.CsvReader(filePath))
            {
                var header = csvReader.ReadHeaderRecord();
                // A file with no header columns is rejected outright, before any row is read.
                if (!header.Any())
                {
                    throw new DeviceManagementException(Strings.ImportHeaderErrorMessage);
                }
                while (csvReader.HasMoreRecords)
                {
                    var record = csvReader.ReadDataRecord();
                    var importDevice = new ImportDeviceModel
                    {
                        IP = header.Contains("IP") ? record["IP"].Trim() : "",
                        Name = header.Contains("Name") ? record["Name"].Trim() : "",
                        ApplicationProfile = header.Contains("ApplicationProfile") ? record["ApplicationProfile"].Trim() : "",
                        DeviceGroup = header.Contains("DeviceGroup") ? record["DeviceGroup"].Trim() : "",
                        Properties = header.Contains("Properties") ? record["Properties"].Trim() : "",
                        InheritPropertyFromGroup = header.Contains("InheritPropertyFromGroup") ? record["InheritPropertyFromGroup"] : "N",
                        Username = header.Contains("Username") ? record["Username"].Trim() : "",
                        Password = header.Contains("Password") ? record["Password"].Trim() : "",
                        SerialNumber = header.Contains("SerialNumber") ? record["SerialNumber"].Trim() : "",
                    };
                    devices.Add(importDevice);
                }
            }
            return devices;
        }
    }
    /// <summary>
    /// Carries one parsed CSV row as raw strings; checks and lookups happen later, in
    /// ImportDevices.
    /// </summary>
    class ImportDeviceModel
    {
        /// <summary>
        /// Starts every field at "" so a model that is never fully filled still has no null strings
        /// for the Trim and StartsWith calls in ImportDevices.
        /// </summary>
        internal ImportDeviceModel()
        {
            this.Name = "";
            this.IP = "";
            this.ApplicationProfile = "";
            this.DeviceGroup = "";
            this.InheritPropertyFromGroup = "";
            this.Properties = "";
            this.Username = "";
            this.Password = "";
            this.SerialNumber = "";
        }
        internal string Name { get; set; }
        internal string IP { get; set; }
        internal string ApplicationProfile { get; set; }
        internal string DeviceGroup { get; set; }
        internal string Properties { get; set; }
        internal string InheritPropertyFromGroup { get; set; }
        internal string Username { get; set; }
        internal string Password { get; set; }
        internal string SerialNumber { get; set; }
    }
}
