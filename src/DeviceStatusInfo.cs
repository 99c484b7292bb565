using System;
using System.Collections.Generic;

namespace QuaveVio.DeviceManagement.Services
{
    /// <summary>
    /// Represent the status of a device.
    /// </summary>
    /// <remarks>
    /// Holds information about the status of a device with a Message, Code,
    /// TimeStamp, and a field to described if the device is busy or ready.
    /// </remarks>
    public struct DeviceStatusInfo
    {
        /// <summary>
        /// Human readable status messages.
        /// </summary>
        public string StatusMessage;

        /// <summary>
        /// Machine readable status codes.
        /// </summary>
        public int StatusCode;

        /// <summary>
        /// Time the status message was sent.
        /// </summary>
        public DateTime Timestamp;

        /// <summary>
        /// Ready or not ready status of the device.
        /// </summary> 
        public bool Ready;

        /// <summary>
        /// Additional information about the device status.
        /// </summary>
        public Dictionary<string, string> AdditionalInformation;
    }
}
