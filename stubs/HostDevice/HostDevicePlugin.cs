// Stand-in device-type plug-in: its devices are plain network hosts. It drives no hardware; its
// status check and actions work from the device's own address and properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Resources;
using System.Text;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;

namespace QuaveVio.DeviceManagement.Plugins.Host
{
    public class HostDevicePlugin : IHaveFileManagementEvents, IHavePropertyChangeEvents, IHaveDeleteEvents, IHaveSaveEvents, IHaveDownloadableContent
    {
        private static readonly ResourceManager resources = new ResourceManager("HostDevice.Resources.Strings", typeof(HostDevicePlugin).Assembly);

        public HostDevicePlugin()
        {
            Name = "HostDevice";
            Organization = "Generic network hosts";
            Properties = new List<IPropertyDefinition>
            {
                new PropertyDefinition { Name = "Protocol", Scope = ScopeType.Editable, UIHint = UIHintType.SelectList, DefaultValue = "ssh", HasChangeEvent = true,
                    SelectOptions = new List<SelectOption> { new SelectOption { Name = "ssh" }, new SelectOption { Name = "telnet" } } },
                new PropertyDefinition { Name = "Port", Scope = ScopeType.Editable, DataType = DataType.Integer, DefaultValue = "22", Required = true },
                new PropertyDefinition { Name = "AdminPassword", Scope = ScopeType.Editable, UIHint = UIHintType.MaskedTextbox },
                new PropertyDefinition { Name = "Locked", Scope = ScopeType.Editable, DataType = DataType.Boolean, UIHint = UIHintType.Checkbox, DefaultValue = "false" },
                new PropertyDefinition { Name = "ConfigFile", Scope = ScopeType.Editable, UIHint = UIHintType.SelectList },
                new PropertyDefinition { Name = "LastSeen", Scope = ScopeType.Internal },
            };
            Actions = new List<IDeviceAction> { new DeviceAction { Name = "Ping" }, new DeviceAction { Name = "Touch" } };
            ApplicationDefinition = new ApplicationProfileType
            {
                Name = "HostProfile",
                Properties = new List<IPropertyDefinition> { new PropertyDefinition { Name = "Site", Scope = ScopeType.Editable } }
            };
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Organization { get; set; }
        public bool Enabled { get; set; }
        public DateTime Timestamp { get; set; }
        public IEnumerable<IPropertyDefinition> Properties { get; set; }
        public IEnumerable<IDeviceAction> Actions { get; set; }
        public IApplicationProfileType ApplicationDefinition { get; set; }

        public ResourceManager Resources
        {
            get { return resources; }
        }

        public string AllowedExtensions
        {
            get { return ".txt,.cfg"; }
        }

        public long MaximumFileSize
        {
            get { return 1024 * 1024; }
        }

        /// <summary>The status check when context.Action is null, else the action of that name.</summary>
        public void PerformAction(IActionContext context)
        {
            context.ProgressPercentage = 10;
            var address = Resolve(context.Device.Address);
            if (context.Action == null)
            {
                var status = new DeviceStatus { Code = address == null ? 1 : 0, Success = address != null };
                status.Message = address == null ? "unresolved " + context.Device.Address : "reachable " + address;
                status.AdditionalInformation["MessageInsertions"] = context.Device.Address;
                context.DeviceStatus = status;
                context.ReturnCode = status.Code;
            }
            else if (context.Action.Name == "Ping")
            {
                context.ReturnCode = address == null ? 1 : 0;
                context.Message = address == null ? "The address does not resolve." : address.ToString();
            }
            else if (context.Action.Name == "Touch")
            {
                context.Result = new ActionResult
                {
                    UpdatedProperties = new List<IProperty> { new Property { Name = "LastSeen", Value = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) } }
                };
                context.ReturnCode = 0;
            }
            else
            {
                throw new InvalidOperationException("Unknown action " + context.Action.Name + ".");
            }
        }

