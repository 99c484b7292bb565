/*
 * Keeps the device management data in PostgreSQL through Npgsql. Every call opens its own pooled
 * connection, so one instance serves several threads at once. The embedded Schema.sql is applied
 * once per connection string before that database is first used. Property values are stored by
 * name per owner (device, device group, application profile); only application profile
 * properties get their Definition here, the other owners leave it to the callers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Npgsql;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Model.Search;
using QuaveVio.DeviceManagement.Services.Resources;

namespace QuaveVio.DeviceManagement.Repositories
{
    /// <summary>
    /// Implements IDataRepository over PostgreSQL. Each public method opens its own connection
    /// through Open and disposes it before returning. Writes that touch more than one table run in
    /// one transaction, so they all commit or none do. The private static helpers do the loading,
    /// saving and command building. An instance holds only its connection string; which databases
    /// already have their schema is shared by all instances.
    /// </summary>
    public class SqlRepository : IDataRepository
    {
        #region Constants and Fields

        /// <summary>
        /// Values of property.owner_kind, which let devices, device groups and application profiles
        /// share one property table; the same numbers must be used for writing, loading and
        /// deleting an owner's rows.
        /// </summary>
        private const int DeviceOwner = 1;
        private const int GroupOwner = 2;
        private const int ProfileOwner = 3;

        /// <summary>
        /// Values of property_option.kind. When loading, kind 0 becomes a SelectOption with a
        /// display name and any other kind becomes a plain string in Options.
        /// </summary>
        private const int SelectOptionKind = 0;
        private const int OptionKind = 1;

        /// <summary>
        /// These column lists must name every column that the matching Read method or lambda asks
        /// the reader for; a missing one fails at run time when the reader is indexed by that name.
        /// </summary>
        private const string DeviceTypeColumns = "id, name, organization, enabled, modified";
        private const string ProfileTypeColumns = "id, name, device_type_id, modified";
        /// <summary>
        /// The d. prefix is needed because the definition query joins application_profile_type,
        /// which also has id, name and device_type_id columns; bare names would be ambiguous.
        /// </summary>
        private const string DefinitionColumns = "d.id, d.device_type_id, d.application_profile_type_id, d.name, d.description, d.ui_hint, d.scope, d.data_type, d.default_value, d.required, d.enabled, d.hidden, d.has_change_event, d.multi_select";
        private const string DeviceColumns = "id, name, address, username, password, serial_number, device_type_id, application_profile_id, parent_id, inherit_properties, maintains_state, modified";
        private const string GroupColumns = "id, name, device_type_id, application_profile_id, username, password, modified";
        private const string ProfileColumns = "id, name, application_profile_type_id, modified";
        private const string JobColumns = "job_id, device_id, device_name, address, action_id, action_name, group_id, status, return_code, message, progress_percentage, created, completed";

        /// <summary>
        /// Both are static, so the schema check is shared by every instance in the process. The set
        /// is keyed by the exact connection string text: two strings for one database that differ
        /// only in key order or spacing each run the script once.
        /// </summary>
        private static readonly object SchemaLock = new object();
        private static readonly HashSet<string> PreparedDatabases = new HashSet<string>();

        /// <summary>
        /// Volatile, so a ChangeDatabase call on one thread is seen by Open on other threads; Open
        /// reads it once per call.
        /// </summary>
        private volatile string _connectionString;

        #endregion

        #region Constructors

        public SqlRepository()
        {
            // A missing "DeviceManagement" entry leaves the string null. Open then throws until
            // ChangeDatabase supplies a string.
            var settings = ConfigurationManager.ConnectionStrings["DeviceManagement"];
            _connectionString = settings != null ? settings.ConnectionString : null;
        }

        #endregion

        #region Database

        /// <summary>Makes later calls use the given database; its schema is applied on first use.</summary>
        public void ChangeDatabase(string connectionString)
        {
            // Connections already open keep their database; only calls to Open made after this use
            // the new string.
            _connectionString = connectionString;
        }

        private NpgsqlConnection Open()
        {
            // Copied to a local so that the null check, the schema step and the new connection all
            // use one value even if ChangeDatabase runs at the same time.
            string connectionString = _connectionString;
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new InvalidOperationException("The connection string \"DeviceManagement\" is not configured.");
            }

            // The schema is applied before the connection is made. EnsureSchema uses a connection
            // of its own, so the script has finished and committed before any query runs.
            EnsureSchema(connectionString);
            var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        private static void EnsureSchema(string connectionString)
        {
            // The lock holds while the whole script runs. Other first-time callers wait until it
            // is done instead of running it in parallel, and the first use of a second database
            // also waits behind it.
            lock (SchemaLock)
            {
                if (PreparedDatabases.Contains(connectionString))
                {
                    return;
                }

                string script;
                // The resource name must match the embedded manifest name exactly. If it does not,
                // the stream is null and the StreamReader constructor throws
                // ArgumentNullException.
                using (var stream = typeof(SqlRepository).Assembly.GetManifestResourceStream("Schema.sql"))
                using (var reader = new StreamReader(stream))
                {
                    script = reader.ReadToEnd();
                }

                using (var connection = new NpgsqlConnection(connectionString))
                {
                    connection.Open();
                    // The script runs in a single transaction, so a failing statement rolls the
                    // whole script back and the database is not left half prepared.
                    using (var transaction = connection.BeginTransaction())
                    {
                        Execute(connection, transaction, script);
                        transaction.Commit();
                    }
                }

                // The string is added only after the commit. A failed script leaves it unmarked,
                // and the next Open for that string tries the script again.
                PreparedDatabases.Add(connectionString);
            }
        }

        #endregion

        #region Device Types

        public int AddDeviceType(DeviceType deviceType)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // The timestamp is set on the object before the insert, so the object and the row
                // hold the same value. The new id comes back from RETURNING.
                deviceType.Timestamp = Now();
                deviceType.Id = Convert.ToInt32(Scalar(connection, transaction,
                    "INSERT INTO device_type (name, organization, enabled, modified) VALUES (@name, @organization, @enabled, @modified) RETURNING id",
                    "name", deviceType.Name, "organization", deviceType.Organization, "enabled", deviceType.Enabled, "modified", deviceType.Timestamp));
                // Definitions and actions are saved on the same transaction as the type row, so a
                // failure in either leaves none of the three committed.
                SaveDefinitions(connection, transaction, "device_type_id", deviceType.Id, deviceType.Properties);
                SaveActions(connection, transaction, deviceType.Id, deviceType.Actions);
                transaction.Commit();
                return deviceType.Id;
            }
        }

        public void UpdateDeviceType(int deviceTypeId, DeviceType deviceType)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // Kept in a local and copied to deviceType only after the commit, so deviceType.Id
                // and Timestamp are not changed when the update throws.
                var timestamp = Now();
                int updated = Execute(connection, transaction,
                    "UPDATE device_type SET name = @name, organization = @organization, enabled = @enabled, modified = @modified WHERE id = @id",
                    "name", deviceType.Name, "organization", deviceType.Organization, "enabled", deviceType.Enabled, "modified", timestamp, "id", deviceTypeId);
                // Zero affected rows means no device type has this id. Throwing here disposes the
                // transaction without a commit, which rolls it back before definitions or actions
                // are touched.
                if (updated == 0)
                {
                    throw new ObjectNotFoundException(string.Format(Strings.DeviceTypeNotFoundMessage, deviceTypeId));
                }

                SaveDefinitions(connection, transaction, "device_type_id", deviceTypeId, deviceType.Properties);
                SaveActions(connection, transaction, deviceTypeId, deviceType.Actions);
                transaction.Commit();
                deviceType.Id = deviceTypeId;
                deviceType.Timestamp = timestamp;
            }
        }

        /// <summary>Also removes the type's definitions, actions and application profile types.</summary>
        public void DeleteDeviceType(DeviceType deviceType)
        {
            using (var connection = Open())
            {
                // A single statement with no transaction. An id that does not exist deletes
                // nothing and raises no error.
                Execute(connection, null, "DELETE FROM device_type WHERE id = @id", "id", deviceType.Id);
            }
        }

        public DeviceType GetDeviceType(int deviceTypeId)
        {
            using (var connection = Open())
            {
                Dictionary<int, DeviceType> deviceTypes;
                // Passing the id limits every query in LoadTypes to this device type. The
                // dictionary is then empty when the id is unknown, and null is returned.
                LoadTypes(connection, deviceTypeId, out deviceTypes);
                DeviceType deviceType;
                return deviceTypes.TryGetValue(deviceTypeId, out deviceType) ? deviceType : null;
            }
        }

        #endregion

        #region Application Profile Types

        public int AddApplicationProfileType(ApplicationProfileType applicationProfileType)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                applicationProfileType.Timestamp = Now();
                // DeviceTypeId is stored as given, with no lookup of the device type here.
                applicationProfileType.Id = Convert.ToInt32(Scalar(connection, transaction,
                    "INSERT INTO application_profile_type (name, device_type_id, modified) VALUES (@name, @deviceTypeId, @modified) RETURNING id",
                    "name", applicationProfileType.Name, "deviceTypeId", applicationProfileType.DeviceTypeId, "modified", applicationProfileType.Timestamp));
                SaveDefinitions(connection, transaction, "application_profile_type_id", applicationProfileType.Id, applicationProfileType.Properties);
                transaction.Commit();
                return applicationProfileType.Id;
            }
        }

        /// <summary>A DeviceTypeId below 1 keeps the stored device type.</summary>
        public void UpdateApplicationProfileType(int applicationProfileTypeId, ApplicationProfileType applicationProfileType)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                var timestamp = Now();
                // The SQL compares the parameter itself, so one statement covers both cases. For
                // example, DeviceTypeId 0 leaves device_type_id as stored, while 5 sets it to 5.
                int updated = Execute(connection, transaction,
                    "UPDATE application_profile_type SET name = @name, device_type_id = CASE WHEN @deviceTypeId > 0 THEN @deviceTypeId ELSE device_type_id END, modified = @modified WHERE id = @id",
                    "name", applicationProfileType.Name, "deviceTypeId", applicationProfileType.DeviceTypeId, "modified", timestamp, "id", applicationProfileTypeId);
                if (updated == 0)
                {
                    throw new ObjectNotFoundException(string.Format(Strings.ApplicationProfileTypeNotFoundMessage, applicationProfileTypeId));
                }

                SaveDefinitions(connection, transaction, "application_profile_type_id", applicationProfileTypeId, applicationProfileType.Properties);
                transaction.Commit();
                applicationProfileType.Id = applicationProfileTypeId;
                applicationProfileType.Timestamp = timestamp;
            }
        }

        /// <summary>Each type carries its full DeviceType; includeDisabled also returns types of disabled device types.</summary>
        public List<ApplicationProfileType> GetApplicationProfileTypes(bool includeDisabled)
        {
            using (var connection = Open())
            {
                Dictionary<int, DeviceType> deviceTypes;
                // LoadTypes sets DeviceType only when the profile type's device type row was
                // loaded, so profile types whose device type is missing are dropped here along
                // with those of disabled types.
                return LoadTypes(connection, null, out deviceTypes)
                    .Where(pt => pt.DeviceType != null && (includeDisabled || pt.DeviceType.Enabled))
                    .ToList();
            }
        }

        #endregion

        #region Display Names

        public void AddDisplayName(int objectId, string objectType, string cultureCode, string name, string value)
        {
            using (var connection = Open())
            {
                // An upsert on the four key columns. Null keys become empty strings because
                // PostgreSQL treats NULLs as distinct in a unique key, so a null part would never
                // hit the conflict and each call would add another row. The value itself may be
                // null.
                Execute(connection, null,
                    "INSERT INTO display_name (object_id, object_type, culture_code, name, value) VALUES (@objectId, @objectType, @cultureCode, @name, @value) " +
                    "ON CONFLICT (object_id, object_type, culture_code, name) DO UPDATE SET value = EXCLUDED.value",
                    "objectId", objectId, "objectType", objectType ?? string.Empty, "cultureCode", cultureCode ?? string.Empty, "name", name ?? string.Empty, "value", value);
            }
        }

        /// <summary>Returns the option translations, whose object types carry an index such as "DTP-2".</summary>
        public List<StringTranslation> GetPropertyOptionDisplayNames()
        {
            using (var connection = Open())
            {
                // strpos > 0 keeps only object types that contain a hyphen. Rows are ordered by
                // all four key columns, so the output order does not change from call to call.
                return Query(connection, null,
                    "SELECT object_id, object_type, culture_code, name, value FROM display_name WHERE strpos(object_type, '-') > 0 ORDER BY object_id, object_type, culture_code, name",
                    reader => new StringTranslation
                    {
                        ObjectId = Int(reader, "object_id"),
                        ObjectType = Text(reader, "object_type"),
                        CultureCode = Text(reader, "culture_code"),
                        Name = Text(reader, "name"),
                        DisplayName = Text(reader, "value"),
                    });
            }
        }

        #endregion

        #region Devices

        public Device GetDevice(int deviceId)
        {
            using (var connection = Open())
            {
                // The where text starts with a space because LoadDevices appends it directly after
                // the table name. Properties are always loaded for a single device.
                return LoadDevices(connection, " WHERE id = @id", true, "id", deviceId).FirstOrDefault();
            }
        }

        public IEnumerable<Device> GetAllDevices(bool includeProperties)
        {
            using (var connection = Open())
            {
                // LoadDevices returns a filled List, so the result can be enumerated after the
                // connection is disposed.
                return LoadDevices(connection, string.Empty, includeProperties);
            }
        }

        public int AddDevice(Device device)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                device.Timestamp = Now();
                device.Id = Convert.ToInt32(Scalar(connection, transaction,
                    "INSERT INTO device (name, address, username, password, serial_number, device_type_id, application_profile_id, parent_id, inherit_properties, maintains_state, modified) " +
                    "VALUES (@name, @address, @username, @password, @serialNumber, @deviceTypeId, @applicationProfileId, @parentId, @inheritProperties, @maintainsState, @modified) RETURNING id",
                    DeviceArguments(device)));
                // With replace set, the owner's stored properties are deleted before these are
                // written. For a new id there is nothing to delete.
                SaveProperties(connection, transaction, DeviceOwner, device.Id, device.Properties, true);
                transaction.Commit();
                return device.Id;
            }
        }

        public void UpdateDevice(int deviceId, ref Device device)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // Id and Timestamp are set before the UPDATE because DeviceArguments reads both
                // for @id and @modified. They stay set on the caller's object even when no device
                // is found.
                device.Id = deviceId;
                device.Timestamp = Now();
                int updated = Execute(connection, transaction,
                    "UPDATE device SET name = @name, address = @address, username = @username, password = @password, serial_number = @serialNumber, device_type_id = @deviceTypeId, " +
                    "application_profile_id = @applicationProfileId, parent_id = @parentId, inherit_properties = @inheritProperties, maintains_state = @maintainsState, modified = @modified WHERE id = @id",
                    DeviceArguments(device));
                if (updated == 0)
                {
                    throw new ObjectNotFoundException(string.Format(Strings.DeviceNotFoundMessage, deviceId));
                }

                // With replace set, stored properties missing from device.Properties are removed;
                // a null list removes all of them.
                SaveProperties(connection, transaction, DeviceOwner, deviceId, device.Properties, true);
                transaction.Commit();
            }
        }

        public void DeleteDevice(Device device)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // Property rows go first, in the same transaction as the device row, so both are
                // removed or neither.
                Execute(connection, transaction, "DELETE FROM property WHERE owner_kind = @kind AND owner_id = @id", "kind", DeviceOwner, "id", device.Id);
                Execute(connection, transaction, "DELETE FROM device WHERE id = @id", "id", device.Id);
                transaction.Commit();
            }
        }

        /// <summary>Writes the given properties by name and keeps the device's other properties.</summary>
        public void UpdateDeviceProperties(int deviceId, List<Property> properties)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // Touching modified also serves as the existence check: zero rows means no such
                // device.
                int updated = Execute(connection, transaction, "UPDATE device SET modified = @modified WHERE id = @id", "modified", Now(), "id", deviceId);
                if (updated == 0)
                {
                    throw new ObjectNotFoundException(string.Format(Strings.DeviceNotFoundMessage, deviceId));
                }

                // Without replace, only the named properties are upserted, and the device's other
                // stored properties stay as they are.
                SaveProperties(connection, transaction, DeviceOwner, deviceId, properties, false);
                transaction.Commit();
            }
        }

        public SearchResult<Device> SearchDevices(DeviceSearchCriteria searchCriteria, DeviceSortOptions sortOptions, DeviceQueryOptions queryOptions)
        {
            using (var connection = Open())
            {
                // Page counts all matches and then reads one page. Properties are fetched
                // afterwards with one query for the devices on that page only.
                var result = Page(connection, DeviceColumns, "device", DeviceFilter(searchCriteria), DeviceOrder(sortOptions, false), queryOptions, ReadDevice);
                if (queryOptions != null && queryOptions.IncludeDeviceProperties)
                {
                    AttachProperties(connection, DeviceOwner, result.Items.Cast<IDevice>());
                }

                return result;
            }
        }

        /// <summary>Lists devices and, unless IncludeGroups is off, device groups (which have no address or parent).</summary>
        public SearchResult<DeviceConfiguration> SearchDeviceConfigurations(DeviceSearchCriteria searchCriteria, DeviceSortOptions sortOptions, DeviceQueryOptions queryOptions)
        {
            // Devices and groups are merged into one derived table. The literal type column, 0 for
            // devices and 1 for groups, is read back as ConfigurationType. Groups supply NULL for
            // address and parent_id.
            string source = "SELECT id, name, address, 0 AS type, device_type_id, application_profile_id, parent_id FROM device";
            // When queryOptions is null, groups are included.
            if (queryOptions == null || queryOptions.IncludeGroups)
            {
                source += " UNION ALL SELECT id, name, NULL, 1, device_type_id, application_profile_id, NULL FROM device_group";
            }

            using (var connection = Open())
            {
                // The filter is applied to the merged rows. Because groups have NULL address and
                // parent_id, an address or DeviceGroupId criterion cannot match them: for example
                // strpos(lower(NULL), 'x') yields NULL, which is not true. The type sort key
                // separates a device and a group that share an id.
                return Page(connection, "id, name, address, type, device_type_id, application_profile_id, parent_id", "(" + source + ") configuration",
                    DeviceFilter(searchCriteria), DeviceOrder(sortOptions, true), queryOptions,
                    reader => new DeviceConfiguration
                    {
                        Id = Int(reader, "id"),
                        Name = Text(reader, "name"),
                        Address = Text(reader, "address"),
                        Type = (ConfigurationType)Int(reader, "type"),
                        DeviceTypeId = Int(reader, "device_type_id"),
                        ApplicationProfileId = Int(reader, "application_profile_id"),
                        ParentId = NullableInt(reader, "parent_id"),
                    });
            }
        }

        private static List<Device> LoadDevices(NpgsqlConnection connection, string where, bool includeProperties, params object[] arguments)
        {
            // The where text is concatenated unchanged; the callers here pass fixed text and give
            // values as parameters.
            var devices = Query(connection, null, "SELECT " + DeviceColumns + " FROM device" + where + " ORDER BY id", ReadDevice, arguments);
            if (includeProperties)
            {
                AttachProperties(connection, DeviceOwner, devices.Cast<IDevice>());
            }

            return devices;
        }

        private static object[] DeviceArguments(Device device)
        {
            // One array serves both INSERT and UPDATE: the names match the @ placeholders in both
            // statements, and the INSERT simply does not reference @id.
            return new object[]
            {
                "id", device.Id, "name", device.Name, "address", device.Address, "username", device.Username, "password", device.Password,
                "serialNumber", device.SerialNumber, "deviceTypeId", device.DeviceTypeId, "applicationProfileId", device.ApplicationProfileId,
                "parentId", device.ParentId, "inheritProperties", device.InheritProperties, "maintainsState", device.MaintainsState, "modified", device.Timestamp,
            };
        }

        /// <summary>
        /// A null criteria object gives an empty filter, which matches every row. Filter.Add skips
        /// null values, so criteria that are not set add no condition.
        /// </summary>
        private static Filter DeviceFilter(DeviceSearchCriteria criteria)
        {
            var filter = new Filter();
            if (criteria != null)
            {
                filter.AddText("name", "name", criteria.Name, criteria.NameMatch);
                filter.AddText("address", "address", criteria.Address, criteria.AddressMatch);
                // DeviceGroupId is compared with parent_id, because a device records its group in
                // parent_id.
                filter.Add("device_type_id = @deviceTypeId", "deviceTypeId", criteria.DeviceTypeId);
                filter.Add("application_profile_id = @applicationProfileId", "applicationProfileId", criteria.ApplicationProfileId);
                filter.Add("parent_id = @deviceGroupId", "deviceGroupId", criteria.DeviceGroupId);
            }

            return filter;
        }

        private static string DeviceOrder(DeviceSortOptions sortOptions, bool byType)
        {
            // Only DeviceSortProperties.Address sorts by address; null options or any other sort
            // property sort by name.
            string column = sortOptions != null && sortOptions.SortProperty == DeviceSortProperties.Address ? "address" : "name";
            return Order(column, sortOptions, byType);
        }

        private static Device ReadDevice(NpgsqlDataReader reader)
        {
            // Properties starts as an empty list, so readers that skip property loading still hand
            // out a list rather than null. NULL integer columns read as 0 through Int.
            return new Device
            {
                Id = Int(reader, "id"),
                Name = Text(reader, "name"),
                Address = Text(reader, "address"),
                Username = Text(reader, "username"),
                Password = Text(reader, "password"),
                SerialNumber = Text(reader, "serial_number"),
                DeviceTypeId = Int(reader, "device_type_id"),
                ApplicationProfileId = Int(reader, "application_profile_id"),
                ParentId = NullableInt(reader, "parent_id"),
                InheritProperties = Bool(reader, "inherit_properties"),
                MaintainsState = Bool(reader, "maintains_state"),
                Timestamp = Time(reader, "modified"),
                Properties = new List<IProperty>(),
            };
        }

        #endregion

        #region Device Groups

        /// <summary>With includeDevices, Devices holds the member devices (ParentId = group id), with properties when includeProperties.</summary>
        public DeviceGroup GetDeviceGroup(int deviceGroupId, bool includeProperties, bool includeDevices)
        {
            using (var connection = Open())
            {
                // When no group has this id, null is returned before any property or device query
                // runs.
                var group = Query(connection, null, "SELECT " + GroupColumns + " FROM device_group WHERE id = @id", ReadGroup, "id", deviceGroupId).FirstOrDefault();
                if (group == null)
                {
                    return null;
                }

                if (includeProperties)
                {
                    // The group goes through the IDeviceGroup branch of AttachProperties, which
                    // replaces the empty list that ReadGroup set.
                    AttachProperties(connection, GroupOwner, new[] { group });
                }

                if (includeDevices)
                {
                    // Member devices are found by parent_id and reuse includeProperties, so
                    // properties are loaded for the group and its devices together or not at all.
                    group.Devices = LoadDevices(connection, " WHERE parent_id = @parentId", includeProperties, "parentId", deviceGroupId).Cast<IDevice>().ToList();
                }

                return group;
            }
        }

        /// <summary>Stores the group and its properties; member devices are added by the caller.</summary>
        public int AddDeviceGroup(DeviceGroup deviceGroup)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                deviceGroup.Timestamp = Now();
                // GroupArguments also carries "id", which this INSERT does not use. The new id
                // comes from RETURNING.
                deviceGroup.Id = Convert.ToInt32(Scalar(connection, transaction,
                    "INSERT INTO device_group (name, device_type_id, application_profile_id, username, password, modified) " +
                    "VALUES (@name, @deviceTypeId, @applicationProfileId, @username, @password, @modified) RETURNING id",
                    GroupArguments(deviceGroup)));
                SaveProperties(connection, transaction, GroupOwner, deviceGroup.Id, deviceGroup.Properties, true);
                transaction.Commit();
                return deviceGroup.Id;
            }
        }

        public void UpdateDeviceGroup(int deviceGroupId, DeviceGroup deviceGroup)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                deviceGroup.Id = deviceGroupId;
                // As with devices, Id and Timestamp are set first because GroupArguments supplies
                // them to the UPDATE.
                deviceGroup.Timestamp = Now();
                int updated = Execute(connection, transaction,
                    "UPDATE device_group SET name = @name, device_type_id = @deviceTypeId, application_profile_id = @applicationProfileId, username = @username, " +
                    "password = @password, modified = @modified WHERE id = @id",
                    GroupArguments(deviceGroup));
                if (updated == 0)
                {
                    throw new ObjectNotFoundException(string.Format(Strings.DeviceGroupNotFoundMessage, deviceGroupId));
                }

                // With replace set, the group's stored properties are replaced by
                // deviceGroup.Properties.
                SaveProperties(connection, transaction, GroupOwner, deviceGroupId, deviceGroup.Properties, true);
                transaction.Commit();
            }
        }

        /// <summary>Removes the group and its properties; the caller deals with its devices first.</summary>
        public void DeleteDeviceGroup(DeviceGroup deviceGroup)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // The property rows and the group row are removed in one transaction.
                Execute(connection, transaction, "DELETE FROM property WHERE owner_kind = @kind AND owner_id = @id", "kind", GroupOwner, "id", deviceGroup.Id);
                Execute(connection, transaction, "DELETE FROM device_group WHERE id = @id", "id", deviceGroup.Id);
                transaction.Commit();
            }
        }

        /// <summary>The groups found carry neither properties nor devices.</summary>
        public SearchResult<DeviceGroup> SearchDeviceGroups(DeviceGroupSearchCriteria searchCriteria, DeviceGroupSortOptions sortOptions = null, DeviceGroupQueryOptions queryOptions = null)
        {
            var filter = new Filter();
            if (searchCriteria != null)
            {
                filter.Add("id = @id", "id", searchCriteria.DeviceGroupId);
                filter.AddText("name", "name", searchCriteria.DeviceGroupName, searchCriteria.DeviceGroupNameMatch);
                filter.Add("application_profile_id = @applicationProfileId", "applicationProfileId", searchCriteria.ApplicationProfileId);
            }

            using (var connection = Open())
            {
                // Groups are read with ReadGroup, so Properties and Devices are the empty lists it
                // sets.
                return Page(connection, GroupColumns, "device_group", filter, Order("name", sortOptions), queryOptions, ReadGroup);
            }
        }

        private static object[] GroupArguments(DeviceGroup deviceGroup)
        {
            return new object[]
            {
                "id", deviceGroup.Id, "name", deviceGroup.Name, "deviceTypeId", deviceGroup.DeviceTypeId, "applicationProfileId", deviceGroup.ApplicationProfileId,
                "username", deviceGroup.Username, "password", deviceGroup.Password, "modified", deviceGroup.Timestamp,
            };
        }

        private static DeviceGroup ReadGroup(NpgsqlDataReader reader)
        {
            return new DeviceGroup
            {
                Id = Int(reader, "id"),
                Name = Text(reader, "name"),
                DeviceTypeId = Int(reader, "device_type_id"),
                ApplicationProfileId = Int(reader, "application_profile_id"),
                Username = Text(reader, "username"),
                Password = Text(reader, "password"),
                Timestamp = Time(reader, "modified"),
                Properties = new List<IProperty>(),
                Devices = new List<IDevice>(),
            };
        }

        #endregion

        #region Application Profiles

        public List<ApplicationProfile> GetApplicationProfiles(bool includeProperties)
        {
            using (var connection = Open())
            {
                // An empty where text lists every profile, ordered as LoadProfiles sorts them.
                return LoadProfiles(connection, string.Empty, includeProperties);
            }
        }

        /// <summary>Fills ProfileType (with its DeviceType) and the properties with their definitions.</summary>
        public ApplicationProfile GetApplicationProfile(int applicationProfileId)
        {
            using (var connection = Open())
            {
                // Properties are always loaded for a single profile, which also gives them their
                // definitions.
                return LoadProfiles(connection, " WHERE id = @id", true, "id", applicationProfileId).FirstOrDefault();
            }
        }

        public int AddApplicationProfile(ApplicationProfile applicationProfile)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                applicationProfile.Timestamp = Now();
                // The type id comes from GetApplicationProfileTypeId rather than a property read.
                applicationProfile.Id = Convert.ToInt32(Scalar(connection, transaction,
                    "INSERT INTO application_profile (name, application_profile_type_id, modified) VALUES (@name, @typeId, @modified) RETURNING id",
                    "name", applicationProfile.Name, "typeId", applicationProfile.GetApplicationProfileTypeId(), "modified", applicationProfile.Timestamp));
                SaveProperties(connection, transaction, ProfileOwner, applicationProfile.Id, applicationProfile.Properties, true);
                transaction.Commit();
                return applicationProfile.Id;
            }
        }

        public void UpdateApplicationProfile(int applicationProfileId, ApplicationProfile applicationProfile)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                var timestamp = Now();
                int updated = Execute(connection, transaction,
                    "UPDATE application_profile SET name = @name, application_profile_type_id = @typeId, modified = @modified WHERE id = @id",
                    "name", applicationProfile.Name, "typeId", applicationProfile.GetApplicationProfileTypeId(), "modified", timestamp, "id", applicationProfileId);
                if (updated == 0)
                {
                    throw new ObjectNotFoundException(string.Format(Strings.ApplicationProfileNotFoundMessage, applicationProfileId));
                }

                // With replace set, the profile's stored properties are replaced by the given
                // list, on the same transaction as the profile row.
                SaveProperties(connection, transaction, ProfileOwner, applicationProfileId, applicationProfile.Properties, true);
                transaction.Commit();
                applicationProfile.Id = applicationProfileId;
                applicationProfile.Timestamp = timestamp;
            }
        }

        public void DeleteApplicationProfile(ApplicationProfile applicationProfile)
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // The property rows are removed before the profile row, in one transaction.
                Execute(connection, transaction, "DELETE FROM property WHERE owner_kind = @kind AND owner_id = @id", "kind", ProfileOwner, "id", applicationProfile.Id);
                Execute(connection, transaction, "DELETE FROM application_profile WHERE id = @id", "id", applicationProfile.Id);
                transaction.Commit();
            }
        }

        /// <summary>The profiles found carry neither properties nor their profile type.</summary>
        public SearchResult<ApplicationProfile> SearchApplicationProfiles(ApplicationProfileSearchCriteria searchCriteria, ApplicationProfileSortOptions sortOptions = null, ApplicationProfileQueryOptions queryOptions = null)
        {
            var filter = new Filter();
            if (searchCriteria != null)
            {
                filter.Add("id = @id", "id", searchCriteria.ApplicationProfileId);
                filter.AddText("name", "name", searchCriteria.ApplicationProfileName, searchCriteria.ApplicationProfileNameMatch);
            }

            using (var connection = Open())
            {
                return Page(connection, ProfileColumns, "application_profile", filter, Order("name", sortOptions), queryOptions, ReadProfile);
            }
        }

        private static List<ApplicationProfile> LoadProfiles(NpgsqlConnection connection, string where, bool includeProperties, params object[] arguments)
        {
            // Sorting by lower(name) groups names case-insensitively. The exact name and then the
            // id break ties, so the order is the same on every call.
            var profiles = Query(connection, null, "SELECT " + ProfileColumns + " FROM application_profile" + where + " ORDER BY lower(name), name, id", ReadProfile, arguments);
            // Returning early skips loading the type tables when there is no profile to attach
            // them to.
            if (profiles.Count == 0)
            {
                return profiles;
            }

            Dictionary<int, DeviceType> deviceTypes;
            // All device types and profile types are loaded, whatever profiles were found, and
            // indexed by profile type id.
            var profileTypes = LoadTypes(connection, null, out deviceTypes).ToDictionary(pt => pt.Id);
            foreach (var profile in profiles)
            {
                ApplicationProfileType profileType;
                // A profile whose type id is not among the loaded types gets a null ProfileType.
                profile.ProfileType = profileTypes.TryGetValue(profile.ApplicationProfileTypeId, out profileType) ? profileType : null;
            }

            if (includeProperties)
            {
                var properties = LoadProperties(connection, ProfileOwner, profiles.Select(p => p.Id));
                foreach (var profile in profiles)
                {
                    List<IProperty> list;
                    // When the profile has no stored properties it gets a new empty list, while
                    // list stays null; that is why the loop below uses list ?? new List.
                    profile.Properties = properties.TryGetValue(profile.Id, out list) ? list : new List<IProperty>();
                    if (profile.ProfileType != null)
                    {
                        foreach (var property in list ?? new List<IProperty>())
                        {
                            // A property is matched to its definition by name; the first
                            // definition with that name wins, and a name with no definition leaves
                            // Definition null.
                            property.Definition = profile.ProfileType.Properties.FirstOrDefault(d => d.Name == property.Name);
                        }
                    }
                }
            }

            return profiles;
        }

        private static ApplicationProfile ReadProfile(NpgsqlDataReader reader)
        {
            return new ApplicationProfile
            {
                Id = Int(reader, "id"),
                Name = Text(reader, "name"),
                ApplicationProfileTypeId = Int(reader, "application_profile_type_id"),
                Timestamp = Time(reader, "modified"),
                Properties = new List<IProperty>(),
            };
        }

        #endregion

        #region Jobs

        /// <summary>Created is set to now unless the job already carries one.</summary>
        public void AddJob(Job job)
        {
            // default(DateTime) counts as not set. A given Created is cut to whole microseconds so
            // the object holds the value that PostgreSQL stores.
            job.Created = job.Created == default(DateTime) ? Now() : Truncate(job.Created);
            using (var connection = Open())
            {
                Execute(connection, null,
                    "INSERT INTO job (" + JobColumns + ") VALUES (@jobId, @deviceId, @deviceName, @address, @actionId, @actionName, @groupId, @status, @returnCode, @message, @progress, @created, @completed)",
                    JobArguments(job));
            }
        }

        public Job GetJob(Guid jobId)
        {
            using (var connection = Open())
            {
                // job_id is the key, so at most one row matches; an unknown id gives null.
                return Query(connection, null, "SELECT " + JobColumns + " FROM job WHERE job_id = @jobId", ReadJob, "jobId", jobId).FirstOrDefault();
            }
        }

        /// <summary>Writes every field but Created.</summary>
        public void UpdateJob(Job job)
        {
            using (var connection = Open())
            {
                // created is left out of SET, so the stored creation time stays; JobArguments
                // still passes @created, which this statement does not use.
                int updated = Execute(connection, null,
                    "UPDATE job SET device_id = @deviceId, device_name = @deviceName, address = @address, action_id = @actionId, action_name = @actionName, group_id = @groupId, " +
                    "status = @status, return_code = @returnCode, message = @message, progress_percentage = @progress, completed = @completed WHERE job_id = @jobId",
                    JobArguments(job));
                if (updated == 0)
                {
                    // Zero affected rows means no job has this JobId.
                    throw new ObjectNotFoundException(string.Format(Strings.GenericNotFoundMessage, job.JobId));
                }
            }
        }

        public void DeleteJob(Job job)
        {
            // A null job is ignored instead of reaching job.JobId.
            if (job == null)
            {
                return;
            }

            using (var connection = Open())
            {
                Execute(connection, null, "DELETE FROM job WHERE job_id = @jobId", "jobId", job.JobId);
            }
        }

        /// <summary>
        /// Stores the job's status with the completion time, and the return code and message of
        /// the context (the job's own when there is no context); a job not stored yet is added.
        /// </summary>
        public void LogJobCompletion(Job job, ActionContext actionContext)
        {
            // Completed is overwritten with the current time on every call, even when the job
            // already had one.
            job.Completed = Now();
            if (actionContext != null)
            {
                job.ReturnCode = actionContext.ReturnCode;
                job.Message = actionContext.Message;
            }

            // A job with no creation time gets its completion time, so a row inserted by this call
            // has created equal to completed.
            if (job.Created == default(DateTime))
            {
                job.Created = job.Completed.Value;
            }

            using (var connection = Open())
            {
                // When the job_id already exists, only status, return_code, message and completed
                // change; the stored device, action, progress and created values stay. Otherwise
                // the whole job is inserted.
                Execute(connection, null,
                    "INSERT INTO job (" + JobColumns + ") VALUES (@jobId, @deviceId, @deviceName, @address, @actionId, @actionName, @groupId, @status, @returnCode, @message, @progress, @created, @completed) " +
                    "ON CONFLICT (job_id) DO UPDATE SET status = EXCLUDED.status, return_code = EXCLUDED.return_code, message = EXCLUDED.message, completed = EXCLUDED.completed",
                    JobArguments(job));
            }
        }

        /// <summary>
        /// Deletes the jobs whose completion was logged or whose status is Completed; with a date,
        /// only those completed (or, lacking a completion time, created) before it.
        /// </summary>
        public void DeleteCompletedJobs(DateTime? completedBefore)
        {
            // A row qualifies when it has a completion time or its status is Completed; either one
            // is enough.
            string sql = "DELETE FROM job WHERE (completed IS NOT NULL OR status = @completedStatus)";
            if (completedBefore.HasValue)
            {
                // COALESCE falls back to created when completed is NULL. For example, a row with
                // status Completed, no completion time and a creation time before the date is
                // deleted.
                sql += " AND COALESCE(completed, created) < @before";
            }

            using (var connection = Open())
            {
                // "before" is always passed; with no date it goes in as DBNull and the SQL does
                // not reference it.
                Execute(connection, null, sql, "completedStatus", (int)JobStatusCode.Completed, "before", completedBefore);
            }
        }

        /// <summary>An empty JobStatuses list matches every status; entries are sorted by Created.</summary>
        public SearchResult<LogEntry> SearchActionLog(ActionLogSearchCriteria searchCriteria, ActionLogSortOptions sortOptions = null, ActionLogQueryOptions queryOptions = null)
        {
            var filter = new Filter();
            if (searchCriteria != null)
            {
                // Statuses go in as an int array so one ANY condition matches any of them.
                if (searchCriteria.JobStatuses.Count > 0)
                {
                    filter.Add("status = ANY(@statuses)", "statuses", searchCriteria.JobStatuses.Select(s => (int)s).ToArray());
                }

                filter.Add("device_id = @deviceId", "deviceId", searchCriteria.DeviceId);
            }

            string direction = Direction(sortOptions);
            using (var connection = Open())
            {
                // job_id breaks ties between equal creation times, so paging is stable. ReadJob's
                // Job results are returned as LogEntry items.
                return Page<LogEntry>(connection, JobColumns, "job", filter, string.Format("created {0}, job_id {0}", direction), queryOptions, ReadJob);
            }
        }

        private static object[] JobArguments(Job job)
        {
            // The status enum is stored as its int value; ReadJob casts it back.
            return new object[]
            {
                "jobId", job.JobId, "deviceId", job.DeviceId, "deviceName", job.DeviceName, "address", job.Address, "actionId", job.ActionId,
                "actionName", job.ActionName, "groupId", job.GroupId, "status", (int)job.Status, "returnCode", job.ReturnCode, "message", job.Message,
                "progress", job.ProgressPercentage, "created", job.Created, "completed", job.Completed,
            };
        }

        private static Job ReadJob(NpgsqlDataReader reader)
        {
            return new Job
            {
                JobId = (Guid)reader["job_id"],
                DeviceId = NullableInt(reader, "device_id"),
                DeviceName = Text(reader, "device_name"),
                Address = Text(reader, "address"),
                ActionId = NullableInt(reader, "action_id"),
                ActionName = Text(reader, "action_name"),
                GroupId = NullableInt(reader, "group_id"),
                Status = (JobStatusCode)Int(reader, "status"),
                ReturnCode = NullableInt(reader, "return_code"),
                Message = Text(reader, "message"),
                ProgressPercentage = Int(reader, "progress_percentage"),
                Created = Time(reader, "created"),
                Completed = NullableTime(reader, "completed"),
            };
        }

        #endregion

        #region Type Loading and Saving

        /// <summary>
        /// Loads device types (all, or the one given) with their definitions and actions, and
        /// returns their application profile types. Each device type's ApplicationDefinition is its
        /// first profile type, given without DeviceType so the two do not refer to each other.
        /// </summary>
        private static List<ApplicationProfileType> LoadTypes(NpgsqlConnection connection, int? deviceTypeId, out Dictionary<int, DeviceType> deviceTypes)
        {
            // one decides whether each query below is limited to this device type. When it is
            // false, @deviceTypeId is still passed, as DBNull, and no SQL text uses it.
            bool one = deviceTypeId.HasValue;
            deviceTypes = Query(connection, null, "SELECT " + DeviceTypeColumns + " FROM device_type" + (one ? " WHERE id = @deviceTypeId" : string.Empty) + " ORDER BY id",
                reader => new DeviceType
                {
                    Id = Int(reader, "id"),
                    Name = Text(reader, "name"),
                    Organization = Text(reader, "organization"),
                    Enabled = Bool(reader, "enabled"),
                    Timestamp = Time(reader, "modified"),
                    Properties = new List<IPropertyDefinition>(),
                    Actions = new List<IDeviceAction>(),
                },
                "deviceTypeId", deviceTypeId).ToDictionary(dt => dt.Id);

            // Profile types are limited by their device_type_id, matching the device type query
            // above.
            var profileTypes = Query(connection, null, "SELECT " + ProfileTypeColumns + " FROM application_profile_type" + (one ? " WHERE device_type_id = @deviceTypeId" : string.Empty) + " ORDER BY id",
                reader => new ApplicationProfileType
                {
                    Id = Int(reader, "id"),
                    Name = Text(reader, "name"),
                    DeviceTypeId = Int(reader, "device_type_id"),
                    Timestamp = Time(reader, "modified"),
                    Properties = new List<IPropertyDefinition>(),
                },
                "deviceTypeId", deviceTypeId);
            var profileTypesById = profileTypes.ToDictionary(pt => pt.Id);

            // A definition belongs to a device type either directly or through one of its profile
            // types. The LEFT JOIN reaches the profile type's device_type_id, so the filter keeps
            // both kinds. Definitions owned only by a device type have no profile row and get NULL
            // p columns.
            string definitionSource = " FROM property_definition d LEFT JOIN application_profile_type p ON p.id = d.application_profile_type_id" +
                (one ? " WHERE d.device_type_id = @deviceTypeId OR p.device_type_id = @deviceTypeId" : string.Empty);
            var definitions = new Dictionary<int, PropertyDefinition>();
            // A local copy is needed because C# does not let lambdas capture an out parameter.
            var types = deviceTypes;
            // Rows come in position order, then id order, so each owner's list keeps the order in
            // which SaveDefinitions stored it.
            ForEach(connection, "SELECT " + DefinitionColumns + definitionSource + " ORDER BY d.position, d.id", reader =>
            {
                var definition = new PropertyDefinition
                {
                    Id = Int(reader, "id"),
                    Name = Text(reader, "name"),
                    Description = Text(reader, "description"),
                    UIHint = (UIHintType)Int(reader, "ui_hint"),
                    Scope = (ScopeType)Int(reader, "scope"),
                    DataType = (DataType)Int(reader, "data_type"),
                    DefaultValue = Text(reader, "default_value"),
                    Required = Bool(reader, "required"),
                    Enabled = Bool(reader, "enabled"),
                    Hidden = Bool(reader, "hidden"),
                    HasChangeEvent = Bool(reader, "has_change_event"),
                    MultiSelect = Bool(reader, "multi_select"),
                };
                // Definitions are indexed by id so the option query can find the definition for
                // each option row.
                definitions.Add(definition.Id, definition);

                DeviceType deviceType;
                ApplicationProfileType profileType;
                int? ownerTypeId = NullableInt(reader, "device_type_id");
                int? ownerProfileTypeId = NullableInt(reader, "application_profile_type_id");
                // A device_type_id takes precedence over a profile type id. A definition whose
                // owner was not loaded stays only in the index and is attached to nothing.
                if (ownerTypeId.HasValue && types.TryGetValue(ownerTypeId.Value, out deviceType))
                {
                    ((List<IPropertyDefinition>)deviceType.Properties).Add(definition);
                }
                else if (ownerProfileTypeId.HasValue && profileTypesById.TryGetValue(ownerProfileTypeId.Value, out profileType))
                {
                    ((List<IPropertyDefinition>)profileType.Properties).Add(definition);
                }
            }, "deviceTypeId", deviceTypeId);

            // definitionSource is reused as a subquery, so only options of the definitions loaded
            // above are read. They are ordered by definition, kind and position to keep the saved
            // option order.
            ForEach(connection, "SELECT o.property_definition_id, o.kind, o.name, o.display_name FROM property_option o JOIN (SELECT d.id" + definitionSource + ") od ON od.id = o.property_definition_id ORDER BY o.property_definition_id, o.kind, o.position", reader =>
            {
                PropertyDefinition definition;
                if (definitions.TryGetValue(Int(reader, "property_definition_id"), out definition))
                {
                    if (Int(reader, "kind") == SelectOptionKind)
                    {
                        definition.SelectOptions.Add(new SelectOption { Name = Text(reader, "name"), DisplayName = Text(reader, "display_name") });
                    }
                    else
                    {
                        definition.Options.Add(Text(reader, "name"));
                    }
                }
            }, "deviceTypeId", deviceTypeId);

            // Actions are read in saved position order and attached to their device type; rows for
            // device types not loaded are skipped.
            ForEach(connection, "SELECT id, device_type_id, name, description, enabled FROM device_action" + (one ? " WHERE device_type_id = @deviceTypeId" : string.Empty) + " ORDER BY position, id", reader =>
            {
                DeviceType deviceType;
                if (types.TryGetValue(Int(reader, "device_type_id"), out deviceType))
                {
                    ((List<IDeviceAction>)deviceType.Actions).Add(new DeviceAction
                    {
                        Id = Int(reader, "id"),
                        Name = Text(reader, "name"),
                        Description = Text(reader, "description"),
                        Enabled = Bool(reader, "enabled"),
                    });
                }
            }, "deviceTypeId", deviceTypeId);

            // Profile types are ordered by id, so the ApplicationDefinition copy comes from the
            // type with the lowest id. The copy shares the same Properties list object, so a
            // definition added to one list is visible through the other.
            foreach (var profileType in profileTypes)
            {
                DeviceType deviceType;
                if (deviceTypes.TryGetValue(profileType.DeviceTypeId, out deviceType))
                {
                    profileType.DeviceType = deviceType;
                    if (deviceType.ApplicationDefinition == null)
                    {
                        deviceType.ApplicationDefinition = new ApplicationProfileType
                        {
                            Id = profileType.Id,
                            Name = profileType.Name,
                            DeviceTypeId = profileType.DeviceTypeId,
                            Timestamp = profileType.Timestamp,
                            Properties = profileType.Properties,
                        };
                    }
                }
            }

            return profileTypes;
        }

        /// <summary>
        /// Updates the owner's definitions that carry their stored id, inserts the others (setting
        /// their new id), and deletes stored definitions missing from the list.
        /// </summary>
        private static void SaveDefinitions(NpgsqlConnection connection, NpgsqlTransaction transaction, string ownerColumn, int ownerId, IEnumerable<IPropertyDefinition> definitions)
        {
            // Collects the ids of every definition in the list, new or updated; stored definitions
            // not in it are deleted at the end.
            var kept = new List<int>();
            // Position follows list order. Null entries are skipped before the increment, so they
            // use up no position.
            int position = 0;
            foreach (var definition in definitions ?? Enumerable.Empty<IPropertyDefinition>())
            {
                if (definition == null)
                {
                    continue;
                }

                object[] arguments =
                {
                    "id", definition.Id, "owner", ownerId, "position", position++, "name", definition.Name, "description", definition.Description,
                    "uiHint", (int)definition.UIHint, "scope", (int)definition.Scope, "dataType", (int)definition.DataType, "defaultValue", definition.DefaultValue,
                    "required", definition.Required, "enabled", definition.Enabled, "hidden", definition.Hidden, "hasChangeEvent", definition.HasChangeEvent,
                    "multiSelect", definition.MultiSelect,
                };
                int updated = 0;
                // Only a positive id is tried as an update, and only under this owner. For
                // example, definition 7 stored for type 2 but saved for type 3 updates no row, so
                // it is inserted as a new row and its Id is replaced.
                if (definition.Id > 0)
                {
                    updated = Execute(connection, transaction,
                        "UPDATE property_definition SET position = @position, name = @name, description = @description, ui_hint = @uiHint, scope = @scope, data_type = @dataType, " +
                        "default_value = @defaultValue, required = @required, enabled = @enabled, hidden = @hidden, has_change_event = @hasChangeEvent, multi_select = @multiSelect " +
                        "WHERE id = @id AND " + ownerColumn + " = @owner",
                        arguments);
                }

                if (updated == 0)
                {
                    definition.Id = Convert.ToInt32(Scalar(connection, transaction,
                        "INSERT INTO property_definition (" + ownerColumn + ", position, name, description, ui_hint, scope, data_type, default_value, required, enabled, hidden, has_change_event, multi_select) " +
                        "VALUES (@owner, @position, @name, @description, @uiHint, @scope, @dataType, @defaultValue, @required, @enabled, @hidden, @hasChangeEvent, @multiSelect) RETURNING id",
                        arguments));
                }

                kept.Add(definition.Id);
                // Options are replaced as a whole: all stored rows for this definition are deleted
                // and the current lists are inserted in order.
                Execute(connection, transaction, "DELETE FROM property_option WHERE property_definition_id = @id", "id", definition.Id);
                // Null select options are dropped. Each one is sent as a name and display name
                // pair; plain options go in with a null display name.
                SaveOptions(connection, transaction, definition.Id, SelectOptionKind, (definition.SelectOptions ?? new List<SelectOption>()).Where(o => o != null).Select(o => new[] { o.Name, o.DisplayName }));
                SaveOptions(connection, transaction, definition.Id, OptionKind, (definition.Options ?? new List<string>()).Select(o => new[] { o, null }));
            }

            // With an empty kept list, id = ANY('{}') is false for every row, so all of the
            // owner's definitions are deleted. ownerColumn is joined into the SQL as text; the
            // callers pass fixed column names.
            Execute(connection, transaction, "DELETE FROM property_definition WHERE " + ownerColumn + " = @owner AND NOT (id = ANY(@kept))", "owner", ownerId, "kept", kept.ToArray());
        }

        private static void SaveOptions(NpgsqlConnection connection, NpgsqlTransaction transaction, int definitionId, int kind, IEnumerable<string[]> options)
        {
            int position = 0;
            foreach (var option in options)
            {
                // One insert per option. Position counts from 0 within each kind, which is the
                // order LoadTypes reads them back in.
                Execute(connection, transaction,
                    "INSERT INTO property_option (property_definition_id, kind, position, name, display_name) VALUES (@id, @kind, @position, @name, @displayName)",
                    "id", definitionId, "kind", kind, "position", position++, "name", option[0], "displayName", option[1]);
            }
        }

        /// <summary>Same rules as SaveDefinitions, for the actions of a device type.</summary>
        private static void SaveActions(NpgsqlConnection connection, NpgsqlTransaction transaction, int deviceTypeId, IEnumerable<IDeviceAction> actions)
        {
            // Works like SaveDefinitions but has no options: a positive id is updated within this
            // device type, otherwise a new row is inserted and its id is set on the action.
            var kept = new List<int>();
            int position = 0;
            foreach (var action in actions ?? Enumerable.Empty<IDeviceAction>())
            {
                if (action == null)
                {
                    continue;
                }

                object[] arguments =
                {
                    "id", action.Id, "owner", deviceTypeId, "position", position++, "name", action.Name, "description", action.Description, "enabled", action.Enabled,
                };
                int updated = 0;
                if (action.Id > 0)
                {
                    updated = Execute(connection, transaction,
                        "UPDATE device_action SET position = @position, name = @name, description = @description, enabled = @enabled WHERE id = @id AND device_type_id = @owner",
                        arguments);
                }

                if (updated == 0)
                {
                    // Reached both for new actions and for ids that matched no row of this device
                    // type; either way the action gets the newly inserted id.
                    action.Id = Convert.ToInt32(Scalar(connection, transaction,
                        "INSERT INTO device_action (device_type_id, position, name, description, enabled) VALUES (@owner, @position, @name, @description, @enabled) RETURNING id",
                        arguments));
                }

                kept.Add(action.Id);
            }

            // Deletes the type's actions whose ids were not kept; an empty or null action list
            // removes all of them.
            Execute(connection, transaction, "DELETE FROM device_action WHERE device_type_id = @owner AND NOT (id = ANY(@kept))", "owner", deviceTypeId, "kept", kept.ToArray());
        }

        #endregion

        #region Properties

        /// <summary>
        /// Writes the properties by name, setting their ids; with replace the owner's other
        /// properties are removed first.
        /// </summary>
        private static void SaveProperties(NpgsqlConnection connection, NpgsqlTransaction transaction, int ownerKind, int ownerId, IEnumerable<IProperty> properties, bool replace)
        {
            if (replace)
            {
                // With replace, the owner's rows are deleted first, so the ON CONFLICT below only
                // meets duplicate names within this same list.
                Execute(connection, transaction, "DELETE FROM property WHERE owner_kind = @kind AND owner_id = @owner", "kind", ownerKind, "owner", ownerId);
            }

            foreach (var property in properties ?? Enumerable.Empty<IProperty>())
            {
                if (property == null)
                {
                    continue;
                }

                // The upsert keys on owner and name. A name that appears twice keeps the last
                // value, and RETURNING id gives the existing row's id when the row is updated, so
                // ids survive partial updates.
                property.Id = Convert.ToInt32(Scalar(connection, transaction,
                    "INSERT INTO property (owner_kind, owner_id, name, value) VALUES (@kind, @owner, @name, @value) " +
                    "ON CONFLICT (owner_kind, owner_id, name) DO UPDATE SET value = EXCLUDED.value RETURNING id",
                    "kind", ownerKind, "owner", ownerId, "name", property.Name, "value", property.Value));
            }
        }

        private static Dictionary<int, List<IProperty>> LoadProperties(NpgsqlConnection connection, int ownerKind, IEnumerable<int> ownerIds)
        {
            var properties = new Dictionary<int, List<IProperty>>();
            // One query covers all owners through an id array. ORDER BY id keeps each owner's list
            // in insertion order. Owners with no rows get no entry in the dictionary.
            ForEach(connection, "SELECT id, owner_id, name, value FROM property WHERE owner_kind = @kind AND owner_id = ANY(@owners) ORDER BY id", reader =>
            {
                int ownerId = Int(reader, "owner_id");
                List<IProperty> list;
                if (!properties.TryGetValue(ownerId, out list))
                {
                    list = new List<IProperty>();
                    properties.Add(ownerId, list);
                }

                list.Add(new Property { Id = Int(reader, "id"), Name = Text(reader, "name"), Value = Text(reader, "value") });
            }, "kind", ownerKind, "owners", ownerIds.ToArray());
            return properties;
        }

        private static void AttachProperties(NpgsqlConnection connection, int ownerKind, IEnumerable<IDeviceConfiguration> owners)
        {
            // The owners are materialized once, so the ids sent to the query and the objects
            // updated below come from the same enumeration.
            var list = owners.ToList();
            if (list.Count == 0)
            {
                return;
            }

            var properties = LoadProperties(connection, ownerKind, list.Select(o => o.Id));
            foreach (var owner in list)
            {
                List<IProperty> ownProperties;
                if (!properties.TryGetValue(owner.Id, out ownProperties))
                {
                    ownProperties = new List<IProperty>();
                }

                // The setter is chosen by interface. An owner that is neither IDevice nor
                // IDeviceGroup keeps its Properties unchanged.
                if (owner is IDevice)
                {
                    ((IDevice)owner).Properties = ownProperties;
                }
                else if (owner is IDeviceGroup)
                {
                    ((IDeviceGroup)owner).Properties = ownProperties;
                }
            }
        }

        #endregion

        #region Search Helpers

        /// <summary>Collects the conditions of a search, each value going in as a parameter.</summary>
        private sealed class Filter
        {
            /// <summary>
            /// SQL fragments joined with AND. Values never go into this text; they go into
            /// Arguments.
            /// </summary>
            private readonly List<string> _conditions = new List<string>();

            /// <summary>
            /// Alternating parameter names and values, the layout that Command expects. Page passes
            /// the same arguments to both the count query and the page query.
            /// </summary>
            public List<object> Arguments { get; } = new List<object>();

            public string Where
            {
                // Empty when there are no conditions, so callers can append it after the source
                // without checking.
                get { return _conditions.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", _conditions); }
            }

            /// <summary>Adds the condition unless the value is null.</summary>
            public void Add(string condition, string name, object value)
            {
                // Only null skips the condition; 0, false or an empty string are added as real
                // conditions.
                if (value == null)
                {
                    return;
                }

                _conditions.Add(condition);
                Arguments.Add(name);
                Arguments.Add(value);
            }

            /// <summary>Equals is case-sensitive; the other match types ignore case. Null or empty matches all.</summary>
            public void AddText(string column, string name, string value, StringMatchType match)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                string condition;
                // strpos is used instead of LIKE, so % and _ in the value match themselves. For
                // example, "ab" against "Cab" gives strpos 2: Contains matches, StartsWith does
                // not.
                switch (match)
                {
                    case StringMatchType.Equals:
                        condition = "{0} = @{1}";
                        break;
                    case StringMatchType.ExactIgnoreCase:
                        condition = "lower({0}) = lower(@{1})";
                        break;
                    case StringMatchType.StartsWith:
                        condition = "strpos(lower({0}), lower(@{1})) = 1";
                        break;
                    default:
                        condition = "strpos(lower({0}), lower(@{1})) > 0";
                        break;
                }

                // The column and parameter name are formatted into the SQL text; only the value is
                // sent as a parameter.
                Add(string.Format(condition, column, name), name, value);
            }
        }

        /// <summary>Counts all matching rows into TotalItems and returns the requested page (PageSize 0 = all).</summary>
        private static SearchResult<T> Page<T>(NpgsqlConnection connection, string columns, string source, Filter filter, string orderBy, QueryOptions queryOptions, Func<NpgsqlDataReader, T> read)
        {
            var result = new SearchResult<T>();
            // The count uses the same source and filter as the page, so TotalItems covers every
            // page. It is a separate statement, so rows changing between the two can make the
            // count and the page disagree.
            result.TotalItems = Convert.ToInt32(Scalar(connection, null, "SELECT count(*) FROM " + source + filter.Where, filter.Arguments.ToArray()));

            // A copy, so the paging parameters are not added to the filter's own list.
            var arguments = new List<object>(filter.Arguments);
            string sql = "SELECT " + columns + " FROM " + source + filter.Where + " ORDER BY " + orderBy;
            if (queryOptions != null && queryOptions.PageSize > 0)
            {
                sql += " LIMIT @pageSize OFFSET @pageOffset";
                // A PageNumber below 1 is treated as 1, and the offset is computed as a long. For
                // example, PageSize 20 with PageNumber 3 gives offset 40, and PageNumber 0 gives
                // offset 0.
                arguments.AddRange(new object[] { "pageSize", queryOptions.PageSize, "pageOffset", (long)(Math.Max(queryOptions.PageNumber, 1) - 1) * queryOptions.PageSize });
            }

            result.Items = Query(connection, null, sql, read, arguments.ToArray());
            return result;
        }

        /// <summary>Sorts by the column ignoring case, then by the column, then (the kind of row and) the id.</summary>
        private static string Order(string column, SortOptions sortOptions, bool byType = false)
        {
            // For example, Order("name", descending, true) gives "lower(name) DESC, name DESC,
            // type, id DESC". type has no direction, so it always sorts ascending.
            return string.Format("lower({0}) {1}, {0} {1}, {2}id {1}", column, Direction(sortOptions), byType ? "type, " : string.Empty);
        }

        private static string Direction(SortOptions sortOptions)
        {
            // Null options or any order other than Descending sort ascending.
            return sortOptions != null && sortOptions.SortOrder == SortOrder.Descending ? "DESC" : "ASC";
        }

        #endregion

        #region Command Helpers

        /// <summary>Builds a command; arguments alternate parameter name and value, null going in as DBNull.</summary>
        private static NpgsqlCommand Command(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, object[] arguments)
        {
            var command = new NpgsqlCommand(sql, connection, transaction);
            // Names sit at even indexes and values after them; i + 1 < Length drops a trailing
            // name that has no value. A name that is not a string throws InvalidCastException.
            for (int i = 0; i + 1 < arguments.Length; i += 2)
            {
                // Null values become DBNull; the parameter's database type is inferred from the
                // value's CLR type.
                command.Parameters.Add(new NpgsqlParameter((string)arguments[i], arguments[i + 1] ?? DBNull.Value));
            }

            return command;
        }

        private static int Execute(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, params object[] arguments)
        {
            using (var command = Command(connection, transaction, sql, arguments))
            {
                // Returns the affected row count, which callers use as their not-found check.
                return command.ExecuteNonQuery();
            }
        }

        private static object Scalar(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, params object[] arguments)
        {
            using (var command = Command(connection, transaction, sql, arguments))
            {
                // Returns the first column of the first row, which here is the id from RETURNING
                // or a count(*).
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs without a transaction and is used here only for reads done on a plain connection.
        /// </summary>
        private static void ForEach(NpgsqlConnection connection, string sql, Action<NpgsqlDataReader> row, params object[] arguments)
        {
            using (var command = Command(connection, null, sql, arguments))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    row(reader);
                }
            }
        }

        /// <summary>
        /// Reads every row into a list before the reader closes, so the result stays usable after
        /// the connection is disposed.
        /// </summary>
        private static List<T> Query<T>(NpgsqlConnection connection, NpgsqlTransaction transaction, string sql, Func<NpgsqlDataReader, T> read, params object[] arguments)
        {
            var items = new List<T>();
            using (var command = Command(connection, transaction, sql, arguments))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    items.Add(read(reader));
                }
            }

            return items;
        }

        private static string Text(NpgsqlDataReader reader, string column)
        {
            object value = reader[column];
            // NULL becomes null; a column value that is not text throws InvalidCastException.
            return value is DBNull ? null : (string)value;
        }

        private static int Int(NpgsqlDataReader reader, string column)
        {
            // NULL reads as 0, which is also what unset ids read as elsewhere.
            return NullableInt(reader, column) ?? 0;
        }

        private static int? NullableInt(NpgsqlDataReader reader, string column)
        {
            object value = reader[column];
            // Convert.ToInt32 accepts smallint and bigint values; a bigint outside the int range
            // throws OverflowException.
            return value is DBNull ? (int?)null : Convert.ToInt32(value);
        }

        private static bool Bool(NpgsqlDataReader reader, string column)
        {
            object value = reader[column];
            // NULL reads as false.
            return !(value is DBNull) && (bool)value;
        }

        private static DateTime Time(NpgsqlDataReader reader, string column)
        {
            // NULL reads as DateTime.MinValue, the default of DateTime.
            return NullableTime(reader, column) ?? default(DateTime);
        }

        private static DateTime? NullableTime(NpgsqlDataReader reader, string column)
        {
            object value = reader[column];
            // The cast needs a timestamp column; NULL becomes null.
            return value is DBNull ? (DateTime?)null : (DateTime)value;
        }

        /// <summary>The current time to whole microseconds, the precision PostgreSQL keeps, so it round-trips.</summary>
        private static DateTime Now()
        {
            // Uses local time, not UTC.
            return Truncate(DateTime.Now);
        }

        private static DateTime Truncate(DateTime value)
        {
            // A tick is 100 ns, so dropping ticks % 10 keeps whole microseconds; for example ticks
            // ending in 1234567 become 1234560. Kind is kept.
            return new DateTime(value.Ticks - value.Ticks % 10, value.Kind);
        }

        #endregion
    }
}
