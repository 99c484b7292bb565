/*
 * Defines the search inputs and outputs for the repository. Criteria objects pair each text filter
 * with a StringMatchType, sort and query options add order and paging, and SearchResult carries
 * the items with a TotalItems count.
 */
using System.Collections.Generic;
using QuaveVio.DeviceManagement.Contracts;

namespace QuaveVio.DeviceManagement.Model.Search
{
    public enum DeviceSortProperties { Name, Address }

    public class SearchResult<T>
    {
        /// <summary>
        /// Items starts empty, so a result with no hits enumerates as empty rather than null.
        /// </summary>
        public List<T> Items { get; set; } = new List<T>();
        public int TotalItems { get; set; }
    }

    public class SortOptions
    {
        /// <summary>
        /// Defaults to Ascending, the enum's first member.
        /// </summary>
        public SortOrder SortOrder { get; set; }
    }

    /// <summary>Paging: PageNumber counts from 1; a PageSize of 0 returns every item.</summary>
    public class QueryOptions
    {
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; }
    }

    public class DeviceSearchCriteria
    {
        public string Name { get; set; }
        /// <summary>
        /// Each match type defaults to Equals, the first StringMatchType.
        /// </summary>
        public StringMatchType NameMatch { get; set; }
        public string Address { get; set; }
        public StringMatchType AddressMatch { get; set; }
        public int? DeviceTypeId { get; set; }
        public int? ApplicationProfileId { get; set; }
        public int? DeviceGroupId { get; set; }
    }

    public class DeviceSortOptions : SortOptions
    {
        public DeviceSortProperties SortProperty { get; set; }
    }

    public class DeviceQueryOptions : QueryOptions
    {
        public bool IncludeDeviceProperties { get; set; }
        /// <summary>
        /// By default groups are included and device properties are not.
        /// </summary>
        public bool IncludeGroups { get; set; } = true;
    }

    public class DeviceGroupSearchCriteria
    {
        public int? DeviceGroupId { get; set; }
        public string DeviceGroupName { get; set; }
        public StringMatchType DeviceGroupNameMatch { get; set; }
        public int? ApplicationProfileId { get; set; }
    }

    /// <summary>
    /// These option classes add nothing to their bases; each search gets its own types for its
    /// signatures.
    /// </summary>
    public class DeviceGroupSortOptions : SortOptions { }

    public class DeviceGroupQueryOptions : QueryOptions { }

    public class ApplicationProfileSearchCriteria
    {
        public int? ApplicationProfileId { get; set; }
        public string ApplicationProfileName { get; set; }
        public StringMatchType ApplicationProfileNameMatch { get; set; }
    }

    public class ApplicationProfileSortOptions : SortOptions { }

    public class ApplicationProfileQueryOptions : QueryOptions { }

    public class ActionLogSearchCriteria
    {
        /// <summary>
        /// Get-only and starts empty, so callers add statuses to it rather than assign a new list.
        /// </summary>
        public List<JobStatusCode> JobStatuses { get; } = new List<JobStatusCode>();
        public int? DeviceId { get; set; }
    }

    public class ActionLogSortOptions : SortOptions { }

    public class ActionLogQueryOptions : QueryOptions { }
}
