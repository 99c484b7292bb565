/*
 * Reads the appConfiguration section of the config file as typed settings. An attribute that is
 * left out takes its DefaultValue, and Section returns an all-default instance when the file has
 * no such section.
 */
using System.Configuration;

namespace QuaveVio.DeviceManagement.Services
{
    /// <summary>The &lt;appConfiguration&gt; section of the application's config file.</summary>
    public class AppConfiguration : ConfigurationSection
    {
        public static AppConfiguration Section
        {
            // GetSection returns null for an unregistered section, hence the fallback; the cast
            // needs the section registered with this type.
            get { return (AppConfiguration)ConfigurationManager.GetSection("appConfiguration") ?? new AppConfiguration(); }
        }

        /// <summary>
        /// With the defaults, status actions get priority 1 and device actions priority 2; in
        /// ActionProcessor the lower number is dequeued first.
        /// </summary>
        [ConfigurationProperty("deviceStatusActionPriority", DefaultValue = 1)]
        public int DeviceStatusActionPriority { get { return (int)this["deviceStatusActionPriority"]; } }

        [ConfigurationProperty("deviceActionPriority", DefaultValue = 2)]
        public int DeviceActionPriority { get { return (int)this["deviceActionPriority"]; } }

        /// <summary>Minutes a device status stays cached.</summary>
        [ConfigurationProperty("deviceStatusCacheDuration", DefaultValue = 5)]
        public int DeviceStatusCacheDuration { get { return (int)this["deviceStatusCacheDuration"]; } }

        [ConfigurationProperty("enableCache", DefaultValue = true)]
        public bool EnableCache { get { return (bool)this["enableCache"]; } }

        /// <summary>Comma-separated culture codes.</summary>
        [ConfigurationProperty("supportedCultureCodes", DefaultValue = "en")]
        public string SupportedCultureCodes { get { return (string)this["supportedCultureCodes"]; } }
    }
}
