/*
 * Declares optional interfaces that a device-type plug-in can implement on top of IPlugin, to take
 * part in file handling, property changes, deletes, saves and downloads. Each extends IPlugin, so
 * one plug-in class can implement any mix of them.
 */
using System.Collections.Generic;
using System.IO;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;

namespace QuaveVio.DeviceManagement.Plugins
{
    /// <summary>A plug-in whose device type keeps files under Plugins/&lt;name&gt;/.</summary>
    public interface IHaveFileManagementEvents : IPlugin
    {
        /// <summary>
        /// The same pair of values that FileConstraint holds, with the size as a long.
        /// </summary>
        string AllowedExtensions { get; }
        long MaximumFileSize { get; }
        /// <summary>
        /// Takes the folder's items along with the definitions and returns a list of definitions.
        /// </summary>
        List<IPropertyDefinition> ProcessPropertyDefinitions(List<IFolderItem> folderItems, List<IPropertyDefinition> propertyDefinitions);
        List<IFolderItem> ProcessFolderItems(List<IFolderItem> folderItems);
        void OnBeforeDeleteFolderItem(IFolderItem item);
        void OnBeforeRenameFolderItem(IFolderItem item, string newName);
        void OnAfterUploadFolderItem(IFolderItem item);
    }

    public interface IHavePropertyChangeEvents : IPlugin
    {
        List<IProperty> OnDevicePropertyChange(Device device, ApplicationProfile appProfile, string changedProperty);
        /// <summary>
        /// Takes the profile as IApplicationProfile, while the other hooks take the concrete
        /// ApplicationProfile.
        /// </summary>
        List<IProperty> OnDeviceGroupPropertyChange(DeviceGroup deviceGroup, IApplicationProfile appProfile, string changedProperty);
        List<IProperty> OnApplicationProfilePropertyChange(ApplicationProfile appProfile, string changedProperty);
        List<IProperty> OnBeforeValidateDeviceProperties(Device device, ApplicationProfile appProfile);
        List<IProperty> OnBeforeValidateDeviceGroupProperties(DeviceGroup deviceGroup, ApplicationProfile appProfile);
        List<IProperty> OnBeforeValidateApplicationProfileProperties(ApplicationProfile appProfile);
        List<IProperty> OnEditDevice(Device device, ApplicationProfile appProfile);
        List<IProperty> OnEditDeviceGroup(DeviceGroup deviceGroup, ApplicationProfile appProfile);
        List<IProperty> OnEditApplicationProfile(ApplicationProfile appProfile);
    }

    public interface IHaveDeleteEvents : IPlugin
    {
        void OnBeforeDeleteDevice(Device device);
    }

    public interface IHaveSaveEvents : IPlugin
    {
        IEnumerable<IProperty> OnAfterSave(Device device, ApplicationProfile appProfile);
    }

    public interface IHaveDownloadableContent : IPlugin
    {
        /// <summary>
        /// Returns the content as a Stream; by the rules of out parameters, every implementation
        /// must assign fileName and contentType before it returns normally.
        /// </summary>
        Stream GetContent(Device device, ApplicationProfile appProfile, string jsonParameter, out string fileName, out string contentType);
    }
}
