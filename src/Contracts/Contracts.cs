/*
 * Declares the contracts shared by the back end and device-type plug-ins. The enums cover property
 * scope, UI hints, data types, job states and merge modes. The interfaces cover devices, groups,
 * profiles, device types with their property definitions and actions, plug-ins, action contexts
 * and the action processor. A device type carries property definitions, and a device, group or
 * profile carries properties whose Definition points to one of them. IPlugin extends IDeviceType,
 * so a plug-in is itself the device type it serves, and an action runs by handing an
 * IActionContext to its PerformAction.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using QuaveVio.DeviceManagement.Model;

namespace QuaveVio.DeviceManagement.Contracts
{
    /// <summary>
    /// MergeProperties tests only Internal: an Internal source value does not overwrite an existing
    /// one under ApplyGroupProperties or DevicePropertyCascade.
    /// </summary>
    public enum ScopeType { None, Internal, Shared, Overridable, Editable }

    public enum UIHintType { Textbox, MaskedTextbox, SelectList, Checkbox }

    public enum DataType { String, Integer, Boolean, Decimal }

    /// <summary>
    /// A new ActionQueueStart starts at Queued, the enum's zero value; ActionProcessor sets Running
    /// before PerformAction and Completed after it, and sets neither InProcess nor Failed.
    /// </summary>
    public enum JobStatusCode { Queued, InProcess, Running, Completed, Failed }

    public enum ConfigurationType { Device, Group }

    public enum SortOrder { Ascending, Descending }

    public enum StringMatchType { Equals, Contains, ExactIgnoreCase, StartsWith }

    /// <summary>
    /// In MergeProperties, DevicePropertyCascade and ApplyGroupProperties behave the same;
    /// SourceValues always overwrites, and ApplyMissingCascadedProperties only adds.
    /// </summary>
    public enum PropertyMergeOptions { DevicePropertyCascade, ApplyGroupProperties, SourceValues, ApplyMissingCascadedProperties }

    public interface ISelectOption
    {
        string Name { get; set; }
        string DisplayName { get; set; }
    }

    public interface IPropertyDefinition
    {
        int Id { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        UIHintType UIHint { get; set; }
        ScopeType Scope { get; set; }
        DataType DataType { get; set; }
        string DefaultValue { get; set; }
        bool Required { get; set; }
        bool Enabled { get; set; }
        bool Hidden { get; set; }
        bool HasChangeEvent { get; set; }
        bool MultiSelect { get; set; }
        IList<SelectOption> SelectOptions { get; set; }
        IList<string> Options { get; set; }
    }

    public interface IProperty
    {
        int Id { get; set; }
        string Name { get; set; }
        string Value { get; set; }
        IPropertyDefinition Definition { get; set; }
    }

    public interface IDeviceAction
    {
        int Id { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        bool Enabled { get; set; }
    }

    public interface IDeviceConfiguration
    {
        int Id { get; set; }
        string Name { get; set; }
    }

    public interface IDevice : IDeviceConfiguration
    {
        string Address { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        int DeviceTypeId { get; set; }
        int ApplicationProfileId { get; set; }
        int? ParentId { get; set; }
        bool InheritProperties { get; set; }
        bool MaintainsState { get; set; }
        DateTime Timestamp { get; set; }
        IEnumerable<IProperty> Properties { get; set; }
    }

    public interface IDeviceGroup : IDeviceConfiguration
    {
        int DeviceTypeId { get; set; }
        int ApplicationProfileId { get; set; }
        IEnumerable<IProperty> Properties { get; set; }
    }

    public interface IApplicationProfile
    {
        int Id { get; set; }
        string Name { get; set; }
        IEnumerable<IProperty> Properties { get; set; }
        /// <summary>
        /// In ApplicationProfile this gives the loaded ProfileType's Id when present, else the
        /// stored ApplicationProfileTypeId.
        /// </summary>
        int GetApplicationProfileTypeId();
    }

    public interface IApplicationProfileType
    {
        int Id { get; set; }
        string Name { get; set; }
        int DeviceTypeId { get; set; }
        DateTime Timestamp { get; set; }
        IDeviceType DeviceType { get; set; }
        IEnumerable<IPropertyDefinition> Properties { get; set; }
    }

    public interface IDeviceType
    {
        int Id { get; set; }
        string Name { get; set; }
        string Organization { get; set; }
        bool Enabled { get; set; }
        DateTime Timestamp { get; set; }
        IEnumerable<IPropertyDefinition> Properties { get; set; }
        IEnumerable<IDeviceAction> Actions { get; set; }
        IApplicationProfileType ApplicationDefinition { get; set; }
    }

    /// <summary>A device-type plug-in: its definition, its resources and the actions it runs.</summary>
    public interface IPlugin : IDeviceType, IDisposable
    {
        ResourceManager Resources { get; }

        /// <summary>Runs context.Action on context.Device and fills the context with the outcome.</summary>
        void PerformAction(IActionContext context);
    }

    public interface IDeviceStatus
    {
        /// <summary>
        /// AdditionalInformation carries extra name-value pairs beside the code, message and
        /// success flag; DeviceStatus starts it as an empty dictionary.
        /// </summary>
        int Code { get; set; }
        string Message { get; set; }
        bool Success { get; set; }
        Dictionary<string, string> AdditionalInformation { get; set; }
    }

    public interface IActionResult
    {
        IEnumerable<IProperty> UpdatedProperties { get; set; }
    }

    public interface IActionContext
    {
        /// <summary>
        /// ActionContext gives JobId and Device setters; through this interface a plug-in can read
        /// them but not replace them.
        /// </summary>
        Guid JobId { get; }
        JobStatusCode JobStatus { get; set; }
        /// <summary>
        /// Null until set; ActionProcessor writes -100 here when an action throws.
        /// </summary>
        int? ReturnCode { get; set; }
        IDeviceAction Action { get; set; }
        IDevice Device { get; }
        IApplicationProfile ApplicationProfile { get; }
        IActionResult Result { get; set; }
        int ProgressPercentage { get; set; }
        string Message { get; set; }
        IDeviceStatus DeviceStatus { get; set; }
    }

    public interface IActionProcessorException
    {
        IActionContext ActionContext { get; }
    }

    /// <summary>
    /// In ActionProcessor, Initialize must come before Start, since Run looks plug-ins up in the
    /// list given there.
    /// </summary>
    public interface IActionProcessor
    {
        void Initialize(List<IDeviceType> plugins, Action<IActionProcessorException> unexpectedErrorHandler);
        void Enqueue(int priority, ActionQueueStart context);
        void Start();
        void Stop();
    }

    public interface IFolderItem
    {
        string Name { get; }
        string FullPath { get; }
        bool IsFolder { get; }
        long Size { get; }
        DateTime DateModified { get; }
    }
}
