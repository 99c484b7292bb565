/*
 * Starts the back end and checks that it came up. It prints one line per stored device type, with
 * its counts of property definitions and actions, and then stops the back end. The exit code is 0
 * on success and 1 when the start failed.
 */
using System;
using System.Linq;
using QuaveVio.DeviceManagement.Services;

namespace QuaveVio.DeviceManagement.Host
{
    /// <summary>Starts the back end, lists the device types that the plug-in sync stored, and stops it.</summary>
    public static class Program
    {
        public static int Main()
        {
            ServiceSupportManager.ReadyStart(true);
            // The start's outcome is read from Ready; on failure Main returns 1 without calling
            // ReadyStop.
            if (!ServiceSupportManager.Ready)
            {
                Console.Error.WriteLine("The service did not start; see DeviceManagement.log.");
                return 1;
            }
            using (var deviceManager = new DeviceManager())
            {
                foreach (var deviceType in deviceManager.GetDeviceTypes())
                {
                    Console.WriteLine("{0}: {1} ({2} properties, {3} actions)", deviceType.Id, deviceType.Name, deviceType.Properties.Count(), deviceType.Actions.Count());
                }
            }
            ServiceSupportManager.ReadyStop();
            return 0;
        }
    }
}
