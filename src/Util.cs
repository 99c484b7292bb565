/*
 * Checks whether a device address, device group name or application profile name is already held
 * by another stored record, and turns plug-in return codes into localized status messages. Each
 * check resolves the data repository from the application container and searches by the candidate
 * value. A match counts as taken unless it is the caller's own saved record. DeviceExists can
 * first expand the address through ResolveAddress, which maps between IP addresses and DNS names.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using Microsoft.Practices.Unity;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Model.Search;
using QuaveVio.Framework.Contracts;
using QuaveVio.DeviceManagement.Repositories;
using System.Collections.ObjectModel;
using System.Linq;

namespace QuaveVio.DeviceManagement.Services
{
    internal class Util
    {
        /// <summary>
        /// Returns true when a stored device other than deviceToCheck has a matching address,
        /// compared exactly but ignoring case. With resolve set, the names from ResolveAddress
        /// replace the raw address, so the original text is not searched itself; if resolution
        /// yields no names, no search runs and the result is false.
        /// </summary>
        public static bool DeviceExists(IDevice deviceToCheck, bool resolve = false)
        {
            Collection<string> names = new Collection<string>();
            names.Add(deviceToCheck.Address);

            IDataRepository dataRepository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();
            if (resolve)
            {
                names = Util.ResolveAddress(deviceToCheck.Address);
            }

            bool found = false;
            foreach (string n in names)
            {
                List<Device> deviceList = dataRepository.SearchDevices(new DeviceSearchCriteria { Address = n, AddressMatch = StringMatchType.ExactIgnoreCase }, null, new DeviceQueryOptions { IncludeDeviceProperties = false, IncludeGroups = false }).Items;

                if (deviceList != null)
                {                    
                    foreach (Device d in deviceList)
                    {
                        // An Id below 1 marks an unsaved device, so any hit counts. Otherwise a
                        // hit on the device's own record is ignored: checking Id 7 when only
                        // device 7 has that address gives false.
                        if (deviceToCheck.Id < 1 || d.Id != deviceToCheck.Id)
                        {
                            found = true;
                            break;
                        }
                    }
                }                
            }

            return found;
        }

        public static bool DeviceGroupExists(IDeviceGroup deviceGroupToCheck)
        {
            Collection<string> names = new Collection<string>();
            names.Add(deviceGroupToCheck.Name); 

            IDataRepository dataRepository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();

            bool found = false;
            foreach (string gn in names)
            {
                List<DeviceGroup> deviceGroups = dataRepository.SearchDeviceGroups(new DeviceGroupSearchCriteria { DeviceGroupName = gn, DeviceGroupNameMatch = StringMatchType.ExactIgnoreCase }).Items;

                if (deviceGroups != null)
                {
                    // This uses the same rule as for devices: an unsaved group (Id below 1)
                    // collides with any match, and a saved group collides only with a different
                    // Id.
                    if (deviceGroups.Any(g => deviceGroupToCheck.Id < 1 || g.Id != deviceGroupToCheck.Id))
                    {
                        found = true;

                    }
                }
            }

            return found;
        }

        public static bool ApplicationProfileExists(IApplicationProfile profileToCheck)
        {
            IDataRepository dataRepository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();

            bool found = false;            
            // Unlike the other two checks, these criteria set no match type, so name comparison
            // follows whatever default the profile search applies.
            List<ApplicationProfile> profiles = dataRepository.SearchApplicationProfiles(new ApplicationProfileSearchCriteria { ApplicationProfileName = profileToCheck.Name }).Items;

            if (profiles != null)
            {
                foreach (ApplicationProfile p in profiles)
                {
                    if (profileToCheck.Id < 1 || p.Id != profileToCheck.Id)
                    {
                        found = true;
                        break;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Determines the IP address of the specified device.
        /// </summary>
        /// <param name="address">Device host name or address.</param>
        /// <returns>IP address of device.</returns>
        public static Collection<string> ResolveAddress(string address)
        {
            IAppLog log = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
            Collection<string> names = new Collection<string>();
            
            // For an IP address, this adds the reverse-resolved DNS name plus its part before the
            // first dot; "srv1.lab.net" yields "srv1.lab.net" and "srv1".
            if (NetworkHelper.IsValidIpAddress(address))
            {
                log.LogInformation("Resolving device address {0}.", address);
                
                string dnsName = NetworkHelper.ResolveIPAddress(address);

                names.Add(dnsName);

                if(dnsName.IndexOf(".") >= 0)
                {
                    names.Add(dnsName.Substring(0,dnsName.IndexOf(".")));
                }
            }
            else
            {
                log.LogInformation("Resolving device host {0}.", address);
                
                IPAddress dnsAddress = NetworkHelper.ResolveHostName(address);

                // When ResolveHostName returns null the collection stays empty. Otherwise the
                // address is added in both IPv4-mapped and IPv6-mapped text, so stored addresses
                // in either form can match.
                if(dnsAddress != null)
                {
                    names.Add(dnsAddress.MapToIPv4().ToString());
                    names.Add(dnsAddress.MapToIPv6().ToString());
                }
                
            }

            return names;
        }

        /// <summary>
        /// Builds an insertion message based on the passed in parameters.
        /// </summary>
        /// <param name="plugin">The plugin that has the message prefix resources.</param>
        /// <param name="returnCode">The return code of the plugin.</param>
        /// <param name="messagePrefix">The message prefix to use when retrieving the string resource.</param>
        /// <param name="messageInsertions">A comma delimited list of insertions. Array notation is used to designate a substring lookup.</param>
        /// <returns>String containing the parsed out insertion string.</returns>
        public static string BuildMessage(IPlugin plugin, int returnCode, string messagePrefix, string messageInsertions)
        {
            if (plugin == null)
            {
                return Resources.Strings.PluginMissingMessage;
            }

            // The resource key is the prefix followed by the decimal return code: prefix "Status"
            // with code 3 gives key "Status3". A missing or empty string falls back to the code
            // text "3".
            string messageToParse = plugin.Resources.GetString(messagePrefix + returnCode.ToString());
            if(string.IsNullOrEmpty(messageToParse))
            {
                return returnCode.ToString();
            }
            
            // Insertions are applied only when the text holds braces around at least one character
            // and an insertion list is given. Otherwise the resource text is returned as is.
            Regex insertionItem = new Regex(@"{.+}");
            if(insertionItem.IsMatch(messageToParse) && !string.IsNullOrEmpty(messageInsertions))
            {
                string[] splitInsertions = messageInsertions.Split(',');
                string[] finalInsertions = new string[splitInsertions.Length];

                for (int i = 0; i < splitInsertions.Length; i++)
			    {
                    string currentItem = splitInsertions[i].Trim();
                    // An item in square brackets is replaced by the plug-in resource it names. For
                    // example, "Disk, [KeyA]" fills {0} with "Disk" and {1} with the resource text
                    // for "KeyA".
                    if (currentItem.StartsWith("[") && currentItem.EndsWith("]"))
                    {
                        string lookup = currentItem.TrimStart('[').TrimEnd(']');
                        currentItem = plugin.Resources.GetString(lookup);
                    }
                    finalInsertions[i] = currentItem;
			    }
                try
                {
                    // If the placeholders ask for more insertions than were supplied, or are
                    // malformed, the FormatException is logged as a warning and the unformatted
                    // resource text is returned.
                    messageToParse = string.Format(messageToParse, finalInsertions);
                }
                catch (FormatException)
                {
                    var log = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
                    log.LogWarning("Unable to create plug-in status message. Provided message: {0}. Provided insertion list: {1}.", messageToParse, string.Join(",", finalInsertions));
                }
            }

            return messageToParse;
        }
    }
}
