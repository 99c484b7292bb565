/*
 * Declares the storage operations for device types, application profile types, display-name
 * translations, devices, device groups, application profiles and jobs. The add methods for types,
 * profiles, devices and groups return an int. Updates take an id with the object, deletes take the
 * object, and searches take criteria plus sort and query options and return a SearchResult.
 */
using System;
using System.Collections.Generic;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Model.Search;

namespace QuaveVio.DeviceManagement.Repositories
{
    public interface IDataRepository
    {
        int AddDeviceType(DeviceType deviceType);
        void UpdateDeviceType(int deviceTypeId, DeviceType deviceType);
        void DeleteDeviceType(DeviceType deviceType);
        DeviceType GetDeviceType(int deviceTypeId);

        int AddApplicationProfileType(ApplicationProfileType applicationProfileType);
        void UpdateApplicationProfileType(int applicationProfileTypeId, ApplicationProfileType applicationProfileType);
        List<ApplicationProfileType> GetApplicationProfileTypes(bool includeDisabled);

        void AddDisplayName(int objectId, string objectType, string cultureCode, string name, string value);
        List<StringTranslation> GetPropertyOptionDisplayNames();

        Device GetDevice(int deviceId);
        IEnumerable<Device> GetAllDevices(bool includeProperties);
        int AddDevice(Device device);
        /// <summary>
        /// The device is passed by ref, so an implementation may replace the caller's object with
        /// another instance.
        /// </summary>
        void UpdateDevice(int deviceId, ref Device device);
        void DeleteDevice(Device device);
        void UpdateDeviceProperties(int deviceId, List<Property> properties);
        SearchResult<Device> SearchDevices(DeviceSearchCriteria searchCriteria, DeviceSortOptions sortOptions, DeviceQueryOptions queryOptions);
        /// <summary>
        /// Takes the same criteria and options as SearchDevices, but yields DeviceConfiguration
        /// records.
        /// </summary>
        SearchResult<DeviceConfiguration> SearchDeviceConfigurations(DeviceSearchCriteria searchCriteria, DeviceSortOptions sortOptions, DeviceQueryOptions queryOptions);

        DeviceGroup GetDeviceGroup(int deviceGroupId, bool includeProperties, bool includeDevices);
        int AddDeviceGroup(DeviceGroup deviceGroup);
        void UpdateDeviceGroup(int deviceGroupId, DeviceGroup deviceGroup);
        void DeleteDeviceGroup(DeviceGroup deviceGroup);
        /// <summary>
        /// Sort and query options default to null here and in the profile and log searches, while
        /// both device searches require them.
        /// </summary>
        SearchResult<DeviceGroup> SearchDeviceGroups(DeviceGroupSearchCriteria searchCriteria, DeviceGroupSortOptions sortOptions = null, DeviceGroupQueryOptions queryOptions = null);

        List<ApplicationProfile> GetApplicationProfiles(bool includeProperties);
        ApplicationProfile GetApplicationProfile(int applicationProfileId);
        int AddApplicationProfile(ApplicationProfile applicationProfile);
        void UpdateApplicationProfile(int applicationProfileId, ApplicationProfile applicationProfile);
        void DeleteApplicationProfile(ApplicationProfile applicationProfile);
        SearchResult<ApplicationProfile> SearchApplicationProfiles(ApplicationProfileSearchCriteria searchCriteria, ApplicationProfileSortOptions sortOptions = null, ApplicationProfileQueryOptions queryOptions = null);

        /// <summary>
        /// Jobs are fetched by their Guid JobId rather than an int id, and AddJob returns void.
        /// </summary>
        void AddJob(Job job);
        Job GetJob(Guid jobId);
        void UpdateJob(Job job);
        void DeleteJob(Job job);
        /// <summary>
        /// Takes both the job and the ActionContext it ran with.
        /// </summary>
        void LogJobCompletion(Job job, ActionContext actionContext);
        void DeleteCompletedJobs(DateTime? completedBefore);
        SearchResult<LogEntry> SearchActionLog(ActionLogSearchCriteria searchCriteria, ActionLogSortOptions sortOptions = null, ActionLogQueryOptions queryOptions = null);
    }
}