        private static IPAddress Resolve(string address)
        {
            IPAddress ip;
            if (IPAddress.TryParse(address, out ip))
            {
                return ip;
            }
            try
            {
                return Dns.GetHostAddresses(address).FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Offers the uploaded files as the choices of the ConfigFile property.</summary>
        public List<IPropertyDefinition> ProcessPropertyDefinitions(List<IFolderItem> folderItems, List<IPropertyDefinition> propertyDefinitions)
        {
            var configFile = propertyDefinitions.FirstOrDefault(p => p.Name == "ConfigFile");
            if (configFile != null)
            {
                configFile.SelectOptions = folderItems.Where(i => !i.IsFolder).Select(i => new SelectOption { Name = i.Name, DisplayName = i.Name }).ToList();
            }
            return propertyDefinitions;
        }

        /// <summary>Folders, and the files whose extension is allowed.</summary>
        public List<IFolderItem> ProcessFolderItems(List<IFolderItem> folderItems)
        {
            return folderItems.Where(i => i.IsFolder || IsAllowed(i.Name)).ToList();
        }

        private bool IsAllowed(string fileName)
        {
            return AllowedExtensions.Split(',').Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);
        }

        public void OnBeforeDeleteFolderItem(IFolderItem item)
        {
        }

        public void OnBeforeRenameFolderItem(IFolderItem item, string newName)
        {
            if (!item.IsFolder && !IsAllowed(newName))
            {
                throw new ValidationException("Files may only have the extensions " + AllowedExtensions + ".");
            }
        }

        public void OnAfterUploadFolderItem(IFolderItem item)
        {
            if (!item.IsFolder && (!IsAllowed(item.Name) || item.Size > MaximumFileSize))
            {
                File.Delete(item.FullPath);
                throw new ValidationException("The file " + item.Name + " is not allowed.");
            }
        }

        /// <summary>A change of Protocol sets Port to the protocol's port; each property gets its definition.</summary>
        private List<IProperty> ApplyProtocol(IEnumerable<IProperty> properties, string changedProperty)
        {
            var list = (properties ?? new IProperty[0]).ToList();
            var protocol = list.FirstOrDefault(p => p.Name == "Protocol");
            var port = list.FirstOrDefault(p => p.Name == "Port");
            if (protocol != null && (changedProperty == "Protocol" || (port != null && string.IsNullOrEmpty(port.Value))))
            {
                if (port == null)
                {
                    list.Add(port = new Property { Name = "Port" });
                }
                port.Value = protocol.Value == "telnet" ? "23" : "22";
            }
            return WithDefinitions(list, Properties);
        }

        /// <summary>Each property without a definition gets the one of its name, if there is one.</summary>
        private static List<IProperty> WithDefinitions(IEnumerable<IProperty> properties, IEnumerable<IPropertyDefinition> definitions)
        {
            var list = (properties ?? new IProperty[0]).ToList();
            foreach (var property in list.Where(p => p.Definition == null))
            {
                property.Definition = definitions.FirstOrDefault(d => d.Name == property.Name);
            }
            return list;
        }

        /// <summary>Each profile property gets its definition; one the profile type does not define is refused.</summary>
        private List<IProperty> WithProfileDefinitions(ApplicationProfile appProfile)
        {
            var list = WithDefinitions(appProfile.Properties, ApplicationDefinition.Properties);
            var undefined = list.FirstOrDefault(p => p.Definition == null);
            if (undefined != null)
            {
                throw new PluginValidationException("The property " + undefined.Name + " is not defined.");
            }
            return list;
        }

        public List<IProperty> OnDevicePropertyChange(Device device, ApplicationProfile appProfile, string changedProperty)
        {
            return ApplyProtocol(device.Properties, changedProperty);
        }

        public List<IProperty> OnDeviceGroupPropertyChange(DeviceGroup deviceGroup, IApplicationProfile appProfile, string changedProperty)
        {
            return ApplyProtocol(deviceGroup.Properties, changedProperty);
        }

        public List<IProperty> OnApplicationProfilePropertyChange(ApplicationProfile appProfile, string changedProperty)
        {
            return WithProfileDefinitions(appProfile);
        }

        public List<IProperty> OnBeforeValidateDeviceProperties(Device device, ApplicationProfile appProfile)
        {
            return ApplyProtocol(device.Properties, null);
        }

        public List<IProperty> OnBeforeValidateDeviceGroupProperties(DeviceGroup deviceGroup, ApplicationProfile appProfile)
        {
            return ApplyProtocol(deviceGroup.Properties, null);
        }

        public List<IProperty> OnBeforeValidateApplicationProfileProperties(ApplicationProfile appProfile)
        {
            return WithProfileDefinitions(appProfile);
        }

        public List<IProperty> OnEditDevice(Device device, ApplicationProfile appProfile)
        {
            return ApplyProtocol(device.Properties, null);
        }

        public List<IProperty> OnEditDeviceGroup(DeviceGroup deviceGroup, ApplicationProfile appProfile)
        {
            return ApplyProtocol(deviceGroup.Properties, null);
        }

        public List<IProperty> OnEditApplicationProfile(ApplicationProfile appProfile)
        {
            return WithProfileDefinitions(appProfile);
        }

        /// <summary>A device whose Locked property is true is kept.</summary>
        public void OnBeforeDeleteDevice(Device device)
        {
            var locked = device.Properties.FirstOrDefault(p => p.Name == "Locked");
            if (locked != null && string.Equals(locked.Value, "true", StringComparison.OrdinalIgnoreCase))
            {
                throw new PluginException("The device " + device.Name + " is locked.");
            }
        }

        /// <summary>Trims the values that were saved.</summary>
        public IEnumerable<IProperty> OnAfterSave(Device device, ApplicationProfile appProfile)
        {
            foreach (var property in device.Properties.Where(p => p.Value != null))
            {
                property.Value = property.Value.Trim();
            }
            return device.Properties;
        }

        /// <summary>A text summary of the device.</summary>
        public Stream GetContent(Device device, ApplicationProfile appProfile, string jsonParameter, out string fileName, out string contentType)
        {
            var text = new StringBuilder();
            text.AppendLine(device.Name).AppendLine(device.Address);
            foreach (var property in device.Properties)
            {
                text.AppendLine(property.Name + "=" + property.Value);
            }
            fileName = device.Name + ".txt";
            contentType = "text/plain";
            return new MemoryStream(Encoding.UTF8.GetBytes(text.ToString()));
        }

        public void Dispose()
        {
        }
    }
}
