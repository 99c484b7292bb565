using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace QuaveVio.DeviceManagement.Services
{
    public static class NetworkHelper
    {
        public static bool IsValidIpAddress(string address)
        {
            IPAddress ip;
            return IPAddress.TryParse(address, out ip);
        }

        /// <summary>The DNS name of an IP address, or the address itself when it has none.</summary>
        public static string ResolveIPAddress(string address)
        {
            try
            {
                return Dns.GetHostEntry(IPAddress.Parse(address)).HostName;
            }
            catch (SocketException)
            {
                return address;
            }
        }

        /// <summary>The first IPv4 address of a host name, else its first address,, or null when it does not resolve.</summary>
        public static IPAddress ResolveHostName(string hostName)
        {
            try
            {
                var addresses = Dns.GetHostAddresses(hostName);
                return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
