/*
 * Prints resource entries to the console and classifies keys of the form Prefix_Name by their
 * prefix.
 */
using System;
using System.Resources;

namespace QuaveVio.DeviceManagement.Services
{
    internal static class ShowResource
    {
        internal static void DisplayResource(ResourceSet resourceSet)
        {
            // A null set prints nothing.
            if (resourceSet != null)
            {
                var resourcesEnum = resourceSet.GetEnumerator();
                while (resourcesEnum.MoveNext())
                {
                    // Keys are split on underscores. "ErrorMessage_Timeout" prints code EM with
                    // name ErrorMessage and DispName Timeout. A two-part key with an unknown
                    // prefix prints nothing, and a key with one part, or three or more, prints its
                    // first part and value.
                    var splitString = resourcesEnum.Key.ToString().Split('_');

                    if (splitString.Length == 2)
                    {
                        // This is showing a sample naming convention we could use to drive application behavior.
                        var messageCode = "";
                        // Prefix matching ignores case because the prefix is upper-cased first.
                        switch (splitString[0].ToUpper())
                        {
                            case "SUCCESSMESSAGE":
                                messageCode = "SM";
                                break;
                            case "ERRORMESSAGE":
                                messageCode = "EM";
                                break;
                            case "STATUSMESSAGE":
                                messageCode = "S";
                                break;
                        }

                        if (messageCode.Length > 0)
                        {
                            Console.WriteLine(
                                $" Code : {messageCode} Name : {splitString[0]} DispName : {splitString[1]} enumerator : {resourcesEnum.Value}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($" Name : {splitString[0]} enumerator : {resourcesEnum.Value}");
                    }
                }
            }
        }
    }
}
