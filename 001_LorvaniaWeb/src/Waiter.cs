using System;
using System.Web;

namespace Lorvania.Web
{
    public static class Waiter
    {
        /// <summary>
        /// Identification du navigateur du coté Internet Explorer
        /// </summary>
        public static NavigatorStruct IdentifyNavigator(HttpRequest argRequest)
        {
            NavigatorStruct wReturn = new NavigatorStruct();
            // The "IE" capability name is tested first, so a request it matches takes its version
            // from the browser capabilities and never reaches the user-agent check.
            if (argRequest.Browser.Browser.Equals("IE"))
            {
                wReturn.TypeOfNavigator = NavigatorType.IE;
                wReturn.MajorVersion = argRequest.Browser.MajorVersion;
                return wReturn;
            }
            else if (argRequest.UserAgent?.IndexOf("Trident/7.0") > -1)
            {
                // User agents containing "Trident/7.0" get InternetExplorer, a value kept apart
                // from IE.
                wReturn.TypeOfNavigator = NavigatorType.InternetExplorer;
                int p = argRequest.UserAgent.IndexOf("; rv:");
                // For a user agent containing "; rv:11.0)", Substring(p + 5, 2) takes the two
                // characters after "rv:", giving "11".
                wReturn.MajorVersion = Utilities.ToInt32(argRequest.UserAgent.Substring(p + 5, 2));
                return wReturn;
            }
            else
            {
                // MajorVersion keeps its default of 0 here.
                wReturn.TypeOfNavigator = NavigatorType.UnKnown;
                return wReturn;
            }
        }
    }

    public struct NavigatorStruct
    {
        public NavigatorType TypeOfNavigator;
        public int MajorVersion;
    }

    public enum NavigatorType
    {
        UnKnown = 0,
        IE = 1,
        InternetExplorer = 2
    }
}
