// Stand-in for the OM server's client. The OM server is outside; its replacement on this machine is
// a device list that the server address points at (a file path, a file:// or an http://localhost
// address): one device a line, "type,device name,IP address,serial number", '#' starting a comment.
using System;
using System.Collections.Generic;
using System.Net;

namespace QuaveVio.DeviceManagement.OMInterface
{
    public class OMDevice
    {
        public string DeviceName { get; set; }
        public string IPAddress { get; set; }
        public string SerialNumber { get; set; }
    }

    public class QuaveVioOMInterface
    {
        public enum BindingType { BasicHttp, BasicHttps }

        public enum MFDType { Unknown, Generic }

        public enum ReturnCode { COMN_Success, COMN_Failure }

        private readonly string serverAddress;

        public QuaveVioOMInterface(string serverAddress, BindingType binding)
        {
            this.serverAddress = serverAddress;
        }

        /// <summary>Fills devices with the server's devices of the given type.</summary>
        public ReturnCode GetDevices(MFDType type, ref List<OMDevice> devices)
        {
            string list;
            try
            {
                using (var client = new WebClient())
                    list = client.DownloadString(serverAddress);
            }
            catch (WebException)
            {
                return ReturnCode.COMN_Failure;
            }
            devices = new List<OMDevice>();
            foreach (var line in list.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = line.Split(',');
                if (line.TrimStart().StartsWith("#") || fields.Length < 3 || !fields[0].Trim().Equals(type.ToString(), StringComparison.OrdinalIgnoreCase))
                    continue;
                devices.Add(new OMDevice { DeviceName = fields[1].Trim(), IPAddress = fields[2].Trim(), SerialNumber = fields.Length > 3 ? fields[3].Trim() : "" });
            }
            return ReturnCode.COMN_Success;
        }
    }
}
