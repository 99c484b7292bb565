/*
 * Exercises storage through DeviceManager and compares it with reads made directly through
 * SqlRepository. Through the manager, passwords and the AdminPassword property read back plain,
 * while the direct read shows different stored values; that is how the tests check encryption
 * without knowing its form. Devices, groups and application profiles are added, read, changed or
 * refused, and deleted. The search test builds its own profile, so its totals count only its own
 * three devices.
 */
using System.Linq;
using NUnit.Framework;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Model.Search;
using QuaveVio.DeviceManagement.Repositories;
using QuaveVio.DeviceManagement.Services;

namespace QuaveVio.DeviceManagement.Tests
{
    /// <summary>Jobs that store and read data, through DeviceManager and the PostgreSQL repository.</summary>
    [TestFixture]
    public class RepositoryJobsTests : DeviceManagerTests
    {
        [Test]
        public void DeviceIsAddedReadChangedAndDeleted()
        {
            var device = TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress());
            // AdminPassword is set beside Port so that both the Password field and a property
            // value can be checked for encryption.
            device.Properties = new[] { new Property { Name = "Port", Value = "2222" }, new Property { Name = "AdminPassword", Value = "hunter2" } };
            int id = _manager.AddDevice(device);

            var stored = _manager.GetDevice(id);
            Assert.AreEqual(device.Name, stored.Name);
            Assert.AreEqual("secret", stored.Password, "the password is stored encrypted and read back plain");
            Assert.AreEqual("hunter2", stored.Properties.Single(p => p.Name == "AdminPassword").Value);
            // A new SqlRepository reads the same row directly, not through DeviceManager, so it
            // shows the values as stored.
            var raw = new SqlRepository().GetDevice(id);
            Assert.AreNotEqual("secret", raw.Password, "the plug-in's save event does not store it plain");
            Assert.AreNotEqual("hunter2", raw.Properties.Single(p => p.Name == "AdminPassword").Value);
            Assert.AreEqual("2222", stored.Properties.Single(p => p.Name == "Port").Value);

            stored.Name = TestSetup.Unique("renamed");
            stored.Properties.Single(p => p.Name == "Port").Value = "2200";
            // stored is the object just read, so the update carries the new name and Port 2200 for
            // the same id.
            _manager.UpdateDevice(id, stored);
            var changed = _manager.GetDevice(id);
            Assert.AreEqual(stored.Name, changed.Name);
            Assert.AreEqual("2200", changed.Properties.Single(p => p.Name == "Port").Value);
            // Looking the device up by address still finds the same id after the rename.
            Assert.AreEqual(id, _manager.GetDevice(device.Address).Id);

            _manager.DeleteDevice(changed);
            Assert.Throws<ObjectNotFoundException>(() => _manager.GetDevice(id));
        }

