using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Lorvania.Web;

namespace Lorvania.Web.Example
{
    /// <summary>
    /// A request for one page that carries the given User-Agent, as a browser would send it
    /// </summary>
    public class AgentRequest : SimpleWorkerRequest
    {
        private readonly string mUserAgent;

        public AgentRequest(string argUserAgent)
            : base("/", Environment.CurrentDirectory, "default.aspx", "", new StringWriter())
        {
            mUserAgent = argUserAgent;
        }

        public override string GetKnownRequestHeader(int index)
        {
            return index == HeaderUserAgent ? mUserAgent : base.GetKnownRequestHeader(index);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Prints the navigator that Waiter.IdentifyNavigator finds for the User-Agent given as argument
        /// </summary>
        public static void Main(string[] args)
        {
            HttpRequest wRequest = new HttpContext(new AgentRequest(args[0])).Request;
            NavigatorStruct wNavigator = Waiter.IdentifyNavigator(wRequest);
            Console.WriteLine("{0} {1}", wNavigator.TypeOfNavigator, wNavigator.MajorVersion);
        }
    }
}
