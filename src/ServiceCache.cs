/*
 * Keeps per-culture lists of application profile types, each carrying its device type, with
 * select-option display names filled in from stored translations. GetApplicationProfileTypes is
 * the single entry point. It reloads translations and then rebuilds the culture lists when caching
 * is off, the service is not Ready, or nothing is cached. It then picks the list for the current
 * UI culture, falling back to "en", and copies plugin property flags onto it. Every other public
 * lookup filters that result by name or id, and the repository, logger and plugins resolved once
 * are shared by all calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Practices.Unity;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Repositories;
using QuaveVio.Framework.Contracts;
using Thread = System.Threading.Thread;

namespace QuaveVio.DeviceManagement.Services
{
    public class ServiceCache
    {
        /// <summary>
        /// Maps a culture code to the profile type list localized for it. Each load replaces the
        /// list stored for its culture.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IEnumerable<IApplicationProfileType>> LocalizedAppTypes;
        
        private static readonly IDataRepository Repository;
        private static readonly IAppLog Logger;
        private static readonly IEnumerable<IPlugin> Plugins;
        
        /// <summary>
        /// Holds every stored option translation and is replaced as a whole by each successful
        /// LoadTranslationData call. When a load throws, this keeps its previous value.
        /// </summary>
        private static List<StringTranslation> propertyOptionTranslations = new List<StringTranslation>();

        /// <summary>
        /// Option names that get no missing-translation warning when they fall back to their raw
        /// name.
        /// </summary>
        private static readonly string[] TranslationIgnoreList = { "AutoStore", "Output Manager", "CAP", "WebKit", "AntGalio", "Default", "SHA1", "MD5", "AES", "AES192", "AES256", "DES", "MD5/DES", "SHA1/AES-128" };
        /// <summary>
        /// Matches names that begin with a drive letter, colon and backslash, such as D:\Scans,
        /// which also skip that warning.
        /// </summary>
        private static readonly Regex PathCheck = new Regex(@"^[a-zA-Z]:\\.*$");

        /// <summary>
        /// Runs on first use of the class, so the container must already be configured. If a
        /// resolve fails here, every later use of ServiceCache throws TypeInitializationException.
        /// </summary>
        static ServiceCache()
        {
            LocalizedAppTypes = new ConcurrentDictionary<string, IEnumerable<IApplicationProfileType>>();
            Repository = AppContainer.Instance.Dependencies.Resolve<IDataRepository>();
            Logger = AppContainer.Instance.Dependencies.Resolve<IAppLog>("appLog");
            Plugins = AppContainer.Instance.Dependencies.ResolveAll<IPlugin>();
        }

        /// <summary>
        /// Yields one device type per profile type, with no de-duplication, so a device type shared
        /// by several profile types appears several times.
        /// </summary>
        public static IEnumerable<IDeviceType> GetDeviceTypes()
        {
            return GetApplicationProfileTypes().Select(at => at.DeviceType);
        }

        public static IEnumerable<IApplicationProfileType> GetApplicationProfileTypes()
        {
            // A disabled cache or a service that is not yet Ready forces a full reload on every
            // call. Translations load first because localization reads them.
            if (!CacheEnabled || !ServiceSupportManager.Ready || !LocalizedAppTypes.Any())
            {
                LoadTranslationData();
                LoadAndLocalizePluginData();
            }
            var cultureCode = GetCurrentCultureCode();
            // SupportedCultureCodes always includes "en", so this fallback key exists whenever
            // loading for "en" succeeded.
            var types = LocalizedAppTypes.ContainsKey(cultureCode) ? LocalizedAppTypes[cultureCode] : LocalizedAppTypes["en"];
            // Runs on every call, cached or not, and overwrites flag and description fields on the
            // returned definitions with the plugin's current values.
            SyncPropertyDefinitons(ref types);
            return types;
        }

        /// <summary>
        /// Returns null when no device type has that name. With duplicate device types, the first
        /// one's properties are returned.
        /// </summary>
        public static IEnumerable<IPropertyDefinition> GetDeviceTypeProperties(string deviceTypeName)
        {
            return GetDeviceTypes()
                .Where(dt => dt.Name == deviceTypeName)
                .Select(dt => dt.Properties)
                .FirstOrDefault();
        }

        public static IEnumerable<IPropertyDefinition> GetDeviceTypeProperties(int deviceTypeId)
        {
            return GetDeviceTypes()
                .Where(dt => dt.Id == deviceTypeId)
                .Select(dt => dt.Properties)
                .FirstOrDefault();
        }

        public static IEnumerable<IPropertyDefinition> GetAppProfileTypeProperties(string appProfileTypeName)
        {
            return GetApplicationProfileTypes()
                .Where(dt => dt.Name == appProfileTypeName)
                .Select(dt => dt.Properties)
                .FirstOrDefault();
        }

        public static IEnumerable<IPropertyDefinition> GetAppProfileTypeProperties(int appProfileTypeId)
        {
            return GetApplicationProfileTypes()
                .Where(dt => dt.Id == appProfileTypeId)
                .Select(dt => dt.Properties)
                .FirstOrDefault();
        }

        public static IApplicationProfileType GetAppProfileType(int appProfileTypeId)
        {
            return GetApplicationProfileTypes().FirstOrDefault(pt => pt.Id == appProfileTypeId);
        }

        public static IDeviceType GetDeviceType(int deviceTypeId)
        {            
            return GetDeviceTypes().FirstOrDefault(dt => dt.Id == deviceTypeId);
        }

        private static string GetCurrentCultureCode()
        {
            return Thread.CurrentThread.CurrentUICulture.CultureCode();
        }

        private static void LoadAndLocalizePluginData()
        {
            try
            {
                Logger.LogInformation("Caching application profile types and device types with translations.");
                // Each supported culture runs on its own parallel branch. The branch sets the
                // thread culture, fetches profile types, localizes profile options under "APTP"
                // and device-type options under "DTP", then stores the list under the culture
                // code. An exception in any branch reaches the catch as an AggregateException and
                // is logged, and cultures not yet stored stay uncached.
                Parallel.ForEach(
                    SupportedCultureCodes,
                    cultureCode =>
                    {
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(cultureCode);
                        var appProfileTypes = Repository.GetApplicationProfileTypes(true);
                        foreach(var appProfileType in appProfileTypes)
                        {
                            var plugin = Plugins.FirstOrDefault(p => p.Name == appProfileType.DeviceType.Name);
                            LocalizePropertyOptionList(plugin, appProfileType.Properties, cultureCode, "APTP");
                            LocalizePropertyOptionList(plugin, appProfileType.DeviceType.Properties, cultureCode, "DTP");
                        }
                        // A reload while the culture is still cached replaces the earlier list.
                        LocalizedAppTypes[cultureCode] = appProfileTypes;
                        Logger.LogInformation($"Added localized application types for culture {cultureCode}.");
                    });
            }
            catch (AggregateException e)
            {
                Logger.LogInformation("Caching application profile types and device types has failed.");
                foreach (var ie in e.InnerExceptions)
                {
                    Logger.LogError(ie);
                }
            }
        }

        /// <summary>
        /// For every option of every select property, the display name comes from the first source
        /// that yields one: the translation for cultureCode, then the translation for "en", then
        /// the option's existing DisplayName, then its raw Name. The index counts every option in
        /// order. For example, the third option of property 12 under "APTP" is looked up with
        /// ObjectType "APTP-2".
        /// </summary>
        public static void LocalizePropertyOptionList(IPlugin plugin, IEnumerable<IPropertyDefinition> properties, string cultureCode, string translationObjectType)
        {
            foreach (var property in properties)
            {
                if (property.SelectOptions != null && property.SelectOptions.Any())
                {
                    var i = 0;
                    foreach (var option in property.SelectOptions)
                    {
                        var optionDisplayName = GetOptionDisplayName(property.Id, translationObjectType, i, option.Name, cultureCode);

                        if (string.IsNullOrEmpty(optionDisplayName))
                        {
                            optionDisplayName = GetOptionDisplayName(property.Id, translationObjectType, i, option.Name, "en");
                        }

                        if (!string.IsNullOrEmpty(optionDisplayName))
                        {
                            option.DisplayName = optionDisplayName;
                        }
                        else if (string.IsNullOrEmpty(option.DisplayName))
                        {
                            option.DisplayName = option.Name;
                            // Only the raw-name fallback warns, and not for ignored names or drive
                            // paths. An option that already had a DisplayName keeps it without a
                            // warning.
                            if (!TranslationIgnoreList.Contains(option.Name) && !PathCheck.IsMatch(option.Name))
                            {
                                Logger.LogWarning("Unable to obtain display name for option list item '{0}' on property '{1}'. Culture code: {2}.",
                                    option.Name,
                                    property.Name,
                                    cultureCode);
                            }
                        }
                        i++;
                    }
                }
            }
        }
        
        /// <summary>
        /// Matches on property id, prefix-plus-index, culture and option name together. Returns
        /// null when nothing matches, and the caller treats that like an empty string.
        /// </summary>
        private static string GetOptionDisplayName(int id, string translationObjectType, int index, string name, string cultureCode)
        {
            translationObjectType = $"{translationObjectType}-{index}";
            return propertyOptionTranslations
                .Where(t => t.ObjectId == id && t.ObjectType == translationObjectType && t.CultureCode == cultureCode && t.Name == name)
                .Select(t => t.DisplayName)
                .FirstOrDefault();
        }

        /// <summary>
        /// Failures are logged and swallowed, so the reload goes on into LoadAndLocalizePluginData.
        /// </summary>
        private static void LoadTranslationData()
        {
            try
            {
                propertyOptionTranslations = Repository.GetPropertyOptionDisplayNames();
            }
            catch (Exception e)
            {
                Logger.LogInformation("Unable to load property option list translations. See service error log for error details.");
                Logger.LogError(e);
            }
        }

        /// <summary>
        /// Matches plugins to profile types by device type name. It copies HasChangeEvent,
        /// MultiSelect, Description and Hidden from the plugin's device and application definitions
        /// onto definitions with the same name. Profile types without a plugin, and definitions
        /// without a plugin counterpart, are left unchanged.
        /// </summary>
        private static void SyncPropertyDefinitons(ref IEnumerable<IApplicationProfileType> appProfileTypes)
        {
            foreach (var appProfileType in appProfileTypes)
            {
                var plugin = Plugins.FirstOrDefault(p => p.Name == appProfileType.DeviceType.Name);
                var appProfileProperties = appProfileType.Properties.ToList();
                var devicePropertyDefinitions = appProfileType.DeviceType.Properties.ToList();
                if (plugin != null)
                {
                    foreach (var prop in plugin.Properties)
                    {
                        var foundTypeProp = devicePropertyDefinitions.Find(dp => dp.Name == prop.Name);
                        if (foundTypeProp != null)
                        {
                            foundTypeProp.HasChangeEvent = prop.HasChangeEvent;
                            foundTypeProp.MultiSelect = prop.MultiSelect;
                            foundTypeProp.Description = prop.Description;
                            foundTypeProp.Hidden = prop.Hidden;
                        }
                    }
                    foreach (var prop in plugin.ApplicationDefinition.Properties)
                    {
                        var foundProfileProp = appProfileProperties.Find(ap => ap.Name ==  prop.Name);
                        if (foundProfileProp != null)
                        {
                            foundProfileProp.HasChangeEvent = prop.HasChangeEvent;
                            foundProfileProp.MultiSelect = prop.MultiSelect;
                            foundProfileProp.Description = prop.Description;
                            foundProfileProp.Hidden = prop.Hidden;
                        }
                    }
                }
            }            
        }

        public static bool CacheEnabled => AppConfiguration.Section.EnableCache;
        public static IEnumerable<string> SupportedCultureCodes
        {
            get
            {
                // Codes come from a comma-separated setting. For example, "de,fr" gives de, fr and
                // en, because "en" is appended only when absent.
                var list = AppConfiguration.Section.SupportedCultureCodes.Split(',').ToList();
                if (!list.Contains("en"))
                {
                    list.Add("en"); //always add en as a default
                }
                return list;
            }
        }
    }
}