        [Test]
        public void DeviceWithATakenAddressIsRefused()
        {
            var device = TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress());
            _manager.AddDevice(device);
            // An address made of digits and dots has no letters, so ToUpperInvariant returns it
            // unchanged and the twin's address equals the first device's.
            var twin = TestSetup.NewDevice(_manager, _profile, device.Address.ToUpperInvariant());
            Assert.Throws<DeviceTakenException>(() => _manager.AddDevice(twin));
        }

        [Test]
        public void PropertyOutsideItsDataTypeIsRefused()
        {
            var device = TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress());
            // Port must hold a number, so this value makes AddDevice throw ValidationException.
            device.Properties = new[] { new Property { Name = "Port", Value = "not a number" } };
            Assert.Throws<ValidationException>(() => _manager.AddDevice(device));
        }

        [Test]
        public void GroupHoldsItsDevicesAndGivesThemItsProperties()
        {
            var group = new DeviceGroup
            {
                Name = TestSetup.Unique("group"),
                DeviceTypeId = TestSetup.HostDeviceType(_manager).Id,
                ApplicationProfileId = _profile.Id,
                Username = "groupuser",
                Password = "grouppass",
                Properties = new[] { new Property { Name = "Port", Value = "8022" } }
            };
            var member = TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress());
            // The member keeps Port 2222 from NewDevice; reading 8022 back shows that, with
            // InheritProperties true, the group's value replaced its own.
            member.InheritProperties = true;
            group.Devices = new[] { member };
            int groupId = _manager.AddDeviceGroup(group);

            var stored = _manager.GetDeviceGroup(groupId);
            Assert.AreEqual(group.Name, stored.Name);
            var storedMember = stored.Devices.Single();
            Assert.AreEqual(member.Address, storedMember.Address);
            Assert.AreEqual("8022", storedMember.Properties.Single(p => p.Name == "Port").Value);
            // Group and member pass through one add together; reading back "secret" shows that the
            // member's password was not encrypted a second time.
            Assert.AreEqual("secret", _manager.GetDevice(storedMember.Id).Password, "encrypted once");

            // This group has the same name and device type as the stored one, so the add is
            // refused.
            Assert.Throws<ValidationException>(() => _manager.AddDeviceGroup(new DeviceGroup { Name = group.Name, DeviceTypeId = group.DeviceTypeId, ApplicationProfileId = _profile.Id }));

            // Deleted with the second argument true; a search by name then finds no group.
            _manager.DeleteDeviceGroup(stored, true);
            Assert.AreEqual(0, _manager.SearchDeviceGroups(new DeviceGroupSearchCriteria { DeviceGroupName = group.Name }).TotalItems);

            var kept = new DeviceGroup { Name = TestSetup.Unique("group"), DeviceTypeId = group.DeviceTypeId, ApplicationProfileId = _profile.Id,
                Devices = new[] { TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress()) } };
            // Deleted without the flag, the group's device stays and can still be found by
            // address.
            _manager.DeleteDeviceGroup(_manager.GetDeviceGroup(_manager.AddDeviceGroup(kept)));
            var keptDevice = _manager.GetDevice(kept.Devices.Single().Address);
            Assert.AreEqual("secret", keptDevice.Password);
            Assert.AreNotEqual("secret", new SqlRepository().GetDevice(keptDevice.Id).Password, "a device kept from a deleted group stays encrypted");
        }

        [Test]
        public void ProfileIsAddedFoundByNameChangedAndDeleted()
        {
            var profile = TestSetup.AddProfile(_manager, new Property { Name = "Site", Value = "Building 7" });
            var typeId = profile.ApplicationProfileTypeId;
            // TestSetup.AddProfile returns the profile as read back after the add, so Site here is
            // the stored value.
            Assert.AreEqual("Building 7", profile.Properties.Single(p => p.Name == "Site").Value);
            Assert.AreEqual(profile.Id, _manager.GetApplicationProfileByName(profile.Name).Id);
            Assert.Throws<ValidationException>(() => _manager.AddApplicationProfile(new ApplicationProfile { Name = profile.Name, ApplicationProfileTypeId = typeId }));
            // An add whose only property is named "Nope" is refused as well, while Site was
            // accepted above.
            Assert.Throws<ValidationException>(() => _manager.AddApplicationProfile(new ApplicationProfile { Name = TestSetup.Unique("profile"), ApplicationProfileTypeId = typeId,
                Properties = new IProperty[] { new Property { Name = "Nope", Value = "x" } } }));

            profile.Name = TestSetup.Unique("profile");
            profile.Properties = new IProperty[] { new Property { Name = "Site", Value = "Building 9" } };
            // OnEditApplicationProfile returns the edited properties before anything is stored;
            // Site already reads Building 9.
            Assert.AreEqual("Building 9", _manager.OnEditApplicationProfile(profile).Single(p => p.Name == "Site").Value);
            _manager.UpdateApplicationProfile(profile.Id, profile);
            var stored = _manager.GetApplicationProfile(profile.Id);
            Assert.AreEqual(profile.Name, stored.Name);
            Assert.AreEqual("Building 9", stored.Properties.Single(p => p.Name == "Site").Value);

            _manager.DeleteApplicationProfile(profile);
            Assert.AreEqual(0, _manager.SearchApplicationProfiles(new ApplicationProfileSearchCriteria { ApplicationProfileId = profile.Id }).TotalItems);
        }

        [Test]
        public void SearchReturnsOnePageAndTheTotal()
        {
            var profile = TestSetup.AddProfile(_manager);
            for (int i = 0; i < 3; i++)
            {
                _manager.AddDevice(TestSetup.NewDevice(_manager, profile, TestSetup.NewAddress()));
            }
            var criteria = new DeviceSearchCriteria { ApplicationProfileId = profile.Id };
            // Three devices in pages of two, sorted by name descending: page 1 holds the first two
            // and page 2 only the third, while TotalItems still counts all three.
            var page = _manager.SearchDeviceConfigurations(criteria,
                new DeviceSortOptions { SortProperty = DeviceSortProperties.Name, SortOrder = Contracts.SortOrder.Descending },
                new DeviceQueryOptions { PageNumber = 2, PageSize = 2 });

            Assert.AreEqual(3, page.TotalItems);
            Assert.AreEqual(1, page.Items.Count);
            // The single item on page 2 must be the last of the same three devices in descending
            // order.
            var all = _manager.SearchDeviceConfigurations(criteria, new DeviceSortOptions { SortOrder = Contracts.SortOrder.Descending }).Items;
            Assert.AreEqual(all.Last().Name, page.Items[0].Name);
        }
    }
}
