using System;
using System.Linq;
using System.Threading;
using NUnit.Framework;
using QuaveVio.DeviceManagement.Contracts;
using QuaveVio.DeviceManagement.Model;
using QuaveVio.DeviceManagement.Services;

namespace QuaveVio.DeviceManagement.Tests
{
    /// <summary>Starts the back end once, as the host does, from the test assembly's App.config.</summary>
    [SetUpFixture]
    public class TestSetup
    {
        [OneTimeSetUp]
        public void StartService()
        {
            ServiceSupportManager.ReadyStart(true);
        }

        /// <summary>A name no earlier run of the tests has stored.</summary>
        public static string Unique(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        public static DeviceType HostDeviceType(DeviceManager manager)
        {
            return manager.GetDeviceTypes().Single(t => t.Name == "HostDevice");
        }

        /// <summary>Adds an application profile of the stand-in plug-in's profile type.</summary>
        public static ApplicationProfile AddProfile(DeviceManager manager, params IProperty[] properties)
        {
            var profileType = manager.GetApplicationProfileTypes().First(t => t.DeviceType.Name == "HostDevice");
            var profile = new ApplicationProfile { Name = Unique("profile"), ApplicationProfileTypeId = profileType.Id, Properties = properties };
            profile.Id = manager.AddApplicationProfile(profile);
            return manager.GetApplicationProfile(profile.Id);
        }

        public static Device NewDevice(DeviceManager manager, ApplicationProfile profile, string address)
        {
            return new Device
            {
                Name = Unique("device"),
                Address = address,
                DeviceTypeId = HostDeviceType(manager).Id,
                ApplicationProfileId = profile.Id,
                Username = "admin",
                Password = "secret",
                Properties = new[] { new Property { Name = "Port", Value = "2222" } }
            };
        }

        /// <summary>Waits until the condition holds, for at most 20 seconds.</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>A fresh address on the loopback range, so that no test takes another's device.</summary>
        public static string NewAddress()
        {
            var bytes = Guid.NewGuid().ToByteArray();
            return string.Format("127.{0}.{1}.{2}", bytes[0], bytes[1], Math.Max((int)bytes[2], 1));
        }
    }

    /// <summary>Tests with a DeviceManager and an application profile of their own.</summary>
    public abstract class DeviceManagerTests
    {
        protected DeviceManager _manager;
        protected ApplicationProfile _profile;

        [OneTimeSetUp]
        public void SetUp()
        {
            _manager = new DeviceManager();
            _profile = TestSetup.AddProfile(_manager);
        }
    }
}
