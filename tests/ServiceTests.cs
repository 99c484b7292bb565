/*
 * Tests the static start and stop state of ServiceSupportManager, which TestSetup starts once
 * before these tests run. The faulted start runs in a separate AppDomain with its own copy of the
 * config, so the test domain's static state stays untouched, and the result comes back as domain
 * data. The reload test turns Ready off, edits a device type through SqlRepository and restores
 * both in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using NUnit.Framework;
using QuaveVio.DeviceManagement.Repositories;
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
            // A fresh DeviceManager sees the HostDevice type written at start, enabled and
            // carrying the Touch action and the Port property.
            var deviceType = TestSetup.HostDeviceType(new DeviceManager());
            Assert.IsTrue(deviceType.Enabled);
            Assert.IsTrue(deviceType.Actions.Any(a => a.Name == "Touch"));
            Assert.IsTrue(deviceType.Properties.Any(p => p.Name == "Port"));
        }

        [Test]
        public void StartWithAnUnreachableDatabaseIsFaulted()
        {
            string config = Path.Combine(Path.GetTempPath(), TestSetup.Unique("unreachable") + ".config");
            // In the copy, "Port=55432" is replaced by "Port=1" in the configuration text, so the
            // start in the new domain cannot reach the database.
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("Port=55432", "Port=1"));
            var domain = AppDomain.CreateDomain("unreachable", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // DoCallBack runs the static method in the other domain, where
                // ServiceSupportManager has its own statics; Faulted comes back through GetData.
                domain.DoCallBack(StartAndKeepFaulted);
                Assert.IsTrue((bool)domain.GetData("Faulted"), "a failed plug-in sync marks the start faulted");
            }
            finally
            {
                // The domain is unloaded and the config copy deleted even when the assert fails.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        private static void StartAndKeepFaulted()
        {
            ServiceSupportManager.ReadyStart(true);
            AppDomain.CurrentDomain.SetData("Faulted", ServiceSupportManager.Faulted);
        }

        [Test]
        public void ReloadBeforeTheServiceIsReadyServesTheStoredTypes()
        {
            var manager = new DeviceManager();
            var type = TestSetup.HostDeviceType(manager);
            ServiceSupportManager.Ready = false;
            try
            {
                // The change is written straight to the store, so the manager returns it only if
                // it reads the stored types.
                SetOrganization(type.Id, type.Organization + " (moved)");
                Assert.AreEqual(type.Organization + " (moved)", TestSetup.HostDeviceType(manager).Organization);
            }
            finally
            {
                SetOrganization(type.Id, type.Organization);
                // Called while Ready is still false, so the manager reads the restored
                // organization before the service is marked ready again.
                manager.GetDeviceTypes();
                ServiceSupportManager.Ready = true;
            }
        }

        private static void SetOrganization(int deviceTypeId, string organization)
        {
            var repository = new SqlRepository();
            var deviceType = repository.GetDeviceType(deviceTypeId);
            deviceType.Organization = organization;
            repository.UpdateDeviceType(deviceTypeId, deviceType);
        }

        [Test]
        public void VersionInfoNamesTheServiceAndThePlugin()
        {
            var version = new DeviceManager().GetVersionInfo();
            Assert.IsNotEmpty(version.ServiceVersion);
            // Single requires exactly one plug-in version entry.
            Assert.AreEqual("HostDevice", version.PluginVersions.Single().Name);
        }

        [Test]
        public void StopShutsTheQueueDownAndDisposesThePlugins()
        {
            string log = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "DeviceManagement.log");
            // Stops the service that TestSetup started; the log in the base directory is read
            // afterwards.
            ServiceSupportManager.ReadyStop();
            Assert.IsFalse(ServiceSupportManager.Faulted);
            StringAssert.Contains("Disposing plug-in: HostDevice.", File.ReadAllText(log));
        }
    }
}
