/*
 * Serializable service exception for startup failures that passes the message and optional inner
 * exception to ServiceException.
 */
using System;

namespace QuaveVio.DeviceManagement.Services
{
    [Serializable]
    public class ServiceStartingException : ServiceException
    {
        #region Constructors

        public ServiceStartingException(String message) 
            : base(message)
        {
        }

        public ServiceStartingException(String message, Exception ex)
            : base(message, ex)
        {
        }

        #endregion Constructors
    }
}
