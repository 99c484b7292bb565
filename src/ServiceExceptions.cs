/*
 * Declares three serializable exception types derived from ServiceException, each with a message
 * constructor and a message-plus-inner-exception constructor.
 */
using System;

namespace QuaveVio.DeviceManagement.Services
{
    [Serializable]
    public class ImportException : ServiceException
    {

        public ImportException(string message) : base(message)
        {
        }

        public ImportException(string message, Exception ex) : base(message, ex)
        {
        }
    }

    [Serializable]
    public class ServiceNotAvailableException : ServiceException
    {
        public ServiceNotAvailableException(string message) : base(message)
        {
        }

        public ServiceNotAvailableException(string message, Exception ex) : base(message, ex)
        {
        }
    }

    /// <summary>
    /// Validator.ValidateDevice throws this when Util.DeviceExists reports the device, with the
    /// device address in the message.
    /// </summary>
    [Serializable]
    public class DeviceTakenException : ServiceException
    {
        public DeviceTakenException(string message) : base(message)
        {
        }

        public DeviceTakenException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
