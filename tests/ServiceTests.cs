using System.IO;
using System.Linq;
using NUnit.Framework;
using QuaveVio.DeviceManagement.Services;

namespace QuaveVio.DeviceManagement.Tests
{
    /// <summary>Service start and stop, and the version information.</summary>
    [TestFixture]
    public class ServiceTests
    {
        [Test]
        public void StartSyncsThePluginIntoTheRepository()
        {
            Assert.IsTrue(ServiceSupportManager.Ready);
            Assert.IsFalse(ServiceSupportManager.Faulted);
            var deviceType = TestSetup.HostDeviceType(new DeviceManager());
            Assert.IsTrue(deviceType.Enabled);
            Assert.IsTrue(deviceType.Actions.Any(a => a.Name == "Touch"));
            Assert.IsTrue(deviceType.Properties.Any(p => p.Name == "Port"));
        }

        [Test]
        public void VersionInfoNamesTheServiceAndThePlugin()
        {
            var version = new DeviceManager().GetVersionInfo();
            Assert.IsNotEmpty(version.ServiceVersion);
            Assert.AreEqual("HostDevice", version.PluginVersions.Single().Name);
        }

        [Test]
        public void StopShutsTheQueueDownAndDisposesThePlugins()
        {
            string log = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "DeviceManagement.log");
            ServiceSupportManager.ReadyStop();
            Assert.IsFalse(ServiceSupportManager.Faulted);
            StringAssert.Contains("Disposing plug-in: HostDevice.", File.ReadAllText(log));
        }
    }
}
