/*
 * Serializable service exception for authorization failures that passes the message and optional
 * inner exception to ServiceException.
 */
using System;

namespace QuaveVio.DeviceManagement.Services
{
    [Serializable]
    public class AuthorizationException : ServiceException
    {
        #region Constructors

        public AuthorizationException(String message)
            : base(message)
        {
        }

        public AuthorizationException(String message, Exception ex)
            : base(message, ex)
        {
        }

        #endregion Constructors
    }
}
