/*
 * Checks that device import and export through the fixture's DeviceManager keep to the CSV layout,
 * and that import from an OM list read through a file URI adds only matching rows. Every test
 * builds fresh addresses and names with TestSetup, so rows stored by earlier runs never collide,
 * while _manager and _profile come from DeviceManagerTests.
 */
using System.IO;
using System.Linq;
using System.Text;
using NUnit.Framework;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Model.Search;
using QuaveVio.DeviceManagement.Services;

namespace QuaveVio.DeviceManagement.Tests
{
    /// <summary>CSV import and export, and the import from the OM server's stand-in device list.</summary>
    [TestFixture]
    public class ImportExportTests : DeviceManagerTests
    {
        [Test]
        public void CsvImportAddsTheGoodRowAndReportsTheBadOne()
        {
            // The rows cover four cases, six rows in all: one valid, one whose Port is not a
            // number, one naming an absent profile, and three naming an absent group.
            string good = TestSetup.NewAddress(), bad = TestSetup.NewAddress(), noProfile = TestSetup.NewAddress(), name = TestSetup.Unique("import") + ".csv";
            string[] ungrouped = { TestSetup.NewAddress(), TestSetup.NewAddress(), TestSetup.NewAddress() };
            var csv = "Name,IP,ApplicationProfile,DeviceType,DeviceGroup,Properties,InheritPropertyFromGroup,SerialNumber,Username,Password\n"
                + TestSetup.Unique("good") + "," + good + "," + _profile.Name + ",HostDevice,,Port=2022,N,SN-1,admin,pw\n"
                + TestSetup.Unique("bad") + "," + bad + "," + _profile.Name + ",HostDevice,,Port=twenty,N,SN-2,admin,pw\n"
                + TestSetup.Unique("lost") + "," + noProfile + ",no such profile,HostDevice,,Port=2022,N,SN-3,admin,pw\n"
                + string.Concat(ungrouped.Select(a => TestSetup.Unique("ungrouped") + "," + a + "," + _profile.Name + ",HostDevice,no such group,Port=2022,N,SN-4,admin,pw\n"));
            string stale = Path.Combine(Path.GetTempPath(), name);
            // The temp file holds the CSV twice, twelve rows, so if import read this path instead
            // of the given bytes the count asserted below would be 12, not 6.
            File.WriteAllText(stale, csv + csv.Replace(_profile.Name, "stale rows"));

            // Only the in-memory bytes carry the rows under test; the name alone matches the temp
            // file.
            var statuses = _manager.ImportDevices(new BufferedFile { Name = name, Data = Encoding.UTF8.GetBytes(csv) });
            // Deleted before any assert runs, so a failing assert does not leave the file behind.
            File.Delete(stale);

            Assert.AreEqual(6, statuses.Count, "a stale temp file of the same name adds no rows");
            Assert.IsFalse(statuses.Single(s => s.Device.Address == noProfile).Succeeded, "a row whose profile is missing fails alone");
            // All three rows share one absent group name, so a result remembered from the first
            // lookup would also decide the next two; the test expects all three to succeed.
            Assert.IsTrue(statuses.Where(s => ungrouped.Contains(s.Device.Address)).All(s => s.Succeeded), "a missing group is not cached");
            var goodStatus = statuses.Single(s => s.Device.Address == good);
            Assert.IsTrue(goodStatus.Succeeded, goodStatus.ErrorMessage);
            // Reading the device back from the store shows that the "Port=2022" column was parsed
            // into a property, not just accepted.
            Assert.AreEqual("2022", _manager.GetDevice(good).Properties.Single(p => p.Name == "Port").Value);
            var badStatus = statuses.Single(s => s.Device.Address == bad);
            Assert.IsFalse(badStatus.Succeeded);
            Assert.IsNotEmpty(badStatus.ErrorMessage);
        }

        [Test]
        public void ExportWritesTheHeaderAndEachDevice()
        {
            var device = TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress());
            _manager.AddDevice(device);

            var file = _manager.ExportDevices(new DeviceSearchCriteria { Address = device.Address });
            // Splitting on both CR and LF and dropping empty entries yields the header plus one
            // row, whatever line ending the export uses.
            var lines = Encoding.UTF8.GetString(file.Data).Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

            Assert.AreEqual(2, lines.Length);
            StringAssert.StartsWith("Name,IP,ApplicationProfile,DeviceType", lines[0]);
            // The row starts with the device's name, address, profile name and type name, and ends
            // with the username and password that TestSetup.NewDevice set.
            StringAssert.StartsWith(device.Name + "," + device.Address + "," + _profile.Name + ",HostDevice,", lines[1]);
            StringAssert.Contains("Port=2222", lines[1]);
            StringAssert.EndsWith(",admin,secret", lines[1]);
        }

        [Test]
        public void OMImportAddsTheServersDevicesOfTheType()
        {
            string address = TestSetup.NewAddress();
            string list = Path.Combine(Path.GetTempPath(), TestSetup.Unique("om") + ".txt");
            // The list has a leading "#" line, one Generic row with the fresh address and one
            // Unknown row; one status is expected, so the Unknown row yields none.
            File.WriteAllText(list, "# type,name,address,serial\nGeneric,om-host," + address + ",SN-9\nUnknown,other,10.9.9.9,SN-0\n");

            var statuses = _manager.ImportDevicesFromOM(TestSetup.HostDeviceType(_manager), _profile.Id, new System.Uri(list).AbsoluteUri);

            Assert.AreEqual(1, statuses.Count);
            Assert.IsTrue(statuses[0].Succeeded, statuses[0].ErrorMessage);
            Assert.AreEqual("SN-9", _manager.GetDevice(address).SerialNumber);
        }

        [Test]
        public void OMImportFromAnUnreachableServerFails()
        {
            // The URI points at a temp path that is never written.
            string missing = new System.Uri(Path.Combine(Path.GetTempPath(), TestSetup.Unique("absent"))).AbsoluteUri;
            Assert.Throws<ServiceNotAvailableException>(() => _manager.ImportDevicesFromOM(TestSetup.HostDeviceType(_manager), _profile.Id, missing));
        }
    }
}
