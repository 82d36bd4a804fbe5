/*
 * Feeds User-Agent strings through AgentRequest into a real HttpRequest and checks the navigator
 * type and major version that Waiter.IdentifyNavigator reports.
 */
using System.Web;
using Lorvania.Web;
using Lorvania.Web.Example;
using Xunit;

public class WaiterTests
{
    /// <summary>
    /// MSIE 8 should map to IE, Trident 7 with rv:11 to the separate InternetExplorer member, and
    /// Chrome to UnKnown with version 0.
    /// </summary>
    [Theory]
    [InlineData("Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; Trident/4.0)", NavigatorType.IE, 8)]
    [InlineData("Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; rv:11.0) like Gecko", NavigatorType.InternetExplorer, 11)]
    [InlineData("Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36", NavigatorType.UnKnown, 0)]
    public void IdentifyNavigator_TellsInternetExplorerAndItsVersion(string userAgent, NavigatorType type, int version)
    {
        NavigatorStruct navigator = Waiter.IdentifyNavigator(new HttpContext(new AgentRequest(userAgent)).Request);

        Assert.Equal(type, navigator.TypeOfNavigator);
        Assert.Equal(version, navigator.MajorVersion);
    }
}
