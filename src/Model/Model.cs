/*
 * Holds the concrete classes behind the contracts, records for jobs, logs, files, versions and
 * translations, and the exception types. Most classes are plain property bags. The logic lives in
 * DeviceType's copy constructor, ApplicationProfile.GetApplicationProfileTypeId, and
 * DeviceGroup.MergePropertiesWithDevices with the ModelExtensions helper it calls. Collection
 * properties start as empty lists, so a new object enumerates them as empty rather than null,
 * though a setter can still assign null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveVio.DeviceManagement.Contracts;

namespace QuaveVio.DeviceManagement.Model
{
    public class SelectOption : ISelectOption
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    public class PropertyDefinition : IPropertyDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public UIHintType UIHint { get; set; }
        public ScopeType Scope { get; set; }
        public DataType DataType { get; set; }
        public string DefaultValue { get; set; }
        public bool Required { get; set; }
        /// <summary>
        /// A new definition is enabled; Required, Hidden, HasChangeEvent and MultiSelect start
        /// false.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public bool Hidden { get; set; }
        public bool HasChangeEvent { get; set; }
        public bool MultiSelect { get; set; }
        /// <summary>
        /// Both option lists start empty, so a definition without options enumerates as empty
        /// rather than null.
        /// </summary>
        public IList<SelectOption> SelectOptions { get; set; } = new List<SelectOption>();
        public IList<string> Options { get; set; } = new List<string>();
    }

    public class Property : IProperty
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public IPropertyDefinition Definition { get; set; }
    }

    public class DeviceAction : IDeviceAction
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class DeviceType : IDeviceType
    {
        /// <summary>
        /// Needed beside the copy constructor; it leaves Properties and Actions as the empty lists
        /// from their initializers and Enabled false.
        /// </summary>
        public DeviceType() { }

        /// <summary>Copies a plug-in's definition; the lists are new, their items are shared.</summary>
        public DeviceType(IDeviceType source)
        {
            Id = source.Id;
            Name = source.Name;
            Organization = source.Organization;
            Enabled = source.Enabled;
            Timestamp = source.Timestamp;
            // A null Properties or Actions on the source becomes an empty list, so the copy never
            // holds null there.
            Properties = new List<IPropertyDefinition>(source.Properties ?? new IPropertyDefinition[0]);
            Actions = new List<IDeviceAction>(source.Actions ?? new IDeviceAction[0]);
            // Assigned by reference, so the copy and the source point to one application profile
            // type.
            ApplicationDefinition = source.ApplicationDefinition;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Organization { get; set; }
        public bool Enabled { get; set; }
        public DateTime Timestamp { get; set; }
        public IEnumerable<IPropertyDefinition> Properties { get; set; } = new List<IPropertyDefinition>();
        public IEnumerable<IDeviceAction> Actions { get; set; } = new List<IDeviceAction>();
        public IApplicationProfileType ApplicationDefinition { get; set; }
    }

    public class ApplicationProfileType : IApplicationProfileType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int DeviceTypeId { get; set; }
        public DateTime Timestamp { get; set; }
        public IDeviceType DeviceType { get; set; }
        public IEnumerable<IPropertyDefinition> Properties { get; set; } = new List<IPropertyDefinition>();
    }

    public class ApplicationProfile : IApplicationProfile
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ApplicationProfileTypeId { get; set; }
        public ApplicationProfileType ProfileType { get; set; }
        public DateTime Timestamp { get; set; }
        public IEnumerable<IProperty> Properties { get; set; } = new List<IProperty>();

        /// <summary>
        /// Prefers the loaded ProfileType: with ProfileType.Id 7 and ApplicationProfileTypeId 3 it
        /// returns 7, and with ProfileType null it returns 3.
        /// </summary>
        public int GetApplicationProfileTypeId()
        {
            return ProfileType != null ? ProfileType.Id : ApplicationProfileTypeId;
        }
    }

    public class Device : IDevice
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// SerialNumber is not part of IDevice, so code holding only an IDevice cannot reach it.
        /// </summary>
        public string SerialNumber { get; set; }
        public int DeviceTypeId { get; set; }
        public int ApplicationProfileId { get; set; }
        public int? ParentId { get; set; }
        public bool InheritProperties { get; set; }
        public bool MaintainsState { get; set; }
        public DateTime Timestamp { get; set; }
        public IEnumerable<IProperty> Properties { get; set; } = new List<IProperty>();
    }

    public class DeviceGroup : IDeviceGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int DeviceTypeId { get; set; }
        public int ApplicationProfileId { get; set; }
        /// <summary>
        /// Username and Password are not part of IDeviceGroup.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }
        public DateTime Timestamp { get; set; }
        public IEnumerable<IProperty> Properties { get; set; } = new List<IProperty>();
        public IEnumerable<IDevice> Devices { get; set; } = new List<IDevice>();

        /// <summary>Gives each member device that inherits the group's properties.</summary>
        public void MergePropertiesWithDevices(PropertyMergeOptions options)
        {
            // Devices whose InheritProperties is false keep their properties untouched. Each
            // inheriting device gets a new list, but properties matched by name are edited in
            // place, so any other holder of those objects sees the new values.
            foreach (var device in Devices.Where(d => d.InheritProperties))
                device.Properties = device.Properties.MergeProperties(Properties, options);
        }
    }

    public class DeviceConfiguration : IDeviceConfiguration
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// Type says whether the record stands for a Device or a Group.
        /// </summary>
        public ConfigurationType Type { get; set; }
        public int DeviceTypeId { get; set; }
        public int ApplicationProfileId { get; set; }
        public int? ParentId { get; set; }
    }

    /// <summary>
    /// DeviceId, ActionId, GroupId, ReturnCode and Completed are nullable, so an entry can leave
    /// any of them unset.
    /// </summary>
    public class LogEntry
    {
        public Guid JobId { get; set; }
        public int? DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string Address { get; set; }
        public int? ActionId { get; set; }
        public string ActionName { get; set; }
        public int? GroupId { get; set; }
        public JobStatusCode Status { get; set; }
        public int? ReturnCode { get; set; }
        public string Message { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Completed { get; set; }
    }

    /// <summary>
    /// Adds ProgressPercentage, which IActionContext also carries, to a log entry.
    /// </summary>
    public class Job : LogEntry
    {
        public int ProgressPercentage { get; set; }
    }

    public class DeviceStatus : IDeviceStatus
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
        public Dictionary<string, string> AdditionalInformation { get; set; } = new Dictionary<string, string>();
    }

    public class ActionResult : IActionResult
    {
        /// <summary>
        /// No initializer, so UpdatedProperties is null until an action sets it.
        /// </summary>
        public IEnumerable<IProperty> UpdatedProperties { get; set; }
    }

    /// <summary>
    /// Unlike IActionContext, JobId and Device have public setters here, so whoever builds a
    /// context can fill them in.
    /// </summary>
    public class ActionContext : IActionContext
    {
        public Guid JobId { get; set; }
        public JobStatusCode JobStatus { get; set; }
        public int? ReturnCode { get; set; }
        public IDeviceAction Action { get; set; }
        public IDevice Device { get; set; }
        public IApplicationProfile ApplicationProfile { get; set; }
        public IActionResult Result { get; set; }
        public int ProgressPercentage { get; set; }
        public string Message { get; set; }
        public IDeviceStatus DeviceStatus { get; set; }
    }

    /// <summary>What a caller queues: the action, its device and profile, and the callbacks.</summary>
    public class ActionQueueStart : ActionContext
    {
        /// <summary>
        /// Each instance gets a fresh JobId; JobStatus starts at Queued, the enum's zero value, and
        /// ReturnCode at null.
        /// </summary>
        public ActionQueueStart()
        {
            JobId = Guid.NewGuid();
        }

        /// <summary>
        /// Both callbacks may be left null. ActionProcessor calls the status one at Running and at
        /// Completed, and calls the progress one once, at 100 percent, after PerformAction returns.
        /// </summary>
        public Action<IActionContext> StatusUpdateCallback { get; set; }
        public Action<IActionContext> ProgressUpdateCallback { get; set; }
    }

    public class StringTranslation
    {
        public int ObjectId { get; set; }
        public string ObjectType { get; set; }
        public string CultureCode { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }

    public class ImportStatus
    {
        public bool Succeeded { get; set; }
        public string ErrorMessage { get; set; }
        public Device Device { get; set; }
    }

    public class BufferedFile
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }

    public class DeviceTypeIcon
    {
        public string DeviceTypeName { get; set; }
        public byte[] IconData { get; set; }
    }

    public class PluginVersion
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
    }

    public class VersionInfo
    {
        public string ServiceVersion { get; set; }
        public string ReleaseVersion { get; set; }
        public List<PluginVersion> PluginVersions { get; set; } = new List<PluginVersion>();
    }

    public class FolderItem : IFolderItem
    {
        public FolderItem() { }

        /// <summary>
        /// item must not be null; the result is a settable FolderItem with the same five values.
        /// </summary>
        public FolderItem(IFolderItem item)
        {
            Name = item.Name;
            FullPath = item.FullPath;
            IsFolder = item.IsFolder;
            Size = item.Size;
            DateModified = item.DateModified;
        }

        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
        public DateTime DateModified { get; set; }
    }

    public class FileConstraint
    {
        public string AllowedExtensions { get; set; }
        public long MaximumFileSize { get; set; }
    }

    public static class ModelExtensions
    {
        /// <summary>
        /// Id stays 0 and Value starts as the definition's DefaultValue; the definition object
        /// itself is linked, not copied.
        /// </summary>
        public static Property ToProperty(this IPropertyDefinition definition)
        {
            return new Property { Name = definition.Name, Value = definition.DefaultValue, Definition = definition };
        }

        /// <summary>
        /// Merges other into properties by name; a property that properties lacks is added. For one
        /// that both hold, SourceValues takes the other value, ApplyGroupProperties and
        /// DevicePropertyCascade take it unless it is Internal, ApplyMissingCascadedProperties keeps
        /// the own value.
        /// </summary>
        public static IEnumerable<IProperty> MergeProperties(this IEnumerable<IProperty> properties, IEnumerable<IProperty> other, PropertyMergeOptions options = PropertyMergeOptions.ApplyGroupProperties)
        {
            // ToList makes a new list over the same objects, so adding to it leaves the caller's
            // sequence alone, but the Value edits below reach the caller's properties. A null for
            // either input counts as empty.
            var result = (properties ?? new IProperty[0]).ToList();
            foreach (var source in other ?? new IProperty[0])
            {
                // Names match with ordinal, case-sensitive string equality, and only the first
                // match is updated.
                var target = result.FirstOrDefault(p => p.Name == source.Name);
                // A source property the result lacks is added as a new Property that shares the
                // source's Definition. Example: an own "Port"=80 against an Internal source
                // "Port"=8080 gives 8080 under SourceValues and keeps 80 under the other three
                // options. A source with a null Definition counts as not Internal.
                if (target == null)
                    result.Add(new Property { Id = source.Id, Name = source.Name, Value = source.Value, Definition = source.Definition });
                else if (options == PropertyMergeOptions.SourceValues
                    || (options != PropertyMergeOptions.ApplyMissingCascadedProperties && (source.Definition == null || source.Definition.Scope != ScopeType.Internal)))
                    target.Value = source.Value;
            }
            // A name that appears twice in other updates the entry added for its first copy. With
            // an empty own list and other holding "A"=1 then "A"=2, neither Internal, the result
            // is one "A" with 2, or with 1 under ApplyMissingCascadedProperties.
            return result;
        }
    }

    /// <summary>
    /// Every exception here derives from DeviceManagementException, so one catch on that type takes
    /// all of them; PluginValidationException is also a PluginException.
    /// </summary>
    public class ValidationException : DeviceManagementException
    {
        public ValidationException(string message) : base(message) { }
        public ValidationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ObjectNotFoundException : DeviceManagementException
    {
        public ObjectNotFoundException(string message) : base(message) { }
    }

    public class PluginException : DeviceManagementException
    {
        public PluginException(string message) : base(message) { }
        public PluginException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PluginValidationException : PluginException
    {
        public PluginValidationException(string message) : base(message) { }
    }
}

namespace QuaveVio.DeviceManagement
{
    /// <summary>
    /// Lives in the root namespace, outside Model, as the common base of the model's exceptions.
    /// </summary>
    public class DeviceManagementException : System.Exception
    {
        public DeviceManagementException() { }
        public DeviceManagementException(string message) : base(message) { }
        public DeviceManagementException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
