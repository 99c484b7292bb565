using System;

namespace QuaveVio.DeviceManagement.Services
{
    /// <summary>
    /// Represents errors that occur within the service layer.
    /// </summary>
    [Serializable]
    public class ServiceException : DeviceManagementException
    {
        /// <summary>
        /// Overloaded constructor with exception message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public ServiceException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Overloaded constructor with exception message and an inner
        /// exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="ex">Inner exception.</param>
        public ServiceException(string message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
