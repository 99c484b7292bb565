/*
 * Reduces a culture to its lower-case language code and maps the two Norwegian codes to "no".
 */
using System;
using System.Linq;
using System.Globalization;

namespace QuaveVio.DeviceManagement.Services
{
    public static class ServiceExtensions
    {
        #region Public Methods

        /// <summary>
        /// Returns a culture code from a culture value.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static String CultureCode(this CultureInfo value)
        {
            // Examples: "en-US" gives "en"; "nb-NO" gives "nb", which becomes "no"; the invariant
            // culture's empty name gives "".
            String returnValue = value.Name.Split(new char[] { '-' })[0].ToLower();
            if(returnValue == "nb" || returnValue == "nn")
                returnValue = "no";

            return returnValue;
        }

        #endregion Public Methods

    }
}
