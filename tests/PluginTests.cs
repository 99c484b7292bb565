/*
 * Drives the jobs that DeviceManager forwards to the HostDevice plug-in: reading its icon,
 * managing files in its folder, reacting to a property change, guarding deletes and producing
 * device content. The file test runs a full save, list, rename and delete cycle and removes what
 * it creates, including a file written straight to disk, so later runs start from the same folder.
 * The device tests add devices with fresh addresses under the fixture's profile.
 */
using System.IO;
using System.Linq;
using NUnit.Framework;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Services;

namespace QuaveVio.DeviceManagement.Tests
{
    /// <summary>Jobs that DeviceManager hands to the plug-in: icons, files, property events, deletes, content.</summary>
    [TestFixture]
    public class PluginTests : DeviceManagerTests
    {
        [Test]
        public void IconIsReadFromThePluginAssembly()
        {
            var icon = _manager.GetDeviceTypeIcons().Single(i => i.DeviceTypeName == "HostDevice");
            // A PNG image starts with the byte 0x89 followed by "PNG", so comparing four bytes
            // checks the icon format without comparing the whole image.
            CollectionAssert.AreEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, icon.IconData.Take(4).ToArray());
        }

        [Test]
        public void FileIsSavedListedRenamedAndDeleted()
        {
            string name = TestSetup.Unique("settings") + ".txt", renamed = TestSetup.Unique("renamed") + ".txt";
            var constraint = _manager.GetFileConstraint("HostDevice");
            StringAssert.Contains(".txt", constraint.AllowedExtensions);
            Assert.Greater(constraint.MaximumFileSize, 0);

            _manager.SaveFile("HostDevice", name, new byte[] { 1, 2, 3 });
            var item = _manager.GetFolderItems("HostDevice").Single(i => i.Name == name);
            Assert.AreEqual(3, item.Size);

            // The last argument is false here and for the file delete, and true only for the
            // folder delete further down.
            _manager.RenameFolderItem("HostDevice", name, renamed, false);
            var names = _manager.GetFolderItems("HostDevice").Select(i => i.Name).ToList();
            CollectionAssert.Contains(names, renamed);
            CollectionAssert.DoesNotContain(names, name);

            _manager.DeleteFolderItem("HostDevice", renamed, false);
            CollectionAssert.DoesNotContain(_manager.GetFolderItems("HostDevice").Select(i => i.Name).ToList(), renamed);

            // other sits in the directory the plug-in reported for the saved file, but with a .bin
            // extension.
            string folder = TestSetup.Unique("folder"), other = Path.Combine(Path.GetDirectoryName(item.FullPath), TestSetup.Unique("other") + ".bin");
            // The fourth argument puts the file under folder/inner, giving folder a subfolder for
            // the delete at the end.
            _manager.SaveFile("HostDevice", name, new byte[] { 1 }, Path.Combine(folder, "inner"));
            // Written straight to disk, not through SaveFile, so only the plug-in's own filtering
            // decides whether it appears among the ConfigFile options.
            File.WriteAllBytes(other, new byte[] { 1 });
            _manager.SaveFile("HostDevice", name, new byte[] { 1 });
            var configFile = _manager.GetDeviceType(TestSetup.HostDeviceType(_manager).Id).Properties.Single(p => p.Name == "ConfigFile");
            CollectionAssert.DoesNotContain(configFile.SelectOptions.Select(o => o.Name).ToList(), Path.GetFileName(other), "the plug-in leaves out files it does not allow");
            File.Delete(other);
            _manager.DeleteFolderItem("HostDevice", name, false);
            _manager.DeleteFolderItem("HostDevice", folder, true);
            CollectionAssert.DoesNotContain(_manager.GetFolderItems("HostDevice").Select(i => i.Name).ToList(), folder, "a folder with a subfolder is deleted");
        }

        [Test]
        public void FilePathOutsideThePluginFolderIsRefused()
        {
            // A name or subfolder containing ".." would reach outside the plug-in folder; both
            // saving and listing reject it with ValidationException.
            Assert.Throws<ValidationException>(() => _manager.SaveFile("HostDevice", Path.Combine("..", "escaped.txt"), new byte[] { 1 }));
            Assert.Throws<ValidationException>(() => _manager.GetFolderItems("HostDevice", Path.Combine("..", "..")));
        }

        [Test]
        public void PropertyChangeLetsThePluginSetAnotherProperty()
        {
            var device = TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress());
            // Port starts at 22; after the plug-in handles the Protocol change to telnet it is
            // expected to read 23.
            device.Properties = new[] { new Property { Name = "Protocol", Value = "telnet" }, new Property { Name = "Port", Value = "22" } };

            var properties = _manager.OnDevicePropertyChange(device, _profile, "Protocol");

            Assert.AreEqual("23", properties.Single(p => p.Name == "Port").Value);
            var telnet = properties.Single(p => p.Name == "Protocol").Definition.SelectOptions.Single(o => o.Name == "telnet");
            Assert.AreEqual("Telnet", telnet.DisplayName, "the option's display name comes from the translations saved at start");
        }

        [Test]
        public void LockedDeviceIsKeptUnlessTheDeleteIsForced()
        {
            var device = TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress());
            device.Properties = new[] { new Property { Name = "Locked", Value = "true" } };
            device.Id = _manager.AddDevice(device);

            // With Locked set to "true", the plain delete throws and the device can still be read
            // afterwards.
            Assert.That(() => _manager.TryDeleteDevice(device), Throws.Exception);
            Assert.AreEqual(device.Address, _manager.GetDevice(device.Id).Address);

            // The second argument forces the delete past the lock.
            _manager.TryDeleteDevice(device, true);
            Assert.Throws<ObjectNotFoundException>(() => _manager.GetDevice(device.Id));
        }

        [Test]
        public void ContentDescribesTheDevice()
        {
            var device = _manager.GetDevice(_manager.AddDevice(TestSetup.NewDevice(_manager, _profile, TestSetup.NewAddress())));
            string fileName, contentType;
            // The null third argument is passed to GetContent as is; the using block disposes the
            // returned stream after reading.
            using (var reader = new StreamReader(_manager.GetContent(device, _profile, null, out fileName, out contentType)))
            {
                StringAssert.Contains(device.Address, reader.ReadToEnd());
            }
            Assert.AreEqual(device.Name + ".txt", fileName);
            Assert.AreEqual("text/plain", contentType);
        }
    }
}
