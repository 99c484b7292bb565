/*
 * Checks devices, groups and application profiles for required names and duplicates, and throws
 * ValidationException or DeviceTakenException on the first problem found. ValidateProperties
 * reconciles supplied property values with the enabled definitions of a type. It fills defaults,
 * rejects missing or malformed required values, and returns the list of properties to keep.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Services.Resources;

namespace QuaveVio.DeviceManagement.Services
{
    internal class Validator
    {
        public static void ValidateDevice(IDevice device)
        {
            if (string.IsNullOrEmpty(device.Name))
            {
                throw new ValidationException(Strings.DeviceNotFoundMessage);
            }

            // A device found by Util.DeviceExists is reported by address rather than by name.
            if (Util.DeviceExists(device, false))
            {
                throw new DeviceTakenException(string.Format(Strings.DeviceTakenMessage, device.Address));
            }
        }

        public static void ValidateDeviceGroup(IDeviceGroup group)
        {
            if (string.IsNullOrEmpty(group.Name))
            {
                throw new ValidationException(Strings.DeviceGroupNotFoundMessage);
            }

            if (Util.DeviceGroupExists(group))
            {
                throw new ValidationException(string.Format(Strings.DeviceGroupTakenMessage, group.Name));
            }
        }

        public static void ValidateApplicationProfile(IApplicationProfile applicationProfile)
        {
            // Only negative ids count as missing, so a type id of 0 passes.
            if (applicationProfile.GetApplicationProfileTypeId() < 0)
            {
                throw new ValidationException("Application profile type is required.");
            }

            if (string.IsNullOrEmpty(applicationProfile.Name))
            {
                throw new ValidationException("Application name is required.");
            }

            if (Util.ApplicationProfileExists(applicationProfile))
            {
                throw new ValidationException(string.Format(Strings.ApplicationTakenMessage, applicationProfile.Name));
            }
        }

        /// <summary>
        /// The result follows the order of the enabled definitions. Supplied properties whose name
        /// matches no enabled definition are dropped, and a definition with no supplied property
        /// gets a new property built from it. Each definition must be a PropertyDefinition, as the
        /// cast below requires. When a default fills an empty supplied value, the supplied property
        /// object itself is changed.
        /// </summary>
        public static List<IProperty> ValidateProperties(
            IEnumerable<IProperty> properties,
            IEnumerable<IPropertyDefinition> propertyDefinitions)
        {
            if (properties == null)
            {
                properties = new List<IProperty>();
            }
            var propertiesToCreate = new List<IProperty>();
            if (propertyDefinitions != null)
            {
                propertyDefinitions = propertyDefinitions.Where(d => d.Enabled);

                foreach (var propDef in propertyDefinitions)
                {
                    var prop = (PropertyDefinition) propDef;
                    // When several supplied properties share a name, only the first one is used.
                    var propertyForUpdate = properties.FirstOrDefault(p => p.Name == prop.Name);
                    if (propertyForUpdate == null)
                    {
                        var property = prop.ToProperty();
                        if (!string.IsNullOrEmpty(prop.DefaultValue))
                        {
                            property.Value = prop.DefaultValue;
                        }
                        // A required definition needs a non-empty default here, because the caller
                        // supplied no value to fall back on.
                        if (prop.Required && string.IsNullOrEmpty(prop.DefaultValue))
                        {
                            throw new ValidationException($"Property {prop.Name} is required and default value was not provided by device type.");
                        }
                        propertiesToCreate.Add(property);
                    }
                    else
                    {
                        var isValidValue = true;
                        if ((string.IsNullOrEmpty(propertyForUpdate.Value) && !string.IsNullOrEmpty(prop.DefaultValue)))
                        {
                            // Defaults fill an empty supplied value only for Shared or Overridable
                            // scope. For other scopes the value stays empty and fails the required
                            // check below if the property is required.
                            if (prop.Scope == ScopeType.Shared || prop.Scope == ScopeType.Overridable)
                            {
                                propertyForUpdate.Value = prop.DefaultValue;
                            }
                        }
                        if (prop.Required && string.IsNullOrEmpty(propertyForUpdate.Value))
                        {
                            throw new ValidationException($"The value for property {propertyForUpdate.Name} is required.");
                        }
                        // Only required properties are type-checked. For example, a required
                        // Integer property with value "abc" throws here, while an optional one is
                        // kept as it is.
                        if (prop.Required)
                        {
                            isValidValue = ValidatePropertyValue(propertyForUpdate, prop.DataType);
                        }
                        if (!isValidValue)
                        {
                            throw new ValidationException($"The value {propertyForUpdate.Value} for property {propertyForUpdate.Name} is not valid.");
                        }
                        propertiesToCreate.Add(propertyForUpdate);
                    }
                }
            }

            return propertiesToCreate;
        }

        /// <summary>
        /// Integer, Boolean and Decimal values must parse, and every other data type passes. Number
        /// parsing uses the current culture, so the decimal separator it expects depends on that
        /// culture. Bool accepts "true" or "false" in any letter case, but not "1", and a null
        /// value fails all three checks.
        /// </summary>
        public static bool ValidatePropertyValue(IProperty property, DataType dataType)
        {
            var isValid = true;
            switch (dataType)
            {
                case DataType.Integer:
                    int i;
                    isValid = int.TryParse(property.Value, out i);
                    break;
                case DataType.Boolean:
                    var b = false;
                    isValid = bool.TryParse(property.Value, out b);
                    break;
                case DataType.Decimal:
                    decimal d;
                    isValid = decimal.TryParse(property.Value, out d);
                    break;
                default:
                    isValid = true;
                    break;
            }                    
            return isValid;
        }
    }
}
